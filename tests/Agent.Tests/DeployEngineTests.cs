/*
 * Exercises the agent's deployment engine end to end. Most tests edit a copy of the fixture's zone
 * data file to add a package with action sets or filters, ask the agent over REST to refresh, run
 * an operation of the workspace item, poll its task, and restore the file. Shell actions append
 * words to a log file made for each test, so its content shows which actions ran and in what
 * order. A few tests call library types directly (filter comparison, encryption, resume actions).
 * UserHost stands in for a user session on the agent's JSON-RPC port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using Galdezo.API.Server.V2;
using Galdezo.Deploy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
	// Jobs A6, A8, A9, A12: workspace items run their action sets, filters decide them, content is cached, credentials reach actions.
	[Collection(AgentProcess.Collection), SupportedOSPlatform("linux")]
	public class DeployEngineTests
	{
		/// <summary>
		/// Prefix of the package ids, to which Item appends the test's short id; for example, "a61"
		/// completes the last group to 000000000a61, giving a 36-character GUID.
		/// </summary>
		private const string Pkg = "9ac40000-0000-4000-8000-000000000";
		private readonly AgentProcess fx;
		/// <summary>
		/// A path made for each test instance (xUnit builds one instance per test), so the shell
		/// actions of different tests never write the same file.
		/// </summary>
		private readonly string log;

		public DeployEngineTests(AgentProcess fx)
		{
			this.fx = fx;
			log = Path.Combine(fx.BasePath, "t6-" + Guid.NewGuid().ToString("N"));
		}

		[Fact]
		public async Task A6_InstallThroughRestRunsTheShellActionThatWritesAFile()
		{
			// An ALWAYS install set with one action, whose echo adds one line to the log.
			await WithZone(z => Item(z, "a61", Set("INSTALL", "ALWAYS", Shell("installed"))), async () =>
			{
				Assert.Equal("Success", (string)(await Run("a61", "install"))["State"]);
				Assert.Equal("installed\n", File.ReadAllText(log));
			});
		}

		[Fact]
		public async Task AShellActionRunsAFileWithASpaceInItsNameFromItsWorkingDirectory()
		{
			// The script's name holds a space, and it is run as ./t6 tool.sh, a relative path that
			// resolves only inside its working directory, so both the quoting of the command and
			// the working directory count.
			string dir = Directory.CreateDirectory(log + "-dir").FullName, tool = Path.Combine(dir, "t6 tool.sh");
			File.WriteAllText(tool, "#!/bin/sh\necho tool >> " + log + "\n");
			File.SetUnixFileMode(tool, (UnixFileMode)0x1C0); // 0700
			JObject run = Shell("x");
			// The data field is a JSON string rather than an object, so the command and the
			// working directory are serialized into it.
			run["data"] = new JObject { ["command"] = "./t6 tool.sh", ["workingDirectory"] = dir }.ToString();
			await WithZone(z => Item(z, "a64", Set("INSTALL", "ALWAYS", run)), async () =>
			{
				Assert.Equal("Success", (string)(await Run("a64", "install"))["State"]);
				Assert.Equal("tool\n", File.ReadAllText(log));
			});
		}

		[Fact]
		public async Task EachOperationRunsItsOwnSetAndOnceSetsHoldOnASecondRun()
		{
			// One set per operation: distribute runs the EXECUTE set, repair runs ON_DEMAND_FILE,
			// and the two INSTALL sets use ONCE and ONCE_PER_USER.
			await WithZone(z => Item(z, "a62", Set("EXECUTE", "ALWAYS", Shell("distribute")), Set("INSTALL", "ONCE", Shell("install")),
				Set("INSTALL", "ONCE_PER_USER", Shell("peruser")), Set("LAUNCH", "ALWAYS", Shell("launch")),
				Set("ON_DEMAND_FILE", "ALWAYS", Shell("repair")), Set("UNINSTALL", "ALWAYS", Shell("uninstall"))), async () =>
			{
				// install runs twice, yet the expected log holds install and peruser only once
				// each, which shows that both once-frequencies skip the second run.
				foreach (string operation in new[] { "distribute", "install", "install", "launch", "repair", "uninstall" })
					Assert.Equal("Success", (string)(await Run("a62", operation))["State"]);
				// Newlines are turned into spaces so the order reads as one line.
				Assert.Equal("distribute install peruser launch repair uninstall", File.ReadAllText(log).Replace('\n', ' ').Trim());
			});
		}

		[Fact]
		public async Task AFailingActionFailsTheTaskWithItsMessageUnlessItIgnoresErrors()
		{
			// The ignored action exits 3 but has ignoreError set, so the launch set goes on; the
			// failing one writes boom to stderr and exits 4, which stops the uninstall set before
			// its second action.
			JObject ignored = Shell("x", "exit 3"), failing = Shell("x", "echo boom >&2; exit 4");
			ignored["ignoreError"] = true;
			await WithZone(z => Item(z, "a63", Set("LAUNCH", "ALWAYS", ignored, Shell("launched")), Set("UNINSTALL", "ALWAYS", failing, Shell("not reached"))), async () =>
			{
				Assert.Equal("Success", (string)(await Run("a63", "launch"))["State"]);
				JObject failed = await Run("a63", "uninstall");
				Assert.Equal("Failed", (string)failed["State"]);
				// The task message joins the exit code and the stderr text.
				Assert.Contains("exited with code 4: boom", (string)failed["Result"]["message"]);
				// Only the launched line appears, because the second action of the uninstall set
				// never ran.
				Assert.Equal("launched\n", File.ReadAllText(log));
			});
		}

		[Fact]
		public async Task A8_AnItemWhoseFilterDoesNotMatchTheDeviceIsEnabledWhenTheZoneChangesTheValue()
		{
			// Reads the ID= line of /etc/os-release with its quotes trimmed; for example,
			// ID="debian" gives debian, so a filter on that value matches this device.
			string platform = File.ReadLines("/etc/os-release").First(l => l.StartsWith("ID=")).Substring(3).Trim('"');
			await WithZone(z => Item(z, "a80", Filters("And", Filter("Platform", "Equal", "windows"))), async () =>
			{
				// windows never equals a Linux ID, so the item starts disabled; Enabled with a
				// change rewrites the zone and refreshes before it reads the flag.
				Assert.False(await Enabled("a80"));
				Assert.True(await Enabled("a80", z => Item(z, "a80", Filters("And", Filter("Platform", "Equal", platform)))));
			});
		}

		[Fact]
		public async Task FiltersDecideByEqualNotEqualAndListMembershipAndCombineTheirSets()
		{
			string me = Environment.MachineName, remote = "c07e0000-0000-4000-8000-000000000002", unknown = Guid.NewGuid().ToString();
			// Location filters whose data marks them non-primary; Equal to remote is expected
			// enabled and Equal to a fresh GUID disabled, so the device's non-primary locations
			// include remote.
			JObject Contexts(string op, string value) => Filter("Location", op, value, "{\"primary\": false}");
			// Within one filter set, the filters combine by or under And and by and under Or;
			// across sets (JArray arguments), And needs every set and Or needs any set, as the
			// last four rows trace.
			var cases = new (JObject Filters, bool Enabled)[]
			{
				(Filters("And", Filter("DeviceName", "NotEqual", me)), false),
				(Filters("And", Contexts("Equal", remote)), true),
				(Filters("And", Contexts("Equal", unknown)), false),
				(Filters("And", Contexts("NotEqual", unknown)), true),
				(Filters("And", Filter("DeviceName", "Equal", me), Filter("DeviceName", "Equal", "other")), true), // in one set or-ed
				(Filters("Or", Filter("DeviceName", "Equal", me), Filter("DeviceName", "Equal", "other")), false), // and-ed under Or
				(Filters("And", new JArray(Filter("DeviceName", "Equal", me)), new JArray(Filter("DeviceName", "Equal", "other"))), false),
				(Filters("Or", new JArray(Filter("DeviceName", "Equal", me)), new JArray(Filter("DeviceName", "Equal", "other"))), true),
			};
			// The item is created once without filters, and each case then replaces its package
			// through Enabled; WithZone restores the file at the end.
			await WithZone(z => Item(z, "a81"), async () =>
			{
				foreach (var c in cases)
					Assert.True(c.Enabled == await Enabled("a81", z => Item(z, "a81", c.Filters)), c.Filters.ToString());
			});
		}

		[Fact]
		public void FilterOperatorsCompareStringsListsAndNull()
		{
			// Calls the comparison directly, without the agent, by building a Filter from an
			// operator and a value.
			bool Compare(object result, FilterOperator op, string value) => FilterHandler.Compare(result, new Filter { @operator = op, value = value });
			// Strings compare without regard to case.
			Assert.True(Compare("Debian", FilterOperator.Equal, "debian"));
			Assert.False(Compare("debian", FilterOperator.NotEqual, "DEBIAN"));
			// A list result is Equal when any element matches the value, ignoring case, and
			// NotEqual when none matches.
			Assert.True(Compare(new[] { "a", "b" }.ToList(), FilterOperator.Equal, "B"));
			Assert.False(Compare(new[] { "a", "b" }.ToList(), FilterOperator.Equal, "c"));
			Assert.True(Compare(new[] { "a", "b" }.ToList(), FilterOperator.NotEqual, "c"));
			// Not even null against null matches.
			Assert.False(Compare(null, FilterOperator.Equal, null));
			Assert.False(Compare(null, FilterOperator.NotEqual, "x")); // a null result matches nothing
		}

		[Fact]
		public async Task A9_ContentIsDownloadedOnceVerifiedCachedAndStreamedOverRest()
		{
			// The content id that the action links as sample-tool.sh; the cached file is found by
			// this id.
			const string tool = "c0a70000-0000-4000-8000-000000000002";
			// The command copies the downloaded file into the log, so the log holds the content.
			JObject run = Shell("x", "cat sample-tool.sh > " + log);
			run["attributes"] = Link("File", "sample-tool.sh", tool);
			await WithZone(z => Item(z, "a90", Set("INSTALL", "ALWAYS", run)), async () =>
			{
				Assert.Equal("Success", (string)(await Run("a90", "install"))["State"]);
				// Exactly one cached file, named by the content id plus .content, is searched for
				// in any subfolder of cache.
				string cached = Directory.GetFiles(Path.Combine(fx.BasePath, "cache"), tool + ".content", SearchOption.AllDirectories).Single();
				// Its write time after the first run; the second install must leave it unchanged,
				// which shows the content was fetched only once.
				DateTime fetched = File.GetLastWriteTimeUtc(cached);
				Assert.Equal("Success", (string)(await Run("a90", "install"))["State"]);
				// The agent also streams cached content over its own REST path ending in /$value.
				string served = await (await fx.Get("api/zone/contents/" + tool + "/$value")).Content.ReadAsStringAsync();
				Assert.Equal(fetched, File.GetLastWriteTimeUtc(cached));
				Assert.Equal(File.ReadAllText(log), served);
				Assert.Equal(File.ReadAllText(cached), served);
			});
		}

		[Fact]
		public void RefusedContentDownloadsHoldNoConnection()
		{
			// A zone session built straight from the fixture's zone URL, for which downloads of
			// random content ids must each give AuthorizeFailure.
			var zone = new Session(new Uri(fx.ZoneUrl)) { Timeout = 10000 };
			for (int i = 0; i < 20; i++)
				Assert.Equal(RequestResult.AuthorizeFailure, zone.Download(Guid.NewGuid()).Result);
			// After 20 refused downloads, fewer than 10 connections to the zone port may stay
			// established, so refused downloads must not each leave one open.
			Assert.InRange(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == AgentProcess.ZonePort && c.State == TcpState.Established), 0, 9);
		}

		[Fact]
		public async Task AWrongHashInTheZoneFailsTheInstallWithTheHashMessage()
		{
			// A fresh id, so the content entry with a recorded hash of zeros exists only for this
			// test, and the failure message must name that hash.
			string content = Guid.NewGuid().ToString();
			JObject run = Shell("x");
			run["attributes"] = Link("File", "hello.txt", content);
			await WithZone(z =>
			{
				((JArray)z["contents"]).Add(new JObject { ["id"] = content, ["filename"] = "hello.txt", ["hash"] = new string('0', 64) });
				Item(z, "a91", Set("INSTALL", "ALWAYS", run));
			}, async () =>
			{
				JObject failed = await Run("a91", "install");
				Assert.Equal("Failed", (string)failed["State"]);
				Assert.Contains("doesn't match recorded sha256 '" + new string('0', 64) + "'", (string)failed["Result"]["message"]);
				// The action never wrote the log, since the check failed before the action ran.
				Assert.False(File.Exists(log));
			});
		}

		[Fact]
		public async Task A12_AnActionWithAStoredCredentialGetsItDecrypted()
		{
			JObject action = Shell("x");
			// With the User context, the action reaches the session's user host as an
			// executeAction call, which the test catches.
			action["context"] = "User";
			// Links a stored credential; the call's fifth parameter must carry its user name and
			// password in clear text.
			action["attributes"] = Link("Credential", "credential", "c4ed0000-0000-4000-8000-000000000001");
			await WithZone(z => Item(z, "a12", Set("LAUNCH", "ALWAYS", action)), async () =>
			{
				using (var host = new UserHost(612))
				{
					// The refresh and the launch carry session 612, the same one the UserHost
					// announced.
					await Send(HttpMethod.Delete, "api/zone/refresh", 612);
					// Not awaited yet, because the launch depends on the host's answer, which is
					// sent only after the call has been inspected.
					Task<JObject> launch = Run("a12", "launch", 612);
					JObject call = host.Await("executeAction", c => true);
					Assert.Equal("svc-sample", (string)call["params"][4]["UserName"]);
					Assert.Equal("Sample-P4ssword", (string)call["params"][4]["Password"]);
					// The null result lets the action and its task finish.
					host.Answer(call);
					Assert.Equal("Success", (string)(await launch)["State"]);
				}
			});
		}

		[Fact]
		public async Task AnItemIconIsHandedToTheUserHostAsIco()
		{
			// The original settings text is kept so that finally can write it back.
			string settings = Path.Combine(fx.BasePath, "agent.settings.json"), original = File.ReadAllText(settings);
			JObject icons = JObject.Parse(original);
			// Turns on native icons; the settings are written while the agent is stopped and take
			// effect on the start below.
			icons["NativeIcons"] = new JObject { ["Enabled"] = true };
			fx.StopAgent();
			File.WriteAllText(settings, icons.ToString());
			try
			{
				fx.StartAgent();
				using (var host = new UserHost(613))
				{
					await Send(HttpMethod.Delete, "api/zone/refresh", 613);
					// Waits for an updateIcons call in which some item's Icon is a string, the
					// path of an icon file.
					JObject call = host.Await("updateIcons", c => c["params"][0].Any(i => i["Icon"].Type == JTokenType.String));
					byte[] ico = File.ReadAllBytes((string)call["params"][0].First(i => (string)i["ID"] == Pkg + "001")["Icon"]);
					Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0 }, ico.Take(6)); // an icon file of one image,
					// The image data offset stored at byte 18 is 22, right after the 6-byte header
					// and one 16-byte directory entry.
					Assert.Equal(22, BitConverter.ToInt32(ico, 18));
					Assert.Equal("\x89PNG", Encoding.Latin1.GetString(ico, 22, 4)); // a PNG of 256x256 (0 = 256)
					Assert.Equal(0, ico[6] + ico[7]);
				}
			}
			finally
			{
				// Stops the agent, writes the original settings back and starts it again, whatever
				// the test did.
				fx.StopAgent();
				File.WriteAllText(settings, original);
				fx.StartAgent();
			}
		}

		[Fact]
		public void EncryptionRoundTripsOnlyWithTheDeviceKey()
		{
			string cipher = Encryption.Encrypt("device", "key", "Sample-P4ssword");
			Assert.NotEqual(cipher, Encryption.Encrypt("device", "key", "Sample-P4ssword")); // a new IV each time
			Assert.Equal("Sample-P4ssword", Encryption.Decrypt("device", "key", cipher));
			// A wrong key must not give back the plain text; if it throws instead, the exception
			// must not be an ArgumentException.
			Assert.IsNotType<ArgumentException>(Record.Exception(() => Assert.NotEqual("Sample-P4ssword", Encryption.Decrypt("device", "other key", cipher))));
			// A null plain text round-trips to null.
			Assert.Null(Encryption.Decrypt("device", "key", Encryption.Encrypt("device", "key", null)));
		}

		[Fact]
		public void ResumeActionSpellingsOfTheTaskHandlersAreOneOutcomeEach()
		{
			// Each alias equals one outcome: Reset and Break are Cancel, Recover and Continue_Exit
			// are Done, and Fallback and Continue_Fail are Ignore.
			Assert.Equal(new[] { ResumeAction.Cancel, ResumeAction.Cancel, ResumeAction.Done, ResumeAction.Done, ResumeAction.Ignore, ResumeAction.Ignore },
				new[] { ResumeAction.Reset, ResumeAction.Break, ResumeAction.Recover, ResumeAction.Continue_Exit, ResumeAction.Fallback, ResumeAction.Continue_Fail });
			// The seven main names are all distinct values.
			Assert.Equal(7, new[] { ResumeAction.Abort, ResumeAction.Continue, ResumeAction.Ignore, ResumeAction.Cancel, ResumeAction.Terminate, ResumeAction.Retry, ResumeAction.Done }.Distinct().Count());
		}

		// A package (its filters among the sets) with its workspace item.
		private static void Item(JObject zone, string id, params JObject[] sets)
		{
			// The first argument that has filterSets, as built by Filters, becomes the package's
			// filters, and every other argument becomes an action set.
			JObject filters = sets.FirstOrDefault(s => s["filterSets"] != null);
			((JArray)zone["packages"]).Where(p => (string)p["id"] == Pkg + id).ToList().ForEach(p => p.Remove());
			((JArray)zone["packages"]).Add(new JObject
			{
				["id"] = Pkg + id, ["stage"] = "Production", ["name"] = "T6 " + id, ["enabled"] = true, ["filters"] = filters,
				["version"] = new JObject { ["id"] = Pkg + "b" + id.Substring(1), ["version"] = 1 },
				["actionSets"] = new JArray(sets.Where(s => s != filters))
			});
			// A package with the same id is removed and added again, but the workspace item is
			// added only once, so calling Item again for an id replaces the package and keeps one
			// item.
			if (!zone["workspaceItems"].Any(i => (string)i["id"] == Pkg + id))
				((JArray)zone["workspaceItems"]).Add(new JObject { ["id"] = Pkg + id, ["type"] = "Package", ["createdAt"] = "2026-03-01T09:00:00Z" });
		}

		/// <summary>
		/// The name is the type, and the frequency is passed as the agent reads it, for example
		/// ALWAYS, ONCE or ONCE_PER_USER.
		/// </summary>
		private static JObject Set(string type, string frequency, params JObject[] actions) =>
			new JObject { ["type"] = type, ["name"] = type, ["frequency"] = frequency, ["actions"] = new JArray(actions) };

		// An action that runs a command, by default one that appends a word to this test's log file.
		private JObject Shell(string word, string command = null) => new JObject
		{
			["actionId"] = Guid.NewGuid(), ["type"] = "InvokeShellCommand", ["name"] = "T6 " + word,
			["data"] = new JObject { ["command"] = command ?? "echo " + word + " >> " + log }.ToString()
		};

		/// <summary>
		/// An attribute list with one link of the given type to an id, used here for content files
		/// and credentials.
		/// </summary>
		private static JArray Link(string type, string name, string id) => new JArray(new JObject { ["type"] = type, ["name"] = name, ["link"] = id });

		/// <summary>
		/// data stays a string, such as the primary flag of the Location filters.
		/// </summary>
		private static JObject Filter(string type, string op, string value, string data = null) =>
			new JObject { ["type"] = type, ["operator"] = op, ["value"] = value, ["data"] = data };

		// Filters of one set, or (JArray arguments) of one set per array.
		private static JObject Filters(string op, params JToken[] filters) => new JObject
		{
			["operator"] = op,
			["filterSets"] = filters.All(f => f is JArray) ? new JArray(filters.Select(f => new JObject { ["filters"] = f })) : new JArray(new JObject { ["filters"] = new JArray(filters) })
		};

		/// <summary>
		/// Can rewrite the zone and refresh it first, then reads the item's Enabled flag; the file
		/// is not restored here, since WithZone does that.
		/// </summary>
		private async Task<bool> Enabled(string id, Action<JObject> change = null)
		{
			if (change != null)
			{
				JObject zone = JObject.Parse(File.ReadAllText(fx.ZoneDataFile));
				change(zone);
				File.WriteAllText(fx.ZoneDataFile, zone.ToString());
				await Send(HttpMethod.Delete, "api/zone/refresh");
			}

			return (bool)JObject.Parse(await Send(HttpMethod.Get, "api/zone/workspace/items/" + Pkg + id))["Enabled"];
		}

		// Runs an operation of a workspace item and waits until its task has ended.
		private async Task<JObject> Run(string id, string operation, int session = 0)
		{
			// Starts the operation with an empty JSON body and gets its task back.
			JObject task = JObject.Parse(await Send(HttpMethod.Post, "api/zone/workspace/items/" + Pkg + id + "/" + operation, session, "{}"));
			// Polls every 100 ms while the task is InProgress, up to 300 times (about 30 s); a
			// task still running after that is returned as it is.
			for (int i = 0; i < 300 && (string)task["State"] == "InProgress"; i++, await Task.Delay(100))
				task = JObject.Parse(await Send(HttpMethod.Get, "api/tasks/" + task["ID"], session));
			return task;
		}

		/// <summary>
		/// A nonzero session adds the session header, and 0 sends none.
		/// </summary>
		private async Task<string> Send(HttpMethod method, string path, int session = 0, string json = null)
		{
			var request = new HttpRequestMessage(method, path) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
			if (session != 0)
				request.Headers.Add("X-Galdezo-Session", session.ToString());
			return await (await fx.Send(request)).Content.ReadAsStringAsync();
		}

		// Runs a test on a changed copy of the zone file (refreshed), and puts the file back.
		private async Task WithZone(Action<JObject> change, Func<Task> test)
		{
			// The text read before the change is what finally writes back, so each test leaves the
			// fixture's zone as it found it.
			string original = File.ReadAllText(fx.ZoneDataFile);
			JObject zone = JObject.Parse(original);
			change(zone);
			File.WriteAllText(fx.ZoneDataFile, zone.ToString());
			try
			{
				await Send(HttpMethod.Delete, "api/zone/refresh");
				await test();
			}
			finally
			{
				File.WriteAllText(fx.ZoneDataFile, original);
				// The second refresh, after the file is restored, makes the agent load the
				// fixture's zone again.
				await Send(HttpMethod.Delete, "api/zone/refresh");
			}
		}

		// A user host connected to the agent's RPC endpoint that has sent its user and session ("Update").
		private sealed class UserHost : IDisposable
		{
			/// <summary>
			/// Connects to the agent's RPC port as soon as the host is built.
			/// </summary>
			private readonly TcpClient client = new TcpClient("127.0.0.1", 45443);
			private readonly StreamReader reader;
			private readonly StreamWriter writer;

			public UserHost(int session)
			{
				reader = new StreamReader(client.GetStream());
				writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
				// Announces the session and the user name first, and the agent must answer Update
				// with a result of true.
				Write(new JObject { ["id"] = 1, ["method"] = "Update", ["params"] = JArray.Parse("[{\"User\": {\"SessionID\": " + session + ", \"UserName\": \"t6-" + session + "\"}}, null]") });
				Assert.True((bool)Await(null, c => c["result"] != null)["result"]);
			}

			// The next message that is the agent's call of the method (null: an answer) and satisfies the condition; other calls are answered with null.
			public JObject Await(string method, Func<JObject, bool> until)
			{
				// Reads one line per message and passes each unwanted message to Answer; with
				// method null only answers match, because calls carry a method.
				for (JObject message; ; Answer(message))
					if ((string)(message = JObject.Parse(reader.ReadLine()))["method"] == method && until(message))
						return message;
			}

			public void Answer(JObject call)
			{
				// Only calls, which have both a method and an id, get a reply; answers and
				// notifications get none.
				if (call["method"] != null && call["id"] != null)
					Write(new JObject { ["id"] = call["id"], ["result"] = null });
			}

			private void Write(JObject message)
			{
				// Each message is one line of compact JSON, since both sides read line by line.
				message["jsonrpc"] = "2.0";
				writer.WriteLine(message.ToString(Newtonsoft.Json.Formatting.None));
			}

			public void Dispose() => client.Dispose();
		}
	}
}
