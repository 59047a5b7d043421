/*
 * Tests the agent's REST API under /api on port 5811, both with raw HTTP requests and through a
 * typed client whose ServiceRoot points at the same base. WithZoneAndSettings gives the sample
 * package a new version with a replaced install command, can restart the agent with other
 * Deployment settings, refreshes, and restores all of it afterwards. Wait polls a task until it
 * leaves Running. The tests cover deployments, tasks, version and zone data, variables, the JSON
 * error shape and the metadata annotation levels.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.API.Agent.V3;
using Galdezo.Rest;
using Newtonsoft.Json.Linq;
using Xunit;
using AgentTask = Galdezo.API.Agent.V3.Task;
using Task = System.Threading.Tasks.Task;

namespace Agent.Tests
{
	// Jobs A5, A7, A10, A11 (issue 5): the agent's REST API over HTTP, partly through the client Galdezo.API.Agent.V3.
	[Collection(AgentProcess.Collection)]
	public class RestApiTests
	{
		/// <summary>
		/// The sample package's id, which is also the id of the deployment the tests install.
		/// </summary>
		private const string DeploymentId = "9ac40000-0000-4000-8000-000000000001";
		private readonly AgentProcess fx;
		/// <summary>
		/// Each test instance has its own client, so the session header one test sets on it reaches
		/// no other test.
		/// </summary>
		private readonly ServiceRoot client = new ServiceRoot(new Uri("http://127.0.0.1:5811/api/"));

		public RestApiTests(AgentProcess fx)
		{
			this.fx = fx;
		}

		[Fact]
		public async Task A5_DeploymentsListGetAndInstallRunsThePackageSavingThenClearingTheResumeId()
		{
			string notes = Path.Combine(fx.BasePath, "notes.txt");
			// The command reads the content file beside it and copies local.settings.json, as it
			// stands while the install runs, into notes.
			await WithZoneAndSettings("cat hello.txt > /dev/null && cat $GALDEZO_BASE/data/local.settings.json > " + notes, new JObject { ["Enabled"] = true }, async () =>
			{
				Deployment deployment = client.Zone.Deployments.List().Single();
				Assert.Equal("Sample deployment", client.Zone.Deployments.Get(deployment.ID).Name);

				// Install returns a task at once, and Wait polls it until it ends.
				AgentTask task = Wait(deployment.Install());

				Assert.Equal(TaskState.Completed, task.State);
				Assert.Equal(DeploymentId, (string)JObject.Parse(File.ReadAllText(notes))["Deployment"]["Resume"]); // saved while it ran
				Assert.Equal(JTokenType.Null, JObject.Parse(File.ReadAllText(LocalSettings))["Deployment"]["Resume"].Type); // cleared
			});
		}

		[Theory]
		[InlineData("Sample deployment", "Run deployment \"Sample deployment\" (" + DeploymentId + ")")]
		[InlineData(DeploymentId, "Run deployment \"Sample deployment\" (" + DeploymentId + ")")]
		[InlineData("No such deployment", "[WARN] Could not initiate deployment \"No such deployment\"!")]
		public async Task A5_ServiceStartRunsTheConfiguredDeploymentByIdOrNameAndWarnsOfAnUnknownOne(string configured, string logged)
		{
			// Start and AutoStart make the agent run the configured deployment at service start;
			// configured is a name, an id or an unknown value.
			var deployment = new JObject { ["Start"] = true, ["AutoStart"] = new JObject { ["Enabled"] = true, ["Deployment"] = configured } };
			int from = fx.Log.Length;
			await WithZoneAndSettings("true", deployment, () =>
			{
				// Waits up to 60 s (120 times 500 ms) for the line, reading only the log written
				// since this test began.
				for (int i = 0; i < 120 && !fx.Log.Substring(from).Contains(logged); i++)
				{
					Thread.Sleep(500);
				}

				Assert.Contains(logged, fx.Log.Substring(from));
				return Task.CompletedTask;
			});
		}

		[Fact]
		public async Task A7_TasksArePolledUntilTheyEndAFailedOneShowsCodeAndMessageAndGetByIdsReturnsTheAskedOnes()
		{
			// The command prints and exits 3, so the install fails.
			await WithZoneAndSettings("echo boom; exit 3", null, async () =>
			{
				// A refresh that waits comes back already completed, with progress 100.
				AgentTask refresh = client.Zone.Refresh("All", null, true, false, false);
				// Started with a raw POST; the task id is read from the JSON and then fetched
				// through the client.
				JObject started = await Json(HttpMethod.Post, "zone/deployments/" + DeploymentId + "/install", "{}");
				AgentTask failed = Wait(client.Tasks.Get((Guid)started["ID"]));

				Assert.Equal(TaskState.Completed, refresh.State);
				Assert.Equal(100, refresh.Progress);
				Assert.Equal(TaskState.Failed, failed.State);
				Assert.Equal("PACKAGE_INSTALLER_FAULT", failed.Result["Code"]);
				Assert.Contains("exited with code 3", (string)failed.Result["Message"]);

				// Asks for three ids, one of them unknown, and only the two existing tasks come
				// back; both lists are sorted before they are compared.
				JObject found = await Json(HttpMethod.Get, $"tasks/getbyids?ids={refresh.ID},{Guid.NewGuid()},{failed.ID}");
				Assert.Equal(new[] { refresh.ID, failed.ID }.OrderBy(g => g), found["value"].Select(t => (Guid)t["ID"]).OrderBy(g => g));
			});
		}

		[Fact]
		public async Task A10_VersionModulesSessionsAndZone()
		{
			// Refreshes first so the zone data is loaded before it is read.
			client.Zone.Refresh("All", null, true, false, false);
			JObject version = await Json(HttpMethod.Get, "version");
			JObject zone = await Json(HttpMethod.Get, "zone");

			JObject status = JObject.Parse(await (await fx.Get("/status")).Content.ReadAsStringAsync());
			Assert.Equal((string)status["agent"]["version"], (string)version["Version"]); // the same build as /status
			Assert.Contains("Galdezo.Agent", (await Json(HttpMethod.Get, "modules"))["value"].Select(m => (string)m["ID"]));
			Assert.Empty(client.Sessions.List()); // no user host runs
			// A loaded zone has a nonempty id and is online.
			Assert.NotEqual(Guid.Empty, (Guid)zone["ID"]);
			Assert.False((bool)zone["Offline"]);
		}

		[Fact]
		public async Task A11_VariablesListGetAndResolveWorkspaceSettingsAndTeams()
		{
			client.Zone.Refresh("All", null, true, false, false);

			Assert.Contains("SAMPLE_GREETING", (await Json(HttpMethod.Get, "zone/variables"))["value"].Select(v => (string)v["ID"]));
			Assert.Equal("Hello from the sample zone", (string)(await Json(HttpMethod.Get, "zone/variables/SAMPLE_GREETING"))["Value"]);
			// resolve turns a path under the base back into its variable form, so the base path
			// followed by /data/x gives the ${...}/data/x form.
			Assert.Equal("${GALDEZO_BASE}/data/x", (string)(await Json(HttpMethod.Post, "zone/variables/resolve", new JObject { ["path"] = fx.BasePath + "/data/x" }.ToString()))["value"]);
			Assert.Equal("Sample workspace", (string)(await Json(HttpMethod.Get, "zone/workspace/settings/Workspace.Title"))["Value"]);
			Assert.Equal("Sample team", (string)(await Json(HttpMethod.Get, "zone/workspace/teams"))["value"].Single()["Name"]);
		}

		/// <summary>
		/// Each row gives a method, a path under /api, a body, the expected status and the code
		/// field of the JSON error, covering routing misses, bad or missing parameters and a wrong
		/// method.
		/// </summary>
		[Theory]
		[InlineData("GET", "bogus", null, HttpStatusCode.NotFound, "NotFound")] // unknown segment
		[InlineData("GET", "zone/bogus", null, HttpStatusCode.NotFound, "NotFound")]
		[InlineData("GET", "tasks/not-a-guid", null, HttpStatusCode.NotFound, "NotFound")] // an id that does not parse
		[InlineData("GET", "zone/deployments/00000000-0000-0000-0000-000000000009", null, HttpStatusCode.NotFound, "NotFound")]
		[InlineData("POST", "zone/deployments/" + DeploymentId + "/install", "{\"resume\": \"abc\"}", HttpStatusCode.BadRequest, "BadRequest")] // body parameter of the wrong type
		[InlineData("DELETE", "zone/refresh?wait=maybe", null, HttpStatusCode.BadRequest, "BadRequest")] // query parameter of the wrong type
		[InlineData("GET", "tasks/getbyids?ids=xyz", null, HttpStatusCode.BadRequest, "BadRequest")]
		[InlineData("POST", "zone/variables/resolve", "{}", HttpStatusCode.BadRequest, "BadRequest")] // missing parameter
		[InlineData("POST", "zone/variables/resolve", "not json", HttpStatusCode.BadRequest, "BadRequest")]
		[InlineData("GET", "zone/variables/resolve?path=/tmp", null, HttpStatusCode.MethodNotAllowed, "MethodNotAllowed")] // an Action is POST
		public async Task ErrorsAreJsonWithCodeAndStatusAndTheAgentKeepsServing(string method, string path, string body, HttpStatusCode status, string code)
		{
			HttpResponseMessage response = await Send(new HttpMethod(method), path, body);

			Assert.Equal(status, response.StatusCode);
			Assert.Equal(code, (string)JObject.Parse(await response.Content.ReadAsStringAsync())["code"]);
			// A request made after the error must still succeed, so an error leaves the server
			// answering.
			Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "version", null)).StatusCode);
		}

		[Fact]
		public async Task IdsMatchTheirTypeAndTheClientMapsErrors()
		{
			Assert.Equal("Galdezo", (string)(await Json(HttpMethod.Get, "modules/GALDEZO"))["ID"]); // string ids ignore case
			Assert.Equal((int)(await Json(HttpMethod.Get, "version"))["Major"], (int)(await Json(HttpMethod.Get, "version/major"))["value"]); // a value property is a segment too
			// Get with an unknown id gives null instead of throwing.
			Assert.Null(client.Zone.Deployments.Get(Guid.NewGuid()));
			// An unknown session makes the client throw a RestException that carries the server's
			// code.
			client.Headers["X-Galdezo-Session"] = "999";
			Assert.Equal("SessionNotFoundOrExpired", Assert.Throws<RestException>(() => client.Zone.Deployments.List()).Code);
		}

		/// <summary>
		/// Each row asks for a metadata level, by query or by Accept header, and expects the first
		/// property starting with @, or none.
		/// </summary>
		[Theory]
		[InlineData("zone/variables/SAMPLE_GREETING?$metadata=full", null, "@Org.OData.Core.V1.Computed")]
		[InlineData("modules/Galdezo", "application/json;odata.metadata=verbose", "@readonly")]
		[InlineData("zone/variables/SAMPLE_GREETING", null, null)] // minimal by default
		[InlineData("zone/variables/SAMPLE_GREETING?$metadata=none", null, null)]
		public async Task MetadataLevelsSelectTheAnnotations(string path, string accept, string annotation)
		{
			client.Zone.Refresh("All", null, true, false, false);
			var request = new HttpRequestMessage(HttpMethod.Get, "/api/" + path);
			if (accept != null)
			{
				request.Headers.TryAddWithoutValidation("Accept", accept);
			}

			JObject entity = JObject.Parse(await (await fx.Send(request)).Content.ReadAsStringAsync());

			// FirstOrDefault gives null when no property starts with @, which is what the minimal
			// and none rows expect.
			Assert.Equal(annotation, entity.Properties().Select(p => p.Name).FirstOrDefault(n => n.StartsWith("@")));
		}

		private string LocalSettings => Path.Combine(fx.BasePath, "data", "local.settings.json");

		/// <summary>
		/// Polls every 250 ms, up to 120 times (about 30 s); a task still Running after that is
		/// returned unchanged.
		/// </summary>
		private AgentTask Wait(AgentTask task)
		{
			for (int i = 0; i < 120 && task.State == TaskState.Running; i++)
			{
				Thread.Sleep(250);
				task = client.Tasks.Get(task.ID);
			}

			return task;
		}

		/// <summary>Runs <paramref name="body"/> with Sample Notes in a new version (not distributed yet) whose install command
		/// (run always, beside the content file hello.txt) is replaced and, when given, the agent restarted with these
		/// Deployment settings; puts the zone file and the settings back after.</summary>
		private async Task WithZoneAndSettings(string command, JObject deployment, Func<Task> body)
		{
			// The original zone and settings texts are kept for the finally block.
			string zone = File.ReadAllText(fx.ZoneDataFile), settingsFile = Path.Combine(fx.BasePath, "agent.settings.json"), settings = File.ReadAllText(settingsFile);
			JObject data = JObject.Parse(zone);
			JObject package = (JObject)data["packages"].First(p => (string)p["id"] == DeploymentId);
			package["version"]["id"] = Guid.NewGuid();
			JObject install = (JObject)package["actionSets"].First(s => (string)s["type"] == "INSTALL");
			// ALWAYS makes the install run every time, not only the first time.
			install["frequency"] = "ALWAYS";
			install["actions"][0]["data"] = new JObject { ["command"] = command }.ToString();
			// Copies the attributes of the first action of the first set, which link hello.txt, so
			// the install has the content file beside its command.
			install["actions"][0]["attributes"] = package["actionSets"][0]["actions"][0]["attributes"]; // hello.txt
			File.WriteAllText(fx.ZoneDataFile, data.ToString());
			try
			{
				if (deployment != null)
				{
					fx.StopAgent();
					// A copy of the settings in which only Deployment is replaced;
					// local.settings.json is deleted so that no state saved by earlier runs
					// carries over.
					File.WriteAllText(settingsFile, new JObject(JObject.Parse(settings)) { ["Deployment"] = deployment }.ToString());
					File.Delete(LocalSettings);
					fx.StartAgent();
				}

				// Refreshes so the agent loads the changed package before the body runs.
				client.Zone.Refresh("All", null, true, false, false);
				await body();
			}
			finally
			{
				File.WriteAllText(fx.ZoneDataFile, zone);
				if (deployment != null)
				{
					fx.StopAgent();
					File.WriteAllText(settingsFile, settings);
					File.Delete(LocalSettings);
					fx.StartAgent();
				}

				client.Zone.Refresh("All", null, true, false, false); // the agent takes the sample package back
			}
		}

		private async Task<JObject> Json(HttpMethod method, string path, string body = null)
		{
			HttpResponseMessage response = await Send(method, path, body);
			string text = await response.Content.ReadAsStringAsync();
			Assert.True(response.IsSuccessStatusCode, text);
			return JObject.Parse(text);
		}

		/// <summary>
		/// Paths are relative to /api and are sent through the fixture's HTTP client.
		/// </summary>
		private Task<HttpResponseMessage> Send(HttpMethod method, string path, string body) =>
			fx.Send(new HttpRequestMessage(method, "/api/" + path) { Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json") });
	}
}
