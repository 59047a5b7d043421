/*
 * Drives a running agent through two channels the AgentProcess fixture exposes. One is its
 * JSON-RPC port, where a Session connects a client carrying a recording Host service and registers
 * with an "Update" call. The other is its REST API, where Rest names the session in a header.
 * Tests call as a user host or REST caller, then check the REST answers or Host.Calls to see which
 * user-side methods the agent called back on that connection. WithZone edits the zone data file
 * for one test and restores it, and Finished polls a started task until it ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Deploy;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
	/// <summary>User host sessions (A13) and the user-side calls, through the agent's RPC listener on 127.0.0.1:45443 with an RPC client standing in for the user host.</summary>
	[Collection(AgentProcess.Collection)]
	public class UserHostSessionTests
	{
		/// <summary>
		/// Notes is the workspace item the refresh and launch tests look for; Generic is the zone
		/// credential whose user name and password GetCredentialReturnsTheStoredCredential expects.
		/// </summary>
		private const string Notes = "9ac40000-0000-4000-8000-000000000001", Generic = "c4ed0000-0000-4000-8000-000000000001";
		/// <summary>
		/// Session ids come from Interlocked.Increment on this counter, so every Session and the id
		/// made up in the account test differ within a run.
		/// </summary>
		private static int nextId = 7000;
		private readonly AgentProcess fx;

		public UserHostSessionTests(AgentProcess fx)
		{
			this.fx = fx;
		}

		/// <summary>The user host side: the IUserHost methods the tests need, recording each call.</summary>
		private sealed class Host : RpcService
		{
			public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

			/// <summary>
			/// Records the call, with the arguments the test checks, before returning the fixed
			/// answer, so the queue shows both order and arguments.
			/// </summary>
			private T Called<T>(string call, T answer)
			{
				Calls.Enqueue(call);
				return answer;
			}

			[RpcMethod(Name = "getMetadata")]
			public Dictionary<string, object> GetMetadata(VariableSet variables, string path) => Called("getMetadata " + path, new Dictionary<string, object> { ["file-size"] = 3 });

			[RpcMethod(Name = "selectFile")]
			public string SelectFile(string title, string filter, bool followLinks) => Called("selectFile " + title, "/tmp/picked.txt");

			[RpcMethod(Name = "selectPath")]
			public string SelectPath(string title, bool create) => Called("selectPath " + create, "/tmp/picked");

			[RpcMethod(Name = "selectIcon")]
			public string SelectIcon(string title, string filter, string path) => Called("selectIcon", "/tmp/picked.png");

			[RpcMethod(Name = "toggleLauncher")]
			public void ToggleLauncher(bool show, bool startup) => Called("toggleLauncher " + show, 0);

			[RpcMethod(Name = "extractIcon")]
			public byte[] ExtractIcon(string path, int? size) => Called("extractIcon " + path + " " + size, new byte[] { 137, 80, 78, 71 });

			[RpcMethod(Name = "archiveDirectory")]
			public string ArchiveDirectory(string path)
			{
				// An empty but valid archive, so the agent receives a real zip path to upload.
				string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
				ZipFile.Open(zip, ZipArchiveMode.Create).Dispose();
				return Called("archiveDirectory " + path, zip);
			}

			[RpcMethod(Name = "executeAction")]
			public ExecuteActionResult ExecuteAction(DeployContext context, JObject action) => Called("executeAction " + action["name"], new ExecuteActionResult());

			/// <summary>
			/// Keeps the asked ID and Name and fills in the user name and password that the prompt
			/// test expects back from GetCredential.
			/// </summary>
			[RpcMethod(Name = "promptCredential")]
			public Credential PromptCredential(Credential credential) => Called("promptCredential " + credential.ID, new Credential(credential.ID, "prompted", "typed-P4ss", credential.Name));
		}

		private sealed class Session : IDisposable
		{
			public readonly Host Host = new Host();
			public readonly RpcTcpClient Client;
			public readonly DeployContext Context;
			public readonly int ID = Interlocked.Increment(ref nextId);

			public Session(AgentProcess fx, bool zoneSession = false)
			{
				Client = new RpcTcpClient(IPAddress.Loopback, 45443, Host) { Timeout = 60000 };
				Client.RegisterError(-20000, typeof(DeployException));
				Client.Connect(10000);
				// A SessionContext with a new Guid is added only for zoneSession, which the prompt
				// test asks for.
				Context = new DeployContext(fx.ZoneUrl, new UserContext(ID, null, "t7-" + ID, "t7-" + ID, "en-US"), zoneSession ? new SessionContext(Guid.NewGuid()) : null);
				// The constructor fails unless the agent accepts the Update, so every test starts
				// with a listed session.
				Assert.True(Client.Request<bool>("Update", Context, new VariableSet()));
			}

			public void Dispose() => Client.Disconnect();
		}

		// A REST call made in a session (X-Galdezo-Session), or as the calling process's own user (id 0).
		private async Task<(HttpStatusCode Status, string Body)> Rest(HttpMethod method, string path, int session, string json = null)
		{
			var request = new HttpRequestMessage(method, "/api/" + path);
			if (json != null)
				request.Content = new StringContent(json, Encoding.UTF8, "application/json");
			if (session != 0)
				request.Headers.Add("X-Galdezo-Session", session.ToString());
			HttpResponseMessage response = await fx.Send(request);
			return (response.StatusCode, await response.Content.ReadAsStringAsync());
		}

		private async Task<string> Value(string path, int session) => (string)JObject.Parse((await Rest(HttpMethod.Get, path, session)).Body)["value"];

		private async Task<JObject> Finished(string task, int session)
		{
			// Reads the task ID from the body that started the task. It checks up to 300 times,
			// 200 ms apart (about a minute), before a TimeoutException carrying that body.
			for (int i = 0; i < 300; i++, await Task.Delay(200))
			{
				JObject state = JObject.Parse((await Rest(HttpMethod.Get, "tasks/" + JObject.Parse(task)["ID"], session)).Body);
				if ((string)state["State"] != "InProgress" && (string)state["State"] != "Pending")
					return state;
			}
			throw new TimeoutException(task);
		}

		// Runs a test on a changed copy of the zone file, and puts it back.
		private async Task WithZone(Action<JObject> change, Func<Task> test)
		{
			string original = File.ReadAllText(fx.ZoneDataFile);
			JObject zone = JObject.Parse(original);
			change(zone);
			File.WriteAllText(fx.ZoneDataFile, zone.ToString());
			try
			{
				await Task.Delay(1500); // the stand-in re-reads the file
				await test();
			}
			finally
			{
				File.WriteAllText(fx.ZoneDataFile, original);
			}
		}

		[Fact]
		public async Task UpdateListsTheSessionAndDisconnectRemovesIt()
		{
			var session = new Session(fx);
			// The id is matched with a trailing comma so that, say, session 7001 does not match a
			// listing of 70010.
			Assert.Contains("\"ID\":" + session.ID + ",", (await Rest(HttpMethod.Get, "sessions", 0)).Body);
			session.Dispose();
			// Removal after Disconnect may lag, so the listing is checked up to 50 times, 100 ms
			// apart.
			for (int i = 0; i < 50 && (await Rest(HttpMethod.Get, "sessions", 0)).Body.Contains("\"ID\":" + session.ID + ","); i++)
				await Task.Delay(100);
			Assert.DoesNotContain("\"ID\":" + session.ID + ",", (await Rest(HttpMethod.Get, "sessions", 0)).Body);
			Assert.Equal(HttpStatusCode.Unauthorized, (await Rest(HttpMethod.Get, "zone/workspace/items", session.ID)).Status);
		}

		[Fact]
		public async Task ARequestNamesOnlySessionsWhoseUserHostRunsUnderItsOwnAccount()
		{
			using var own = new Session(fx);
			int other = Interlocked.Increment(ref nextId);
			// A hand-built Update for a new session id, with no variables, is written to the RPC
			// port by a bash process. That process is started under setpriv as nobody and then
			// holds the connection for 60 s.
			string update = new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "Update", ["params"] = new JArray(new JObject { ["User"] = new JObject { ["SessionID"] = other, ["UserName"] = "t7-" + other } }, null) }.ToString(Newtonsoft.Json.Formatting.None);
			using Process host = Process.Start("setpriv", new[] { "--reuid=nobody", "--regid=nogroup", "--clear-groups", "bash", "-c", "exec 3<>/dev/tcp/127.0.0.1/45443; echo \"$0\" >&3; sleep 60", update });
			try
			{
				for (int i = 0; i < 50 && !(await Rest(HttpMethod.Get, "sessions", 0)).Body.Contains("\"ID\":" + other + ","); i++)
					await Task.Delay(100);
				Assert.Contains("\"ID\":" + other + ",", (await Rest(HttpMethod.Get, "sessions", 0)).Body);
				Assert.Equal(HttpStatusCode.OK, (await Rest(HttpMethod.Get, "zone/workspace/items", own.ID)).Status);
				// Both sessions are listed, yet only the one whose user host runs under this
				// process's account is accepted; the other answers 401.
				Assert.Equal(HttpStatusCode.Unauthorized, (await Rest(HttpMethod.Get, "zone/workspace/items", other)).Status);
			}
			finally
			{
				// Kill(true) ends the whole process tree, bash and sleep included, which closes
				// that connection.
				host.Kill(true);
			}
		}

		[Fact]
		public void PingAnswersByTheZoneServersState()
		{
			using var session = new Session(fx);
			// Ping answers Ok while the zone server runs and Offline after the fixture stops it;
			// finally restarts it for the tests that follow.
			Assert.Equal((int)PingResult.Ok, session.Client.Request<int>("Ping", session.Context, false));
			fx.StopZone();
			try
			{
				Assert.Equal((int)PingResult.Offline, session.Client.Request<int>("Ping", session.Context, false));
			}
			finally
			{
				fx.StartZone();
			}
		}

		[Fact]
		public async Task RefreshRunsAZoneRefreshOfTheSession()
		{
			using var session = new Session(fx);
			Assert.Equal("[]", JObject.Parse((await Rest(HttpMethod.Get, "zone/workspace/items", session.ID)).Body)["value"].ToString());
			// Notify returns without waiting, so the items are polled up to 100 times, 200 ms
			// apart, until Notes shows up.
			session.Client.Notify("Refresh", session.Context, ZoneRefreshType.All, EventType.User);
			string items = "";
			for (int i = 0; i < 100 && !items.Contains(Notes); i++, await Task.Delay(200))
				items = (await Rest(HttpMethod.Get, "zone/workspace/items", session.ID)).Body;
			Assert.Contains(Notes, items);
		}

		[Fact]
		public async Task GetCredentialReturnsTheStoredCredential()
		{
			using var session = new Session(fx);
			// The refresh with wait=true runs to completion before the credential is asked for,
			// the same step the launch, prompt and upload tests take first.
			Assert.Equal(HttpStatusCode.OK, (await Rest(HttpMethod.Delete, "zone/Refresh?wait=true", session.ID)).Status);
			Credential credential = session.Client.Request<Credential>("GetCredential", session.Context, Guid.Parse(Generic));
			Assert.Equal(("svc-sample", "Sample-P4ssword"), (credential.UserName, credential.Password));
		}

		[Fact]
		public async Task GarbageLeavesTheAgentRunning()
		{
			using (var raw = new TcpClient("127.0.0.1", 45443))
			{
				NetworkStream stream = raw.GetStream();
				// Two bad lines, broken JSON then control characters; the first answer read
				// carries -32700, JSON-RPC's parse error code.
				stream.Write(Encoding.UTF8.GetBytes("{not json\n\u0001\u0002\u00ff garbage\n"));
				Assert.Contains("-32700", new StreamReader(stream).ReadLine());
			}
			// After the raw socket closes, the agent must still be running and a new session must
			// ping Ok.
			await Task.Delay(500);
			Assert.True(fx.AgentRunning);
			using var session = new Session(fx);
			Assert.Equal((int)PingResult.Ok, session.Client.Request<int>("Ping", session.Context, false));
		}

		[Fact]
		public async Task UserContextActionRunsThroughExecuteAction()
		{
			// Switches the first action of the third action set of the first package to the User
			// context, so launching Notes must go through executeAction on the Host.
			await WithZone(z => z["packages"][0]["actionSets"][2]["actions"][0]["context"] = "User", async () =>
			{
				using var session = new Session(fx);
				await Rest(HttpMethod.Delete, "zone/Refresh?wait=true", session.ID);
				var launch = await Rest(HttpMethod.Post, "zone/workspace/items/" + Notes + "/Launch", session.ID, "{}");
				Assert.Equal("Success", (string)(await Finished(launch.Body, session.ID))["State"]);
				Assert.Contains("executeAction Append a launch line", session.Host.Calls);
			});
		}

		[Fact]
		public async Task PromptCredentialIsAskedOfTheUserHost()
		{
			const string prompt = "c4ed0000-0000-4000-8000-000000000002";
			// Adds a Prompt credential with an empty password to the zone data.
			await WithZone(z => ((JArray)z["credentials"]).Add(new JObject { ["credentialId"] = prompt, ["type"] = "Prompt", ["name"] = "Ask the user", ["password"] = "" }), async () =>
			{
				using var session = new Session(fx, true); // a prompt needs a user logged in to the zone
				await Rest(HttpMethod.Delete, "zone/Refresh?wait=true", session.ID);
				Credential credential = session.Client.Request<Credential>("GetCredential", session.Context, Guid.Parse(prompt));
				Assert.Contains("promptCredential " + prompt, session.Host.Calls);
				// ?. makes a null credential fail the comparison instead of throwing.
				Assert.Equal(("prompted", "typed-P4ss"), (credential?.UserName, credential?.Password));
			});
		}

		[Fact]
		public async Task AgentOperationsReachTheUserHost()
		{
			using var session = new Session(fx);
			Assert.Contains("\"file-size\":3", (await Rest(HttpMethod.Get, "GetMetadata?path=/tmp/x.exe", session.ID)).Body);
			Assert.Equal("/tmp/picked.txt", await Value("SelectFile?title=Pick", session.ID));
			Assert.Equal("/tmp/picked", await Value("SelectPath?create=true", session.ID));
			Assert.Equal("/tmp/picked.png", await Value("SelectIcon", session.ID));
			Assert.Equal(HttpStatusCode.NoContent, (await Rest(HttpMethod.Post, "Launcher", session.ID, "{\"show\":true}")).Status);
			// The queue must match the order of the REST calls above, and "selectPath True" shows
			// the query's create=true arrived as a bool.
			Assert.Equal(new[] { "getMetadata /tmp/x.exe", "selectFile Pick", "selectPath True", "selectIcon", "toggleLauncher True" }, session.Host.Calls);
		}

		[Fact]
		public async Task UploadsUseExtractIconAndArchiveDirectory()
		{
			using var session = new Session(fx);
			await Rest(HttpMethod.Delete, "zone/Refresh?wait=true", session.ID); // the device is registered
			// The size 32 in the body must reach extractIcon, as the call record checks.
			var icon = await Rest(HttpMethod.Post, "zone/contents/UploadIcon", session.ID, "{\"path\":\"/tmp/app.ico\",\"size\":32}");
			Assert.True(HttpStatusCode.OK == icon.Status, icon.Body);
			var upload = await Rest(HttpMethod.Post, "zone/contents/UploadPath", session.ID, "{\"path\":\"/tmp/folder\"}");
			Assert.Equal("Success", (string)(await Finished(upload.Body, session.ID))["State"]);
			Assert.Equal(new[] { "extractIcon /tmp/app.ico 32", "archiveDirectory /tmp/folder" }, session.Host.Calls);
		}

		[Fact]
		public async Task WithoutAUserHostEachAnswersTheCodesError()
		{
			// With no session header, every user-side call answers 400 "No active Deploy
			// interface", while the uploads instead ask for a context.
			foreach (string path in new[] { "GetMetadata?path=/tmp", "SelectFile", "SelectPath", "SelectIcon" })
				Assert.Equal((HttpStatusCode.BadRequest, "No active Deploy interface"), await Error(HttpMethod.Get, path, null));
			Assert.Equal((HttpStatusCode.BadRequest, "No active Deploy interface"), await Error(HttpMethod.Post, "Launcher", "{}"));
			Assert.Equal((HttpStatusCode.BadRequest, "Context is required."), await Error(HttpMethod.Post, "zone/contents/UploadIcon", "{\"path\":\"/tmp/a.ico\"}"));
			Assert.Equal((HttpStatusCode.BadRequest, "Context is required."), await Error(HttpMethod.Post, "zone/contents/UploadPath", "{\"path\":\"/tmp\"}"));
		}

		/// <summary>
		/// Calls without a session and returns the status together with the body's message field.
		/// </summary>
		private async Task<(HttpStatusCode, string)> Error(HttpMethod method, string path, string json)
		{
			var answer = await Rest(method, path, 0, json);
			return (answer.Status, (string)JObject.Parse(answer.Body)["message"]);
		}
	}
}
