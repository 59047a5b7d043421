/*
 * One test per ShellAPI command, each running the executable under Mono through AgentFixture.Run
 * against the fixture's agent and zone. xUnit makes a new instance per test, so every test starts
 * by logging on online. NewTasks compares the agent's task list before and after a command to find
 * the tasks it started. Two tests call the progress and deployments windows in-process instead.
 * The notes file and user settings are shared by all tests, so each test deletes or resets them
 * before relying on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Galdezo.Agent.Config;
using Galdezo.ShellAPI.Enums;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Desktop.Tests.ShellAPI
{
	// One test per ShellAPI command, through Program.Main against the agent and the zone stand-in.
	[Collection("Agent")]
	public class ShellAPICommandTests
	{
		private readonly AgentFixture agent;

		public ShellAPICommandTests(AgentFixture agent)
		{
			this.agent = agent;
			Assert.Equal(0, agent.Run("login", "online").ExitCode); // the zone refreshed, so its items and deployments are known
		}

		// The tasks of a type (prefix) that appeared while the command ran; the agent starts tasks of its own meanwhile.
		private static List<JObject> NewTasks(Action run, string type)
		{
			// IDs of all tasks before the run; a task counts as new only if its ID is absent here
			// and its Type starts with the prefix, whatever its state.
			HashSet<string> before = new HashSet<string>(AgentFixture.Tasks().Select(t => (string)t["ID"]));
			run();
			return AgentFixture.Tasks().Where(t => !before.Contains((string)t["ID"]) && ((string)t["Type"]).StartsWith(type)).ToList();
		}

		[Fact]
		public void InjectRunsAForcedRefresh()
		{
			// The exit code is captured inside the lambda, since NewTasks takes an Action.
			int count = 0;
			Assert.Contains(NewTasks(() => count = agent.Run("inject").ExitCode, "agentrefresh"), t => (string)t["State"] == "Success");
			Assert.Equal(0, count);
		}

		[Fact]
		public void LoginRefreshesAndWaitsForTheTask()
		{
			int exit = -1;
			// Even "login offline" must run a successful refresh, and the zone must not be marked
			// offline afterwards.
			Assert.Contains(NewTasks(() => exit = agent.Run("login", "offline").ExitCode, "agentrefresh"), t => (string)t["State"] == "Success");
			Assert.Equal(0, exit);
			Assert.False(AgentFixture.Get("zone").Value<bool>("Offline"));
		}

		[Fact]
		public void ExecuteRunsTheItemsActionSets()
		{
			// Deleted first, so the text read below can only come from this run's install.
			File.Delete(AgentFixture.NotesFile);
			Assert.Equal(0, agent.Run("execute", "doDistribute", AgentFixture.NotesItem).ExitCode);
			Assert.Equal(0, agent.Run("execute", "doInstall", AgentFixture.NotesItem).ExitCode);
			Assert.Contains("installed", File.ReadAllText(AgentFixture.NotesFile));
			// Launch runs both without and with an extra argument, 42.
			foreach (string[] launch in new[] { new[] { "execute", "doLaunch", AgentFixture.NotesItem }, new[] { "execute", "doLaunch", AgentFixture.NotesItem, "42" } })
			{
				File.Delete(AgentFixture.NotesFile);
				Assert.Equal(0, agent.Run(launch).ExitCode);
				Assert.Contains("launched", File.ReadAllText(AgentFixture.NotesFile));
			}
			Assert.Equal(0, agent.Run("execute", "doRepair", AgentFixture.NotesItem).ExitCode);
			Assert.Equal(0, agent.Run("execute", "doUninstall", AgentFixture.NotesItem).ExitCode);
			// The uninstall removes the file that install created.
			Assert.False(File.Exists(AgentFixture.NotesFile));
		}

		[Fact]
		public void TheProgressWindowIsUpdatedOnItsOwnThread()
		{
			// This static flag is process-wide, hence the reset in finally; while it is true, a
			// control touched from a thread other than its own throws.
			System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = true; // as under a debugger on Windows
			try
			{
				// Reset so the assert below sees only an exit code set during this run.
				Environment.ExitCode = 0;
				Galdezo.API.Agent.V3.Task task = ServiceClient.Service.Zone.Workspace.Items.Get(AgentFixture.NotesItem).Install();
				// Started with Task.Run so the Wait below can give up after 60 seconds.
				System.Threading.Tasks.Task window = System.Threading.Tasks.Task.Run(() => Galdezo.ShellAPI.Progress.RunOnStaThread(task));
				Assert.True(window.Wait(TimeSpan.FromSeconds(60)));
				Assert.Equal(0, Environment.ExitCode); // ShowError sets 1
			}
			finally
			{
				System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
			}
		}

		[Fact]
		public void ABadGuidReturnsAtOnceAndAnUnknownItemDoesNothing()
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Both runs must exit 0 and start no package task, and the run with a malformed ID
			// must end within 10 seconds.
			Assert.Empty(NewTasks(() => Assert.Equal(0, agent.Run("execute", "doInstall", "not-a-guid").ExitCode), "package"));
			Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
			Assert.Empty(NewTasks(() => Assert.Equal(0, agent.Run("execute", "doInstall", Guid.NewGuid().ToString()).ExitCode), "package"));
		}

		[Fact]
		public void AFailedTaskShowsItsCodeMessageAndExitsOne()
		{
			(int exit, string output) = agent.Run("execute", "doInstall", AgentFixture.BrokenItem);
			Assert.Equal(1, exit);
			// Matches the first 20 characters of the message, and the missing command from the
			// reason.
			Assert.Contains(Messages.InstallFailed.Substring(0, 20), output);
			Assert.Contains("galdezo-missing-tool", output);
		}

		[Fact]
		public void SynchronizeInstallsTheAutoStartDeployment()
		{
			string id = AgentFixture.Get("zone/deployments")["value"][0].Value<string>("ID");
			// AutoStart names the deployment first by its name, then by its ID with a Timer of 1;
			// both must install.
			foreach (JObject autoStart in new[]
			{
				new JObject { ["Deployment"] = "Sample deployment", ["Enabled"] = true },
				new JObject { ["Deployment"] = id, ["Enabled"] = true, ["Timer"] = 1 },
			})
			{
				agent.UserSettings(new JObject { ["Deployment"] = new JObject { ["AutoStart"] = autoStart } });
				File.Delete(AgentFixture.NotesFile);
				(int exit, string output) = agent.Run("synchronize", "doDeployments");
				Assert.Equal(0, exit);
				Assert.Contains("Deployment completed.", output);
				Assert.True(File.Exists(AgentFixture.NotesFile));
			}
			// With no user settings the command exits 1 with the undefined message; doDeployment
			// with the ID still installs.
			agent.UserSettings(null);
			(int none, string message) = agent.Run("synchronize", "doDeployments");
			Assert.Equal(1, none);
			Assert.Contains("Could not initiate deployment (undefined)!", message);
			File.Delete(AgentFixture.NotesFile);
			Assert.Equal(0, agent.Run("synchronize", "doDeployment", id).ExitCode);
			Assert.True(File.Exists(AgentFixture.NotesFile));
		}

		[Fact]
		public void TheDeploymentsWindowSelectsTheAutoStartDeploymentAndInstallsIt()
		{
			// Timer 2; Configuration is pointed at the fixture's folder and loaded, so the
			// in-process window reads these settings.
			agent.UserSettings(new JObject { ["Deployment"] = new JObject { ["AutoStart"] = new JObject { ["Deployment"] = "Sample deployment", ["Enabled"] = true, ["Timer"] = 2 } } });
			Configuration.BasePath = agent.Base;
			Configuration.Load(ConfigurationType.User);
			File.Delete(AgentFixture.NotesFile);
			System.Threading.Tasks.Task window = System.Threading.Tasks.Task.Run(() => Galdezo.ShellAPI.Deployments.ShowDeploymentsWindow());
			Assert.True(window.Wait(TimeSpan.FromSeconds(120)));
			Assert.True(File.Exists(AgentFixture.NotesFile));
			agent.UserSettings(null);
		}

		[Fact]
		public void TheAgentSendsTheCodesShellAPISwitchesOn()
		{
			// A session ID that the agent does not know gets the session code, and a random item
			// ID gets the binding code.
			Assert.Equal(Codes.API_V3_SessionNotFoundOrExpiredException, (string)AgentFixture.Get("zone", "424242")["code"]);
			Assert.Equal(Codes.API_V3_BindingNotFoundException, (string)AgentFixture.Get("zone/workspace/items/" + Guid.NewGuid())["code"]);
		}
	}
}
