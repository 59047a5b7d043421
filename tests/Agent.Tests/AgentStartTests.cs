/*
 * Drives the agent process shared through the AgentProcess collection fixture, over HTTP, HTTPS
 * and raw TCP, to check its start-up, its /status handler and its UI file handlers. Tests that
 * change the agent's state stop it, change files under the fixture's base path and start it again.
 * Their finally blocks undo the changes and start the agent again, so the next test in the
 * collection finds it running against its zone.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
	// Jobs A1-A3: the agent's start path (Service.Main, console branch), its status handler and its UI handlers.
	[Collection(AgentProcess.Collection), SupportedOSPlatform("linux")]
	public class AgentStartTests
	{
		/// <summary>
		/// Shared with the other test classes of the collection, so each test has to leave the
		/// agent running when it ends.
		/// </summary>
		private readonly AgentProcess fx;

		public AgentStartTests(AgentProcess fx)
		{
			this.fx = fx;
		}

		[Fact]
		public async Task A1_StartSecuresFoldersLogsAndListensKeepsRunningWithoutZoneAndStopsOnSigterm()
		{
			// The earlier instance must stop with a result of 0 and a last log line of shutdown
			// before this test changes its files.
			Assert.Equal(0, fx.StopAgent());
			Assert.EndsWith("Shutdown complete.", fx.Log.TrimEnd());

			// With the zone stopped, the agent's first poll has to fail, and the loop below waits
			// for that failure.
			fx.StopZone();
			string data = Path.Combine(fx.BasePath, "data"), settings = Path.Combine(fx.BasePath, "agent.settings.json");
			string pfx = Path.Combine(fx.BasePath, "resources", "agent.pfx");
			// Loosened modes on the data folder and the settings file let the start show that it
			// tightens them to the modes asserted below.
			File.SetUnixFileMode(data, (UnixFileMode)0x1FF); // 0777
			File.SetUnixFileMode(settings, (UnixFileMode)0x1B6); // 0666
			Directory.CreateDirectory(Path.GetDirectoryName(pfx));
			// A self-signed certificate, valid from a day back to a day ahead, is placed in
			// resources/agent.pfx before the start; the HTTPS request to port 5812 below is made
			// after it.
			using (RSA rsa = RSA.Create(2048))
			using (X509Certificate2 certificate = new CertificateRequest("CN=Agent Local", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
				.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
			{
				File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "REGISTRATION_TOKEN"));
			}

			// Log offset taken before the start, so the later checks read only lines written by
			// this start.
			int from = fx.Log.Length;
			try
			{
				fx.StartAgent();
				Assert.Equal((UnixFileMode)0x1ED, File.GetUnixFileMode(data)); // 0755
				// The cache folder is checked as well, though the test never set its mode.
				Assert.Equal((UnixFileMode)0x1ED, File.GetUnixFileMode(Path.Combine(fx.BasePath, "cache")));
				Assert.Equal((UnixFileMode)0x1A4, File.GetUnixFileMode(settings)); // 0644
				Assert.Contains("HTTP server initialized.", fx.Log.Substring(from));
				Assert.Equal(HttpStatusCode.OK, (await fx.Get("https://127.0.0.1:5812/status")).StatusCode);

				// The first poll, 10 s after the start, finds no zone: a warning names it, and the agent keeps serving.
				Func<bool> warned = () => fx.Log.Substring(from).Split('\n').Any(l => l.Contains("[WARN]") && l.Contains(fx.ZoneUrl));
				// Polls up to 60 times at 500 ms, about 30 s, which covers the first poll at 10 s
				// with room to spare.
				for (int i = 0; i < 60 && !warned(); i++)
				{
					Thread.Sleep(500);
				}

				Assert.True(warned(), fx.Log.Substring(from));
				// The failed zone poll must not stop the agent: it is still running and still
				// answers /status.
				Assert.True(fx.AgentRunning);
				Assert.Equal(HttpStatusCode.OK, (await fx.Get("/status")).StatusCode);
			}
			finally
			{
				// Restores in order: stop, remove the certificate, start the zone again, then
				// start the agent, so the next test gets an agent that finds its zone.
				fx.StopAgent();
				File.Delete(pfx);
				fx.StartZone();
				fx.StartAgent();
			}
		}

		[Fact]
		public async Task A2_StatusAnswersItsJsonAndHeadersAndHeadHasNoBody()
		{
			var request = new HttpRequestMessage(HttpMethod.Get, "/status");
			// The request carries the private-network preflight header that the
			// Access-Control-Allow-Private-Network check below pairs with.
			request.Headers.Add("Access-Control-Request-Private-Network", "true");
			HttpResponseMessage response = await fx.Send(request);
			JObject status = JObject.Parse(await response.Content.ReadAsStringAsync());
			JToken agent = status["agent"];

			Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
			Assert.Equal("3.10.0", (string)status["api"]["version"]);
			Assert.Equal("Galdezo.Agent", (string)agent["product"]);
			// The version string must be the four numeric parts joined by dots; for example, major
			// 3, minor 1, build 0 and revision 7 give 3.1.0.7.
			Assert.Equal($"{agent["major"]}.{agent["minor"]}.{agent["build"]}.{agent["revision"]}", (string)agent["version"]);
			Assert.True(response.Headers.CacheControl.NoCache && response.Headers.CacheControl.NoStore);
			Assert.Equal("no-cache", response.Headers.Pragma.ToString());
			Assert.Equal("nosniff", response.Headers.GetValues("X-Content-Type-Options").Single());
			Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
			Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

			// HttpClient never reads a HEAD body, so read the raw answer: the headers end it.
			using (var client = new TcpClient("127.0.0.1", 5811))
			using (NetworkStream stream = client.GetStream())
			{
				// Connection: close makes the server close the socket after its answer, so
				// ReadToEnd returns instead of blocking.
				byte[] head = Encoding.ASCII.GetBytes("HEAD /status HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
				stream.Write(head, 0, head.Length);
				string answer = new StreamReader(stream, Encoding.ASCII).ReadToEnd();

				Assert.StartsWith("HTTP/1.1 200", answer);
				Assert.Contains("Access-Control-Allow-Origin: *", answer);
				// Because the answer ends with the blank line that closes the headers, no body
				// bytes followed.
				Assert.EndsWith("\r\n\r\n", answer);
			}
		}

		[Fact]
		public async Task A3_UiFromFolderElseFromZipAndOfflineUiIsTheDefaultHandler()
		{
			// There are three sources: a ui folder, a resources/ui.zip archive, and an offline
			// folder whose dist holds index.html.
			string ui = Path.Combine(fx.BasePath, "ui"), zip = Path.Combine(fx.BasePath, "resources", "ui.zip"), offline = Path.Combine(fx.BasePath, "offline");
			Directory.CreateDirectory(Path.Combine(ui, "dist"));
			Directory.CreateDirectory(Path.Combine(offline, "dist"));
			Directory.CreateDirectory(Path.GetDirectoryName(zip));
			// The two copies of app.js have different content, so each response shows which source
			// served it.
			File.WriteAllText(Path.Combine(ui, "dist", "app.js"), "// folder");
			File.WriteAllText(Path.Combine(offline, "dist", "index.html"), "<html><body>offline</body></html>");
			using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
			using (var writer = new StreamWriter(archive.CreateEntry("app.js").Open()))
			{
				writer.Write("// zip");
			}

			try
			{
				fx.StopAgent();
				// The restart makes the agent pick up the new folders; with both the ui folder and
				// the zip present, the folder is served.
				fx.StartAgent();
				Assert.Equal("// folder", await (await fx.Get("/ui/app.js")).Content.ReadAsStringAsync());
				// A path outside /ui is served from the offline folder's dist by the default
				// handler, and that page carries X-Frame-Options DENY.
				HttpResponseMessage page = await fx.Get("/index.html");
				Assert.Equal("<html><body>offline</body></html>", await page.Content.ReadAsStringAsync());
				Assert.Equal("DENY", page.Headers.GetValues("X-Frame-Options").Single());

				// Once the folder is removed and the agent restarted, the zip is the source for
				// /ui.
				Directory.Delete(ui, true);
				fx.StopAgent();
				fx.StartAgent();
				Assert.Equal("// zip", await (await fx.Get("/ui/app.js")).Content.ReadAsStringAsync());
			}
			finally
			{
				// The ui folder may already be gone after the second phase, so it is deleted only
				// if it is still there.
				if (Directory.Exists(ui))
				{
					Directory.Delete(ui, true);
				}

				Directory.Delete(offline, true);
				File.Delete(zip);
			}
		}
	}
}
