/*
 * Integration tests for the agent's zone refresh, its offline start from its own database, and
 * housekeeping at start. They use the shared AgentProcess fixture, which the tests stop and start.
 * Data is read over the agent's REST API through fx.Send. The per-user test also talks
 * line-delimited JSON-RPC on TCP port 45443. A4 edits the zone's data file and triggers refreshes
 * with DELETE api/zone/refresh. A15 appends rows to the database journal and plants cache files
 * while the agent is stopped, then restarts it and waits for the tables to be rewritten. Each test
 * restarts what it stopped, so later tests find a reachable zone.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
	// Jobs A4, A11 (data side) and A15: the zone refresh into the agent's database, the offline start from it, and housekeeping.
	[Collection(AgentProcess.Collection)]
	public class ZoneRefreshTests
	{
		/// <summary>
		/// REST paths of the three workspace reads that the assertions check, both online and
		/// offline.
		/// </summary>
		private const string Items = "api/zone/workspace/items", Settings = "api/zone/workspace/settings", Variables = "api/zone/variables";
		/// <summary>
		/// Shared by every test in the collection, so process state and zone data left behind by
		/// one test are seen by the next.
		/// </summary>
		private readonly AgentProcess fx;

		public ZoneRefreshTests(AgentProcess fx)
		{
			this.fx = fx;
		}

		[Fact]
		public async Task A4_PollAndRefreshBringTheZoneChangesAndAnOfflineRestartLoadsThemFromTheDatabase()
		{
			// The original zone data, restored in finally; the edits below remove entries by
			// index, so rerunning on an edited file would remove different entries.
			string sample = File.ReadAllText(fx.ZoneDataFile);
			try
			{
				// A refresh first makes the agent's data match the unedited sample, so the
				// ShowRatings setting is present before the edit that removes it.
				await Json("api/zone/refresh", HttpMethod.Delete);
				Assert.Contains("Workspace.ShowRatings", await Text(Settings));

				// A change made while the agent starts arrives with the polling loop's first refresh.
				fx.StopAgent();
				// The edit is made while the agent is down, so only the polling loop's refresh
				// after the next start can deliver it.
				ChangeZone(z => z["deployments"][0]["name"] = "Polled deployment");
				fx.StartAgent();
				// Checks up to 80 times, half a second apart (about 40 seconds), and stops early
				// once the new name shows; the assert below reports the failure if it never does.
				for (int i = 0; i < 80 && !(await Text("api/zone/deployments")).Contains("Polled deployment"); i++)
				{
					Thread.Sleep(500);
				}

				Assert.Contains("Polled deployment", await Text("api/zone/deployments"));

				// A refresh replaces what changed and removes what the zone no longer sends.
				ChangeZone(z =>
				{
					// Five edits: one changed item field, one removed item, one removed setting,
					// one changed variable and one removed variable, each checked by
					// AssertChangedWorkspace.
					z["workspaceItems"][0]["excerpt"] = "Changed excerpt";
					z["workspaceItems"][2].Remove();
					z["settings"][1].Remove();
					z["variables"][0]["Value"] = "Changed greeting";
					z["variables"][1].Remove();
				});
				// The refresh answers with its task, whose State must be Success before the data
				// is read back.
				Assert.Equal("Success", (string)(await Json("api/zone/refresh", HttpMethod.Delete))["State"]);
				await AssertChangedWorkspace();

				// Zone down, agent restarted: the workspace comes from the database, a failed refresh keeps it, the zone is offline.
				fx.StopAgent();
				fx.StopZone();
				fx.StartAgent();
				await AssertChangedWorkspace();
				Assert.Contains("Polled deployment", await Text("api/zone/deployments"));
				// Sent through fx.Send rather than Text, because this refresh fails with the zone
				// down and Text would fail the test on the error status.
				await fx.Send(new HttpRequestMessage(HttpMethod.Delete, "api/zone/refresh"));
				Assert.True((bool)(await Json("api/zone"))["Offline"]);
				await AssertChangedWorkspace();
			}
			finally
			{
				// Restores the sample file, the zone and the agent, then refreshes so the agent
				// holds the sample data again; the refresh result is not checked.
				File.WriteAllText(fx.ZoneDataFile, sample);
				fx.StartZone();
				fx.StartAgent();
				await fx.Send(new HttpRequestMessage(HttpMethod.Delete, "api/zone/refresh"));
			}
		}

		[Fact]
		public async Task A11_SettingsVariablesAndCredentialsAreStoredPerUserAndReadBackOffline()
		{
			try
			{
				// A connection registered for session 7, so the agent knows that session's user
				// before the refresh for that session.
				using (TcpClient alice = await UserHost("alice", 7))
				{
					// Refreshes session 7 first, through the session header, then the default
					// session without a header.
					await Json("api/zone/refresh", HttpMethod.Delete, 7);
					await Json("api/zone/refresh", HttpMethod.Delete);
					await AssertUsersApart(alice);
				}

				// Restarts the agent with the zone down, so the second check reads both users'
				// data from the database.
				fx.StopAgent();
				fx.StopZone();
				fx.StartAgent();
				// A new connection, since the agent process that the first one reached has been
				// stopped.
				using (TcpClient alice = await UserHost("alice", 7))
				{
					await AssertUsersApart(alice);
				}
			}
			finally
			{
				// Only the zone is started again; the agent keeps running from this test's
				// restart.
				fx.StartZone();
			}
		}

		[Fact]
		public async Task A15_HousekeepingRemovesExpiredRowsAndCacheFilesAndKeepsTheRest()
		{
			// A refresh first, so api/zone answers with the current zone's ID used in the rows
			// below.
			await Json("api/zone/refresh", HttpMethod.Delete);
			// other is a second zone ID with a contact time long past; old is that past timestamp,
			// reused for the expired workspace and content.
			string zone = (string)(await Json("api/zone"))["ID"], other = "0dd20000-0000-4000-8000-000000000001", old = "2020-01-01T00:00:00Z";
			// now uses the round-trip format, so the fresh rows carry the current UTC time as ISO
			// text.
			string now = DateTime.UtcNow.ToString("o"), expired = "c0a70000-0000-4000-8000-0000000000ee", fresh = "c0a70000-0000-4000-8000-0000000000ff";
			string db = Path.Combine(fx.BasePath, "data", "db"), cache = Path.Combine(fx.BasePath, "cache");
			// The agent is stopped before the journal and cache are touched, so its next start
			// reads the appended rows.
			fx.StopAgent();

			// An expired zone, an expired workspace (bob) and expired content, beside what is in use.
			var rows = new (string Table, object Row)[]
			{
				("zones", new { ID = other, Uri = "http://127.0.0.1:5899/", ContactedAt = old }),
				("packages", new { zoneId = other, id = Guid.NewGuid(), stage = "Production" }),
				("workspaceSettings", new { Zone = other, UserName = "root", Identifier = "OtherZone", id = "OtherZone", value = "other" }),
				("workspaces", new { zoneId = zone, username = "bob", accessedAt = old }),
				("workspaceSettings", new { Zone = zone, UserName = "bob", Identifier = "Workspace.Title", id = "Workspace.Title", value = "bob" }),
				("variables", new { workspace = zone, user = "bob", id = "BOB", value = "bob" }),
				("contents", new { zoneId = zone, contentId = expired, type = 0, cachedAt = old, accessedAt = now }),
				("contents", new { zoneId = zone, contentId = fresh, type = 0, cachedAt = now, accessedAt = now })
			};
			// One compact JSON line per row, holding op, row, seq and the table name in t; seq
			// starts at 1000000000 and rises by one per row, so the third row gets 1000000002.
			File.AppendAllLines(Path.Combine(db, "journal.jsonl"), rows.Select((r, i) => new JObject { ["op"] = "insert", ["row"] = JObject.FromObject(r.Row), ["seq"] = 1000000000 + i, ["t"] = r.Table }.ToString(Newtonsoft.Json.Formatting.None)));
			// Expected to go: the other zone's cache, the expired content's file, a content file
			// with no contents row, and a work file whose folder is backdated below.
			string[] removed = { Path.Combine(cache, other, "Content", "x.cache"), Path.Combine(cache, zone, "Content", expired + ".cache"), Path.Combine(cache, zone, "Content", "orphan.cache"), Path.Combine(cache, zone, "Work", "old", "f") };
			// Expected to stay: the fresh content's file and a work folder with the current write
			// time.
			string[] kept = { Path.Combine(cache, zone, "Content", fresh + ".cache"), Path.Combine(cache, zone, "Work", "new", "f") };
			foreach (string file in removed.Concat(kept))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, "x");
			}

			// Backdates the old work folder by 100 days; this must come after the writes above,
			// because creating a file in a folder updates the folder's write time.
			Directory.SetLastWriteTimeUtc(Path.GetDirectoryName(removed[3]), DateTime.UtcNow.AddDays(-100));

			// Taken before the start, so a zones.json write time after it shows the table was
			// rewritten by this agent run.
			DateTime start = DateTime.UtcNow;
			fx.StartAgent();
			Assert.DoesNotContain("OtherZone", await Text(Settings)); // another zone's rows are not this zone's
			string zones = Path.Combine(db, "zones.json");
			// Waits up to 240 half-second steps (about 2 minutes) for zones.json to exist with a
			// write time after start.
			for (int i = 0; i < 240 && !(File.Exists(zones) && File.GetLastWriteTimeUtc(zones) > start); i++)
			{
				Thread.Sleep(500);
			}

			// The journal was written into the tables, without the expired rows.
			Func<string, string> table = name => JObject.Parse(File.ReadAllText(Path.Combine(db, name + ".json")))["rows"].ToString();
			Assert.DoesNotContain(other, table("zones"));
			Assert.Contains(zone, table("zones"));
			Assert.DoesNotContain(other, table("packages") + table("workspaceSettings"));
			Assert.DoesNotContain("bob", table("workspaces") + table("workspaceSettings") + table("variables"));
			// The quotes make the match a whole JSON string value, so the root user's workspace
			// row must remain.
			Assert.Contains("\"root\"", table("workspaces"));
			Assert.DoesNotContain(expired, table("contents"));
			Assert.Contains(fresh, table("contents"));
			// Each file path is the assert's message, so a failure names the file.
			Assert.All(removed, f => Assert.False(File.Exists(f), f));
			Assert.False(Directory.Exists(Path.Combine(cache, other)));
			Assert.All(kept, f => Assert.True(File.Exists(f), f));
		}

		/// <summary>
		/// Called after the refresh and twice offline, so the same edited state must hold in every
		/// phase.
		/// </summary>
		private async Task AssertChangedWorkspace()
		{
			string items = await Text(Items), settings = await Text(Settings), variables = await Text(Variables);
			Assert.Contains("Changed excerpt", items);
			Assert.Contains("9ac40000-0000-4000-8000-000000000002", items);
			Assert.DoesNotContain("9ac40000-0000-4000-8000-000000000003", items);
			// A setting that was not removed is still present, so the refresh removed one setting
			// and not all of them.
			Assert.Contains("Sample workspace", settings);
			Assert.DoesNotContain("Workspace.ShowRatings", settings);
			Assert.Contains("Changed greeting", variables);
			Assert.DoesNotContain("SAMPLE_SECRET", variables);
		}

		/// <summary>
		/// Session 7 must see its own settings and variables, and the default session none of them
		/// but the sample values, in every phase.
		/// </summary>
		private async Task AssertUsersApart(TcpClient alice)
		{
			Assert.Contains("Alice's workspace", await Text(Settings, 7));
			Assert.Contains("Hello Alice", await Text(Variables, 7));
			Assert.DoesNotContain("Alice", await Text(Settings) + await Text(Variables));
			Assert.Contains("Sample workspace", await Text(Settings));
			Assert.Contains("Hello from the sample zone", await Text(Variables));
			// The as cast yields null when result is missing or not an object; the ?. on the next
			// line then makes that assert fail instead of throwing.
			JObject credential = Rpc(alice, "GetCredential", new JArray(Context("alice", 7), "c4ed0000-0000-4000-8000-000000000001"))["result"] as JObject;
			Assert.Equal("svc-sample", (string)credential?["UserName"]);
			Assert.Equal("Sample-P4ssword", (string)credential["Password"]);
		}

		// A user host's connection that has told the agent its user and session (RPC "Update").
		private async Task<TcpClient> UserHost(string user, int session)
		{
			// The caller owns the client and disposes it; every RPC of these tests goes over this
			// connection.
			var client = new TcpClient();
			await client.ConnectAsync("127.0.0.1", 45443);
			// Update takes the context and null, and must answer with result true.
			Assert.True((bool)Rpc(client, "Update", new JArray(Context(user, session), null))["result"]);
			return client;
		}

		/// <summary>
		/// Builds {"User":{"SessionID":session,"UserName":user}}, the context that both RPC calls
		/// send.
		/// </summary>
		private static JObject Context(string user, int session) => new JObject { ["User"] = new JObject { ["SessionID"] = session, ["UserName"] = user } };

		private static JObject Rpc(TcpClient client, string method, JArray parameters)
		{
			// The writer is not disposed, because disposing a StreamWriter closes the network
			// stream that later calls reuse.
			var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
			// Each request uses id 1 and ends with a newline; replies are matched only by their
			// order on the connection.
			writer.Write(new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters }.ToString(Newtonsoft.Json.Formatting.None) + "\n");
			var line = new System.Text.StringBuilder();
			// Reads one byte at a time up to a newline, the end of the stream (-1) or a zero byte,
			// and casts each byte to a char.
			for (int b; (b = client.GetStream().ReadByte()) > 0 && b != '\n';)
			{
				line.Append((char)b);
			}

			return JObject.Parse(line.ToString());
		}

		/// <summary>
		/// Rewrites the zone's data file after applying the change to the parsed JSON.
		/// </summary>
		private void ChangeZone(Action<JObject> change)
		{
			JObject zone = JObject.Parse(File.ReadAllText(fx.ZoneDataFile));
			change(zone);
			File.WriteAllText(fx.ZoneDataFile, zone.ToString());
			Thread.Sleep(1500); // the stand-in reads the file again when it changes
		}

		/// <summary>
		/// A session of 0 sends no session header; any non-success status fails the test, with the
		/// path and body as the message.
		/// </summary>
		private async Task<string> Text(string path, int session = 0, HttpMethod method = null)
		{
			var request = new HttpRequestMessage(method ?? HttpMethod.Get, path);
			if (session != 0)
			{
				request.Headers.Add("X-Galdezo-Session", session.ToString());
			}

			HttpResponseMessage response = await fx.Send(request);
			string body = await response.Content.ReadAsStringAsync();
			Assert.True(response.IsSuccessStatusCode, path + ": " + body);
			return body;
		}

		/// <summary>
		/// Parses Text's body as an object; its parameter order differs from Text's (method before
		/// session).
		/// </summary>
		private async Task<JObject> Json(string path, HttpMethod method = null, int session = 0) => JObject.Parse(await Text(path, session, method));
	}
}
