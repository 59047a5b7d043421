using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Desktop.Tests.ShellAPI
{
	// The zone stand-in (sample zone plus a package whose actions fail) and the agent on 127.0.0.1:5811 with a scratch base folder.
	public sealed class AgentFixture : IDisposable
	{
		/// <summary>
		/// BrokenItem is the ID of both the cloned package and the cloned workspace item.
		/// </summary>
		internal const string NotesItem = "9ac40000-0000-4000-8000-000000000001";
		internal const string BrokenItem = "9ac40000-0000-4000-8000-0000000000f1";
		/// <summary>
		/// The file the tests read to see that the sample package's actions ran.
		/// </summary>
		internal const string NotesFile = "/tmp/galdezo-sample-notes.txt";
		private const int ZonePort = 5831;

		private readonly Process zone;
		private Process agent;
		// tests/Agent.Tests (AgentProcess) takes this lock before it runs an agent on the same ports: hold it while this agent runs.
		private readonly FileStream portsLock = new FileStream(Path.Combine(Path.GetTempPath(), "galdezo-agent-ports.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

		internal string Base { get; }

		/// <summary>
		/// Walks up from the test binaries' folder to the one holding the solution file; it returns
		/// null if none is found, and the Path.Combine calls using it then throw.
		/// </summary>
		internal static string Root
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (dir != null && !File.Exists(Path.Combine(dir, "Galdezo.sln")))
					dir = Path.GetDirectoryName(dir);
				return dir;
			}
		}

		public AgentFixture()
		{
			// Blocks until every other holder of the lock has closed its handle.
			flock(portsLock.SafeFileHandle.DangerousGetHandle().ToInt32(), 2); // LOCK_EX, released when the file is closed
			// A new folder per fixture, named by a GUID, passed to both processes through the
			// base-folder environment variable.
			Base = Path.Combine(Path.GetTempPath(), "galdezo-desktop-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Base);
			string zoneDir = Path.Combine(Root, "stubs", "ZoneServer");
			JObject data = JObject.Parse(File.ReadAllText(Path.Combine(zoneDir, "sample-zone.json")));
			foreach (JToken set in data.SelectTokens("packages[0].actionSets[*]"))
				set["frequency"] = "ALWAYS"; // each test's install runs
			// The clone gets its own ID, name and version object, so the zone lists it as a second
			// package.
			JObject broken = (JObject)data["packages"][0].DeepClone();
			broken["id"] = BrokenItem;
			broken["name"] = "Broken Package";
			broken["version"] = new JObject { ["id"] = "9ac40000-0000-4000-8000-0000000000f2", ["version"] = 1 };
			// ToList runs the query before the actions are changed; only actions of non-EXECUTE
			// sets lose their attributes and point at a command path that does not exist.
			foreach (JToken action in broken.SelectTokens("actionSets[?(@.type != 'EXECUTE')].actions[*]").ToList())
			{
				action["data"] = new JObject { ["command"] = "/nonexistent/galdezo-missing-tool", ["arguments"] = "" }.ToString();
				((JObject)action).Remove("attributes");
			}
			((JArray)data["packages"]).Add(broken);
			// The second sample item, copied under the broken package's ID.
			JObject item = (JObject)data["workspaceItems"][1].DeepClone();
			item["id"] = BrokenItem;
			((JArray)data["workspaceItems"]).Add(item);
			string zoneFile = Path.Combine(Base, "zone.json");
			File.WriteAllText(zoneFile, data.ToString());
			// The agent's settings: the zone's URL, the first registration token in the zone data,
			// and token registration.
			File.WriteAllText(Path.Combine(Base, "agent.settings.json"), new JObject { ["Server"] = "http://127.0.0.1:" + ZonePort + "/", ["RegistrationToken"] = data["registrationTokens"][0], ["Agent"] = new JObject { ["Registration"] = new JObject { ["Type"] = "Token" } } }.ToString());

			// Placed after the flock, because another run's agent may still be answering while it
			// shuts down after that run released the lock.
			WaitForNoAgent();
			// The zone server takes its port, the zone data file and the sample-content folder as
			// arguments.
			zone = Start(Built(zoneDir, "ZoneServer.dll"), ZonePort + " \"" + zoneFile + "\" \"" + Path.Combine(zoneDir, "sample-content") + "\"");
			StartAgent();
		}

		private void StartAgent()
		{
			agent = Start(Built(Path.Combine(Root, "001_Agent"), "Galdezo.Agent.dll"), "");
			// Waits up to 60 half-second steps (about 30 seconds) for any JSON answer; it returns
			// even if the agent never answers.
			for (int i = 0; i < 60 && Get("") == null; i++)
				Thread.Sleep(500);
		}

		internal void RestartAgent()
		{
			agent.Kill();
			agent.WaitForExit(10000);
			StartAgent();
		}

		// The newest build of a program (Debug or Release).
		private static string Built(string project, string file)
		{
			// Picks the newest matching file under bin by write time, whichever configuration
			// built it; First throws if none exists.
			return Directory.GetFiles(Path.Combine(project, "bin"), file, SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
		}

		private Process Start(string dll, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables["GALDEZO_BASE"] = Base;
			Process process = Process.Start(info);
			// The empty handlers and asynchronous reads drain the child's output, so a full pipe
			// buffer cannot block the process.
			process.OutputDataReceived += (s, e) => { };
			process.ErrorDataReceived += (s, e) => { };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		// Other tests (Agent.Tests) use the agent's port too: wait until none of their agents answers.
		internal static void WaitForNoAgent()
		{
			// Waits up to 300 one-second steps, about 5 minutes.
			for (int i = 0; i < 300 && Get("") != null; i++)
				Thread.Sleep(1000);
		}

		// GET of an agent REST path; null when the agent does not answer.
		internal static JObject Get(string path, string session = null)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:5811/api/" + path);
				if (session != null)
					request.Headers["X-Galdezo-Session"] = session;
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					return JObject.Parse(reader.ReadToEnd());
			}
			catch (WebException e) when (e.Response is HttpWebResponse response)
			{
				using (response)
				using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					return JObject.Parse(reader.ReadToEnd());
			}
			catch (WebException)
			{
				return null;
			}
		}

		internal static List<JObject> Tasks()
		{
			// Throws if the agent does not answer, since Get then returns null; only object
			// entries of value are kept.
			return Get("tasks")["value"].OfType<JObject>().ToList();
		}

		// The user settings ShellAPI reads for "synchronize doDeployments" (null removes them).
		internal void UserSettings(JObject settings)
		{
			// The folder is named after the OS user running the tests; File.Delete does nothing if
			// the file is missing.
			string file = Path.Combine(Base, "users", Environment.UserName, "user.settings.json");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			if (settings == null)
				File.Delete(file);
			else
				File.WriteAllText(file, settings.ToString());
		}

		internal (int ExitCode, string Output) Run(params string[] args)
		{
			return ShellAPIProcess.Run(Base, args);
		}

		public void Dispose()
		{
			// Kill throws for a process that has already exited; the catch ignores that, so
			// cleanup goes on.
			foreach (Process process in new[] { agent, zone })
			{
				try
				{
					process.Kill();
					process.WaitForExit(10000);
				}
				catch (Exception)
				{
				}
			}
			try
			{
				Directory.Delete(Base, true);
			}
			catch (Exception)
			{
			}
			// Released last, so another run starts its agent only after these processes are gone.
			portsLock.Dispose();
		}

		/// <summary>
		/// flock from libc, called with the file descriptor of the lock file's handle.
		/// </summary>
		[DllImport("libc")]
		internal static extern int flock(int fd, int operation);
	}

	/// <summary>
	/// Every class marked Collection("Agent") shares one AgentFixture, and with it one agent and
	/// zone.
	/// </summary>
	[CollectionDefinition("Agent")]
	public class AgentCollection : ICollectionFixture<AgentFixture>
	{
	}

	// Runs Galdezo.ShellAPI.exe (Program.Main's own path) under Mono.
	internal static class ShellAPIProcess
	{
		internal static (int ExitCode, string Output) Run(string basePath, params string[] args)
		{
			// The local path of the assembly's CodeBase, run by mono.
			string exe = new Uri(typeof(Galdezo.ShellAPI.Deployments).Assembly.CodeBase).LocalPath; // not the shadow copy
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			// With no base path the variable is not set here, and the child keeps the test
			// process's own environment.
			if (basePath != null)
				info.EnvironmentVariables["GALDEZO_BASE"] = basePath;
			using (Process process = Process.Start(info))
			{
				// Standard error is read asynchronously while standard output is read to its end,
				// so neither pipe can fill and stall the child.
				System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				// Waits up to 180 seconds and kills the process on timeout; the output is standard
				// output followed by standard error.
				if (!process.WaitForExit(180000))
				{
					process.Kill();
				}
				return (process.ExitCode, output + error.Result);
			}
		}
	}
}
