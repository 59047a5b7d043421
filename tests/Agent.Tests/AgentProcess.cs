using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
	/// <summary>
	/// xUnit builds one AgentProcess for the whole collection and disposes it after the last test
	/// class.
	/// </summary>
	[CollectionDefinition(AgentProcess.Collection)]
	public class AgentCollection : ICollectionFixture<AgentProcess>
	{
	}

	/// <summary>
	/// The built zone stand-in (a copy of the sample zone, <see cref="ZoneDataFile"/>) and the built agent, run as child
	/// processes with a fresh scratch GALDEZO_BASE whose agent.settings.json (the shipped sample) points at the stand-in.
	/// Test classes that use it are [Collection(AgentProcess.Collection)], so they never run at the same time.
	/// Tests that stop or restart a process leave it running again when they end.
	/// </summary>
	public sealed class AgentProcess : IDisposable
	{
		public const string Collection = "Agent";
		public const int ZonePort = 5810;

		private static readonly string Output = AppContext.BaseDirectory.TrimEnd('/'); // tests/Agent.Tests/bin/<configuration>/<tfm>
		private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true })
		{
			BaseAddress = new Uri("http://127.0.0.1:5811/"),
			Timeout = TimeSpan.FromSeconds(60)
		};

		private readonly StringBuilder output = new StringBuilder();
		private readonly FileStream portsLock;
		private Process agent, zone;

		public AgentProcess()
		{
			// Another test run on this machine (e.g. tests/Desktop.Tests, run in parallel by `dotnet test Galdezo.sln`) uses the
			// same loopback ports: wait for its lock (held while its agent runs) and for its agent to be gone.
			// (.NET's own non-blocking shared lock on open fails while the other run holds the file: retry.)
			for (int i = 0; portsLock == null; i++)
			{
				try
				{
					portsLock = new FileStream(Path.Combine(Path.GetTempPath(), "galdezo-agent-ports.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				}
				catch (IOException) when (i < 1800)
				{
					Thread.Sleep(1000);
				}
			}

			// This blocks until the other run closes its lock file.
			flock(portsLock.SafeFileHandle.DangerousGetHandle().ToInt32(), 2);
			// This waits up to 300 s for the other run's agent to stop answering, then goes on
			// regardless.
			for (int i = 0; i < 300 && Answers(5811); i++)
			{
				Thread.Sleep(1000);
			}

			BasePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galdezo-agent-tests-" + Guid.NewGuid().ToString("N"))).FullName;
			ZoneDataFile = Path.Combine(BasePath, "zone.json");
			File.Copy(Built("stubs/ZoneServer", "sample-zone.json"), ZoneDataFile);
			JObject settings = JObject.Parse(File.ReadAllText(Built("001_Agent", "agent.settings.json")));
			settings["Server"] = ZoneUrl;
			File.WriteAllText(Path.Combine(BasePath, "agent.settings.json"), settings.ToString());
			// A constructor that throws returns no object to dispose, so the lock and any started
			// process are released here.
			try
			{
				StartZone();
				StartAgent();
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>The agent's base folder (GALDEZO_BASE).</summary>
		public string BasePath { get; }

		/// <summary>The zone data file the stand-in reads (again whenever it changes).</summary>
		public string ZoneDataFile { get; }

		public string ZoneUrl => "http://127.0.0.1:" + ZonePort + "/";

		/// <summary>The agent's log file, and its text so far.</summary>
		public string LogFile => Path.Combine(BasePath, "data", "logs", "agent.log");

		public string Log
		{
			get
			{
				if (!File.Exists(LogFile))
				{
					return "";
				}

				// Sharing ReadWrite and Delete lets the agent keep writing, or remove, its log
				// while it is read.
				using (var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
				{
					return reader.ReadToEnd();
				}
			}
		}

		public bool AgentRunning => agent != null && !agent.HasExited;

		/// <summary>Starts the agent (when stopped) and waits until 127.0.0.1:5811 and the RPC listener on 45443 answer.</summary>
		public void StartAgent()
		{
			agent ??= Start(Built("001_Agent", "Galdezo.Agent.dll"), "", 45443); // the RPC listener starts after the web server
		}

		/// <summary>Stops the agent with SIGTERM; its exit code (-1 when it was not running).</summary>
		public int StopAgent() => Stop(ref agent);

		public void StartZone()
		{
			zone ??= Start(Built("stubs/ZoneServer", "ZoneServer.dll"), ZonePort + " \"" + ZoneDataFile + "\" \"" + Built("stubs/ZoneServer", "sample-content") + "\"", ZonePort);
		}

		public int StopZone() => Stop(ref zone);

		/// <summary>HTTP to the agent: a path relative to http://127.0.0.1:5811/, or an absolute URL (any TLS certificate is accepted).</summary>
		public Task<HttpResponseMessage> Get(string path) => Send(new HttpRequestMessage(HttpMethod.Get, path));

		public Task<HttpResponseMessage> Post(string path, string json) =>
			Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") });

		public Task<HttpResponseMessage> Send(HttpRequestMessage request) => Http.SendAsync(request);

		public void Dispose()
		{
			StopAgent();
			StopZone();
			// The lock is released only after both processes have stopped, so another run never
			// starts on ports still in use.
			portsLock.Dispose();
			try
			{
				// A folder that cannot be deleted is left in the temp folder.
				Directory.Delete(BasePath, true);
			}
			catch (IOException)
			{
			}
		}

		private static string Built(string project, string file)
		{
			string root = Output;
			while (!File.Exists(Path.Combine(root, "Galdezo.sln")))
			{
				root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("Galdezo.sln not found above " + Output);
			}

			// The project's output uses the same <configuration>/<tfm> folders as this test build.
			return Path.Combine(root, project, "bin", Path.GetFileName(Path.GetDirectoryName(Output)), Path.GetFileName(Output), file);
		}

		private Process Start(string dll, string arguments, int port)
		{
			// A port that already answers would make the readiness wait below succeed without our
			// process.
			if (Answers(port))
			{
				throw new InvalidOperationException("Port " + port + " is in use by another program.");
			}

			// This reuses the dotnet host running the tests when there is one, otherwise the one
			// on PATH.
			string dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
			var info = new ProcessStartInfo(dotnet, "\"" + dll + "\" " + arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = true, // no console keys: the agent waits for its stop signal
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			info.Environment["GALDEZO_BASE"] = BasePath;

			Process process = Process.Start(info);
			// Handlers run on other threads, so both streams share one buffer under a lock. The
			// buffer is shown when a start fails.
			DataReceivedEventHandler keep = (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.OutputDataReceived += keep;
			process.ErrorDataReceived += keep;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			// Polls every 200 ms for up to 60 s. A process that exits early ends the wait.
			for (DateTime end = DateTime.UtcNow.AddSeconds(60); !process.HasExited && DateTime.UtcNow < end; Thread.Sleep(200))
			{
				if (Answers(port))
				{
					return process;
				}
			}

			Stop(ref process);
			lock (output)
			{
				throw new InvalidOperationException(Path.GetFileName(dll) + " did not listen on port " + port + ":\n" + output);
			}
		}

		private static bool Answers(int port)
		{
			try
			{
				using (new TcpClient("127.0.0.1", port))
				{
					return true;
				}
			}
			catch (SocketException)
			{
				return false;
			}
		}

		private static int Stop(ref Process process)
		{
			if (process == null)
			{
				return -1;
			}

			using (Process p = process)
			{
				// The field is cleared first, so a failure below still leaves it null and a later
				// Start begins afresh.
				process = null;
				if (!p.HasExited)
				{
					kill(p.Id, 15); // SIGTERM
				}

				// After 60 s of grace the whole process tree is killed.
				if (!p.WaitForExit(60000))
				{
					p.Kill(true);
				}

				// Without a timeout this also waits for the redirected output handlers to finish.
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		[DllImport("libc", SetLastError = true)]
		private static extern int kill(int pid, int signal);

		[DllImport("libc", SetLastError = true)]
		private static extern int flock(int fd, int operation); // 2 = LOCK_EX, released when the file is closed
	}
}
