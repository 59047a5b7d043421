/*
 * Hosts the agent process. Main uses a named mutex to refuse a second instance, then either hands
 * control to AgentService on a non-interactive Windows session or runs Service on a worker thread
 * from a console. The worker's Run method loads configuration and prepares directories, logging,
 * the thread pool, script registration and the loopback web server. It then initializes the
 * plugin, database and network subsystems and polls the primary zone about once a minute until the
 * shared stop event is set, calling StartDeployment from that loop to launch the configured
 * deployment once. Static fields hold the worker thread, the web server and the two manual-reset
 * events that link Main, StopWorker and WaitUntilReady to the worker.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Reflection;
using Galdezo.Logger;
using Galdezo.WebServer;
using Galdezo.Agent.Config;
using System.Security.Principal;
using Galdezo.Cache;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Shared;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Runtime.Versioning;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using PluginSystem = Galdezo.Deploy.PluginSystem;
using ZoneRefreshType = Galdezo.Deploy.ZoneRefreshType;
using TriggerEvent = Galdezo.Deploy.EventType;

namespace Galdezo.Agent
{
	/// <summary>
	/// Its methods are instance methods, but all state lives in static fields, so every instance
	/// shares one worker thread, one web server and one pair of events.
	/// </summary>
	public sealed class Service
	{
		[ExcludeFromCodeCoverage]
		public Service()
		{
		}

		/// <summary>
		/// Blocks the caller until Run has started the HTTP server and registered its handlers. The
		/// ready event is manual-reset, so all waiters are released together and later calls return
		/// at once.
		/// </summary>
		internal void WaitUntilReady()
		{
			_readyEvent.WaitOne();
		}

		[STAThread]
		private static void Main(string[] args)
		{
			LogManager.Add(LogLevel.Information, true, true);

			// Determine whether a Galdezo Deployment Agent process is already running. If so, warn the user and exit.
			using (Mutex mutex = new(false, "42C353A2-A511-4F53-B1CF-CBD11C47B106"))
			{
				// An AbandonedMutexException means the previous holder ended without releasing the
				// mutex; the wait still gives ownership to this thread, so the exception is
				// swallowed and startup continues.
				try
				{
					// A zero timeout makes this a non-blocking probe: false means another process
					// holds the named mutex, so this one logs and exits with code -2.
					if (!mutex.WaitOne(0, true))
					{
						string name = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;

						LogManager.Write(LogLevel.Fatal, "An instance of " + name + " is already running!");
						Environment.Exit(-2);
					}
				}
				catch (AbandonedMutexException)
				{ }

				// A Windows process without an interactive session is run through AgentService; in
				// every other case the worker is started directly and driven from the console.
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !Environment.UserInteractive)
				{
					AgentService service = new();

					service.RunService();
				}
				else
				{
					Service service = new();

					service.StartWorker(args);
					// SIGTERM stops the worker, which waits for Run to finish its shutdown, and
					// then exits with code 0; the registration is kept in a static field so it
					// stays referenced while the process runs.
					_sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, (PosixSignalContext c) => { service.StopWorker(); Environment.Exit(0); });

					try
					{
						ConsoleKeyInfo key;

						// Enter only echoes a newline; Escape (character 27) ends the loop, stops
						// the worker and returns from Main, leaving the mutex block.
						do
						{
							key = Console.ReadKey(true);

							if (key.KeyChar == '\r')
							{
								Console.WriteLine();
							}
						}
						while (key.KeyChar != 27);

						service.StopWorker();

						return;
					}
					catch
					{ }

					// Reached only if reading keys throws, for example when console input is
					// redirected; shutdown then depends on process exit, SIGTERM or the worker
					// setting the stop event itself, while this thread waits on the stop event
					// below.
					AppDomain.CurrentDomain.ProcessExit += new EventHandler((object sender, EventArgs e) =>
						{
							service.StopWorker();
						});
				}

				// Keep the process alive until the worker is asked to stop.
				_stopEvent.WaitOne();
				// Join lets Run complete its shutdown sequence before the process exits; it is
				// skipped when no worker thread was created.
				_worker?.Join();
			}

			Environment.Exit(0);
		}

		/// <summary>
		/// Worker-thread body with a fixed order. Configuration comes first because every later
		/// step reads it, then directories and logging, script registration, web server prefixes,
		/// subsystem initialization and the HTTP start. The polling loop follows, and the shutdown
		/// sequence at the end runs whenever the loop exits.
		/// </summary>
		private void Run()
		{
			ServicePointManager.DefaultConnectionLimit = 8;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

			string name = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;

			LogManager.Write(LogLevel.Information, "Initializing " + name + " (1.0)...");
			LogManager.Write(LogLevel.Information, "Reading Configuration " + Configuration.AgentConfigPath + "...");

			// A failed load is only logged, and startup continues with whatever Configuration then
			// holds.
			try
			{
				Configuration.Load(ConfigurationType.Agent);
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Error, "Unable to read Agent Configuration.", e);
			}

			LogManager.Write(LogLevel.Information, "Configuring log...");
			LogManager.Set(Configuration.Agent.Log.Level);

			// The data and cache directories are created when absent so that Secure is always
			// applied to an existing directory; agent.pem is secured only if present and gets a
			// narrower second permission than the directories.
			if (!Directory.Exists(Configuration.DataPath))
			{
				Directory.CreateDirectory(Configuration.DataPath);
			}

			new DirectoryInfo(Configuration.DataPath).Secure(FileSystemPermissions.Full, FileSystemPermissions.Read);

			if (File.Exists(Path.Combine(Configuration.DataPath, "agent.pem")))
			{
				new FileInfo(Path.Combine(Configuration.DataPath, "agent.pem")).Secure(FileSystemPermissions.Read, FileSystemPermissions.None);
			}

			if (!Directory.Exists(Configuration.CachePath))
			{
				Directory.CreateDirectory(Configuration.CachePath);
			}

			new DirectoryInfo(Configuration.CachePath).Secure(FileSystemPermissions.Full, FileSystemPermissions.Read);

#pragma warning disable CA1416
			// The configuration file's permissions are changed only on macOS and Linux, and only
			// when the file exists.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				FileInfo file = new(Configuration.AgentConfigPath);

				if (file.Exists)
				{
					file.Secure(FileSystemPermissions.Full, FileSystemPermissions.Read);
				}
			}
#pragma warning restore CA1416

			// The log file's directory is created before the file logger is added. An IOException
			// here exits with code -2 and any other exception with code -3, so the agent never
			// continues without its file log.
			try
			{
				LogManager.Write(LogLevel.Information, "Agent log file: " + Configuration.Agent.Log.AgentPath);

				string path = Path.GetDirectoryName(Configuration.Agent.Log.AgentPath);

				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}

				LogManager.Add(Configuration.Agent.Log.AgentPath, Configuration.Agent.Log.Level, true, true, Configuration.Agent.Log.RotateCount, Configuration.Agent.Log.RotateSize);
			}
			catch (IOException)
			{
				LogManager.Write(LogLevel.Fatal, name + ": Unable to access Agent log file.");

				Environment.Exit(-2);
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Fatal, "Unexpected Error: {0}", e.ToString());

				Environment.Exit(-3);
			}

			LogManager.Write(LogLevel.Information, name + " v" + BuildInfo.Describe());
			LogManager.Write(LogLevel.Information, $"Runtime v{Environment.Version}");

			LogManager.Write(LogLevel.Information, $"Log level: {Configuration.Agent.Log.Level}");
			LogManager.Write(LogLevel.Debug, "Base Path: " + Configuration.BasePath);
			LogManager.Write(LogLevel.Debug, "Bin Path: " + Configuration.BinPath);
			LogManager.Write(LogLevel.Debug, "Resource Path: " + Configuration.ResourcesPath);
			LogManager.Write(LogLevel.Debug, "Data Path: " + Configuration.DataPath);
			LogManager.Write(LogLevel.Debug, "Temporary Path: " + Configuration.TempPath);
			LogManager.Write(LogLevel.Debug, "Cache Path: " + Configuration.CachePath);
			LogManager.Write(LogLevel.Debug, "Database Path: " + Configuration.Agent.Database.Path);

			ThreadPool.GetMaxThreads(out int maxWorkerThreads, out int maxPortThreads);
			ThreadPool.GetMinThreads(out int minWorkerThreads, out int minPortThreads);

			// Raises each thread pool minimum to 96 unless it is already higher, capped by the
			// matching maximum: a minimum of 8 with a maximum of 1000 becomes 96, while a maximum
			// of 50 caps it at 50. On failure the actual minimums are read again so the debug line
			// shows the real values.
			if (minWorkerThreads < 96) minWorkerThreads = Math.Min(96, maxWorkerThreads);
			if (minPortThreads < 96) minPortThreads = Math.Min(96, maxPortThreads);

			if (!ThreadPool.SetMinThreads(minWorkerThreads, minPortThreads))
			{
				ThreadPool.GetMinThreads(out minWorkerThreads, out minPortThreads);

				LogManager.Write(LogLevel.Debug, "Thread Pool: [{0}/{1}], [{2}/{3}]", minWorkerThreads, maxWorkerThreads, minPortThreads, maxPortThreads);
				LogManager.Write(LogLevel.Warning, "Unable to alter thread pool size");
			}
			else
			{
				LogManager.Write(LogLevel.Debug, "Thread Pool: [{0}/{1}], [{2}/{3}]", minWorkerThreads, maxWorkerThreads, minPortThreads, maxPortThreads);
			}

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				// With triggers enabled, agent-style entries that point anywhere other than
				// ShellAPIPath are removed first. ShellAPIPath is then installed for all four
				// script types, each with a quoted event name as its argument.
				if (Configuration.Zone.Triggers.Enabled)
				{
					try
					{
						ScriptManager.Uninstall(ScriptType.PowerShellScript, new ScriptManager.MatchScript(MatchesOtherScript));
						ScriptManager.Uninstall(ScriptType.VBScript, new ScriptManager.MatchScript(MatchesOtherScript));
						ScriptManager.Uninstall(ScriptType.JScript, new ScriptManager.MatchScript(MatchesOtherScript));
						ScriptManager.Uninstall(ScriptType.Batch, new ScriptManager.MatchScript(MatchesOtherScript));

						bool machineChanged;

						// Each Install sits in its own statement rather than being joined with ||,
						// so every script type is installed even after an earlier call reports a
						// change. PowerShell and VBScript changes feed the machine flag, JScript
						// and Batch changes feed the user flag, and Apply receives both.
						machineChanged = ScriptManager.Install(ScriptType.PowerShellScript, Configuration.ShellAPIPath, "\"" + TriggerEvent.Machine.ToString() + "\"");

						if (ScriptManager.Install(ScriptType.VBScript, Configuration.ShellAPIPath, "\"" + TriggerEvent.Console.ToString() + "\""))
						{
							machineChanged = true;
						}

						bool userChanged = ScriptManager.Install(ScriptType.JScript, Configuration.ShellAPIPath, "\"" + TriggerEvent.User.ToString() + "\"");

						if (ScriptManager.Install(ScriptType.Batch, Configuration.ShellAPIPath, "\"" + TriggerEvent.Remote.ToString() + "\""))
						{
							userChanged = true;
						}

						ScriptManager.Apply(machineChanged, userChanged);
					}
					catch (Exception e)
					{
						LogManager.Write(LogLevel.Warning, "Failure configuring policy scripts", e);
					}
				}
				else
				{
					// With triggers disabled, every agent-style entry is removed, including those
					// for ShellAPIPath, and any failure is ignored.
					try
					{
						ScriptManager.Uninstall(ScriptType.PowerShellScript, new ScriptManager.MatchScript(IsAgentScript));
						ScriptManager.Uninstall(ScriptType.VBScript, new ScriptManager.MatchScript(IsAgentScript));
						ScriptManager.Uninstall(ScriptType.JScript, new ScriptManager.MatchScript(IsAgentScript));
						ScriptManager.Uninstall(ScriptType.Batch, new ScriptManager.MatchScript(IsAgentScript));
					}
					catch
					{ }
				}
			}

			LogManager.Write(LogLevel.Information, "Configuring web server...");

			_webServer = new UiHostService();

			// Plain HTTP is always offered on loopback port 5811; HTTPS on loopback port 5812 is
			// added only when a matching certificate is found below.
			_webServer.AddPrefix(new ServicePrefix(IPAddress.Loopback, 5811));

			bool secured = false;
			string certificatePath = string.Empty;

			try
			{
				certificatePath = Path.Combine(Configuration.ResourcesPath, "agent.pfx");

				X509Certificate2Collection certificates = new();

				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				{
					// Both platforms import the keys as exportable; on Windows the key set is also
					// persisted.
					certificates.Import(certificatePath, "REGISTRATION_TOKEN", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
				}
				else
				{
					certificates.Import(certificatePath, "REGISTRATION_TOKEN", X509KeyStorageFlags.Exportable);
				}

				// The first certificate whose friendly name or simple name is "Agent Local", or
				// whose subject contains "ClientRequester", becomes the HTTPS certificate and ends
				// the scan. On Windows, self-signed certificates found before it are added to the
				// local machine's trusted roots, but the chosen certificate is not, because the
				// loop breaks first.
				foreach (X509Certificate2 c in certificates)
				{
					if (c.FriendlyName == "Agent Local" || c.GetNameInfo(X509NameType.SimpleName, false) == "Agent Local" || c.Subject.Contains("ClientRequester"))
					{
						_webServer.AddPrefix(new ServiceSecurePrefix(IPAddress.Loopback, 5812, c));

						secured = true;

						break;
					}

					if (string.Equals(c.Issuer, c.Subject) && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					{
						CertificateStore.AddTrustedRoot(CertificateStore.StoreType.LocalMachine, c);
					}
				}
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Error, "Unable to import Certificate: " + certificatePath, e);
			}

			// A missing certificate is logged but not fatal; the agent continues with the HTTP
			// prefix only.
			if (!secured)
			{
				LogManager.Write(LogLevel.Error, "No suitable secure TLS certificate configured!");
			}

			Variables.Initialize();

			LogManager.Write(LogLevel.Information, "Initializing plugin system...");

			PluginSystem.Initialize();

			LogManager.Write(LogLevel.Information, "Plugins loaded.");

			LogManager.Write(LogLevel.Information, "Initializing database...");

			Database.Initialize();

			LogManager.Write(LogLevel.Information, "Database initialized.");

			LogManager.Write(LogLevel.Information, "Initializing network observer...");

			NetworkObserver.Initialize();

			// The primary zone is read only after the subsystems above are initialized. A null
			// primary zone is logged as a warning and turns off zone refresh, the startup trigger
			// and deployment in the loop below.
			if (Zones.Primary != null)
			{
				LogManager.Write(LogLevel.Information, "Initialized for zone \"" + Zones.Primary.Uri + "\".");
			}
			else
			{
				LogManager.Write(LogLevel.Warning, "Failed to initialize primary zone.");
			}

			if (Configuration.Agent.Deployment.Enabled && Zones.Primary != null)
			{
				LogManager.Write(LogLevel.Information, $"Staging {Configuration.Agent.Deployment.Context}...");

				// A User deployment context selects user mode and any other context selects
				// service mode, the only mode in which the polling loop calls StartDeployment.
				BLL.Agent.DeploymentMode = Configuration.Agent.Deployment.Context == DeploymentContext.User ? DeploymentMode.User : DeploymentMode.Service;
			}

			LogManager.Write(LogLevel.Information, "Configuring HTTP server...");

			_webServer.RegisterHandlers();

			// Start is tried up to ten times, with a 10000 ms pause after each of the first nine
			// failures. The tenth failure sets the stop event and returns, which skips the polling
			// loop and the shutdown sequence and wakes Main.
			int tries = 0;

			while (true)
			{
				try
				{
					_webServer.Start();
				}
				catch (Exception e)
				{
					if (tries < 9)
					{
						LogManager.Write(LogLevel.Error, "Failed to start HTTP server.", e);

						LogManager.Write(LogLevel.Information, "Sleeping 1 minute before retrying.");
					}
					else
					{
						LogManager.Write(LogLevel.Fatal, "Failed to start HTTP server after 9 retries.", e);
						_stopEvent.Set();

						return;
					}

					tries++;

					Thread.Sleep(10000);

					continue;
				}

				break;
			}

			// The reload delegate is published only after Start succeeds, so it always points at
			// the running server's ReloadOfflineUi.
			BLL.Agent.ReloadWebServer = new BLL.Agent.ReloadWebServerDecl(_webServer.ReloadOfflineUi);

			LogManager.Write(LogLevel.Information, "HTTP server initialized.");
			UserSessions.Start();
			LogManager.Write(LogLevel.Information, "Automation agent...");

			ContentLocationHandler.RegisterHandler();

#pragma warning disable CA1303
			LogManager.Write(LogLevel.Information, $"Started at \"{DateTime.Now}");
#pragma warning restore CA1303

			// From this point WaitUntilReady returns; it is reached only after the HTTP server has
			// started.
			_readyEvent.Set();

			ZoneInfo zone = Zones.Primary;
			bool startupTriggered = false;
			bool deploymentStarted = false;
			int refreshErrors = 0;

			// Polling begins after a 10000 ms pause; if a stop is requested during that pause, the
			// loop is skipped and shutdown runs directly.
			if (!_stopEvent.WaitOne(10000))
			{ 
				// Counts loop passes, each separated by a 60000 ms wait on the stop event; the
				// periodic work below is scheduled by taking this count modulo a period.
				long count = 0;

				while (true)
				{
					try
					{
						ZoneContext token = ZoneContext.Get(zone);

						using (EnvironmentScope environment = new(token))
						{
							if (zone != null)
							{
								try
								{
									// Refreshes only when the zone is authenticated or a
									// registration type is configured. The interval is divided by
									// 60 to get a pass count: 300 gives 5, so every fifth pass,
									// and 30 gives 0, which Math.Max raises to 1, so every pass.
									// An interval of 0 or less turns off the timed refresh.
									if (zone.AgentAuthenticated || Configuration.Agent.Registration.Type != RegistrationType.none)
									{
										if (Configuration.Zone.Refresh.Interval > 0 && (count % Math.Max(1, Configuration.Zone.Refresh.Interval / 60)) == 0)
										{
											zone.Refresh(token, ZoneRefreshType.ConditionalForciblyExecuteJobs | ZoneRefreshType.All, TriggerEvent.TimedPoll);
										}
									}
								}
								catch (AgentException e)
								{
									// Setting count to -1 lets the end-of-pass increment bring it
									// back to 0, so the next pass refreshes again whatever the
									// interval. Because -1 % 60 is -1 in C#, the periodic cleanup
									// is skipped on the failing pass.
									count = -1;
									refreshErrors++;
									LogManager.Write(LogLevel.Error, "An error occurred while refreshing network objects.", e);
								}
								catch (Exception e)
								{
									LogManager.Write(LogLevel.Error, "An error occurred while refreshing network objects.", e);
								}

								// The ServiceStartup trigger fires only once. It fires on the
								// first pass unless that pass's refresh threw an AgentException,
								// and otherwise once two AgentException failures have built up; a
								// general exception does not reset count, so the trigger still
								// fires on the first pass.
								if (!startupTriggered)
								{
									if (count == 0 || refreshErrors >= 2)
									{
										Triggers.Trigger(token, TriggerEvent.ServiceStartup, false, true);

										startupTriggered = true;
									}
								}

								// Deployment is tried only in service mode after the startup
								// trigger, with a 5000 ms stop check first. A false result from
								// StartDeployment leaves deploymentStarted false, so it is tried
								// again on later passes.
								if (!deploymentStarted && startupTriggered && BLL.Agent.DeploymentMode == DeploymentMode.Service)
								{
									if (_stopEvent.WaitOne(5000))
									{
										break;
									}

									deploymentStarted = StartDeployment(zone, token);
								}
							}
						}

						// A stop request breaks out here, so the cleanup below does not run on the
						// pass during which the stop was requested.
						if (_stopEvent.WaitOne(60000))
						{
							break;
						}

						// Task cleanup runs for every listed zone on every pass. The heavier
						// cleanup below runs when count is a multiple of 60, including the first
						// pass, which is about once an hour given the 60000 ms wait.
						foreach (ZoneInfo z in Database.Zones.List(token, CacheBehavior.IgnoreCache, CacheAccess.ReadWrite))
						{
							z.Tasks.Clean();
						}

						if ((count % 60) == 0)
						{
							// Expiry settings are counted in days, and a value of 0 or less skips
							// that kind of cleanup; the journal is truncated on every such pass
							// whatever the settings.
							if (Configuration.Agent.Database.ExpireZones > 0)
							{
								LogManager.Write(LogLevel.Debug, "Removing zone cache...");

								Database.Zones.Clean(ZoneContext.System, TimeSpan.FromDays(Configuration.Agent.Database.ExpireZones));
							}

							foreach (ZoneInfo z in Database.Zones.List(CacheBehavior.IgnoreCache, CacheAccess.ReadWrite))
							{
								if (Configuration.Agent.Database.ExpireWorkspaces > 0)
								{
									LogManager.Write(LogLevel.Debug, "Removing workspace cache...");

									z.Workspaces.Clean(ZoneContext.System, TimeSpan.FromDays(Configuration.Agent.Database.ExpireWorkspaces));
								}

								if (Configuration.Zone.Cache.ExpireContent > 0)
								{
									LogManager.Write(LogLevel.Debug, "Removing expired content for zone \"" + z.Uri + "\" cache...");

									int ret = z.Contents.CleanDatabase(ZoneContext.System, TimeSpan.FromDays(Configuration.Zone.Cache.ExpireContent), TimeSpan.FromDays(Configuration.Zone.Cache.ExpireUnusedContent));

									LogManager.Write(LogLevel.Debug, "Removed " + ret + " expired entries...");
								}
							}

							if (Configuration.Zone.Cache.AutoClean)
							{
								LogManager.Write(LogLevel.Debug, "Removing expired cache objects...");

								int ret = BLL.Contents.CleanCache(ZoneContext.System);

								if (ret > 0)
								{
									LogManager.Write(LogLevel.Information, "Removed " + ret + " expired cache objects...");
								}
								else
								{
									LogManager.Write(LogLevel.Debug, "Removed no expired cache objects...");
								}
							}

							LogManager.Write(LogLevel.Debug, "Truncating database journal...");

							Database.TruncateJournal();
						}
					}
					catch (Exception e)
					{
						// Any exception that escapes a pass is logged and the loop goes on; count
						// is still incremented afterwards.
						LogManager.Write(LogLevel.Fatal, "An unknown error occurred polling the zone. Attempting to continue until serivce is restarted.", e);
					}

					count += 1;
				}
			}

			// Shutdown order: a 1000 ms pause, then up to 30000 ms for background tasks to finish
			// (errors from that wait are ignored), then the web server is stopped, then user
			// sessions, and finally the zones are logged out.
			LogManager.Write(LogLevel.Information, "Shutting down web server...");
			LogManager.Write(LogLevel.Information, "Waiting for background tasks to complete...");

			Thread.Sleep(1000);

			try
			{
				if (!BLL.Tasks.WaitAll(30000))
				{
					LogManager.Write(LogLevel.Warning, "There are background tasks that are taking too long and will be terminated.");
				}
			}
			catch
			{ }

			LogManager.Write(LogLevel.Information, "Shutting down web server...");

			try
			{
				_webServer.Stop();
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Fatal, "Error encountered while shutting down web server.", e);
			}

			UserSessions.Stop();

			LogManager.Write(LogLevel.Information, "Logging out...");

			Zones.Logout();

			LogManager.Write(LogLevel.Information, "Shutdown complete.");
		}

		/// <summary>
		/// Starts the configured deployment once the zone has been contacted. It returns false, so
		/// the caller tries again later, in four cases: neither auto-start nor a resume ID is set,
		/// the initial start is not requested, the refresh throws, or the zone still has no contact
		/// time. Once the zone is contacted it returns true, even if no deployment was found or the
		/// installation failed.
		/// </summary>
		private static bool StartDeployment(ZoneInfo zone, ZoneContext token)
		{
			if (!Configuration.Zone.Deployment.AutoStart.Enabled && Configuration.Agent.Deployment.Resume == null)
			{
				return false;
			}

			if (!Configuration.Agent.Deployment.Start && Configuration.Agent.Deployment.Resume == null)
			{
				LogManager.Write(LogLevel.Information, "Initial deployment not requested.");

				return false;
			}

			LogManager.Write(LogLevel.Information, "Refreshing zone to start deployment...");

			bool contacted;

			try
			{
				// The zone is refreshed here only if it has never been contacted, with
				// DateTime.MinValue as the never-contacted marker; success is judged by whether
				// the contact time has moved off that value.
				if (zone.ContactedAt == DateTime.MinValue)
				{
					zone.Refresh(token, ZoneRefreshType.ConditionalForciblyExecuteJobs | ZoneRefreshType.All, TriggerEvent.Undefined, true);
				}

				contacted = (zone.ContactedAt != DateTime.MinValue);
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Error, "Failed to update zone to initiate deployment.", e);

				return false;
			}

			BLL.Deployment deployment = null;

			// Selection order: a resume ID always wins and is parsed with Guid.Parse. Otherwise
			// the auto-start value is tried first as a GUID and then as a deployment name,
			// compared without regard to case. With no auto-start value, the first enabled
			// deployment in list order is taken.
			if (contacted)
			{
				if (Configuration.Agent.Deployment.Resume != null)
				{
					deployment = zone.Deployments.Get(token, Guid.Parse(Configuration.Agent.Deployment.Resume));
				}
				else if (!string.IsNullOrEmpty(Configuration.Zone.Deployment.AutoStart.Deployment))
				{
					if (Guid.TryParse(Configuration.Zone.Deployment.AutoStart.Deployment, out Guid id))
					{
						deployment = zone.Deployments.Get(token, id);
					}
					else
					{
						foreach (BLL.Deployment d in zone.Deployments.List(token))
						{
							if (string.Equals(d.Name, Configuration.Zone.Deployment.AutoStart.Deployment, StringComparison.OrdinalIgnoreCase))
							{
								deployment = d;

								break;
							}
						}
					}
				}
				else
				{
					foreach (BLL.Deployment d in zone.Deployments.List(token))
					{
						if (d.Enabled)
						{
							deployment = d;

							break;
						}
					}
				}

				if (deployment == null)
				{
					string requested = Configuration.Agent.Deployment.Resume?.ToString() ?? Configuration.Agent.Deployment.AutoStart.Deployment;

					if (!string.IsNullOrEmpty(requested))
					{
						LogManager.Write(LogLevel.Warning, "Could not initiate deployment \"" + requested + "\"!");
					}
					else
					{
						LogManager.Write(LogLevel.Warning, "Could not initiate deployment (undefined)!");
					}
				}
				else
				{
					if (Configuration.Agent.Deployment.Resume != null)
					{
						LogManager.Write(LogLevel.Information, "Resume deployment \"" + deployment.Name + "\" (" + deployment.ID + ")...");
					}
					else
					{
						LogManager.Write(LogLevel.Information, "Run deployment \"" + deployment.Name + "\" (" + deployment.ID + ")...");
					}
				}

				if (deployment != null)
				{
					try
					{
						ZoneContext context = ZoneContext.Get(zone);

						// The install uses a fresh context for the zone and passes whether this is
						// a resume; a failure is logged and does not change the return value.
						zone.Deployments.Install(context, deployment.ID, deployment.Stage, Configuration.Agent.Deployment.Resume != null);
					}
					catch (Exception e)
					{
						LogManager.Write(LogLevel.Error, "Failed to execute deployment \"" + deployment.Name + "\" (" + deployment.ID + ")!", e);
					}
				}

				return true;
			}

			LogManager.Write(LogLevel.Error, "Zone not updated.");

			return false;
		}

		/// <summary>
		/// Decides which registered scripts count as the agent's. It returns true only when the
		/// arguments are non-empty, the script path ends with \scripts\startup.ps1, and the
		/// arguments contain one of the quoted words machine, startup, auth or activation, all
		/// compared ignoring case. For example, arguments "\"Machine\"" on
		/// C:\Agent\scripts\startup.ps1 match, while empty arguments never match.
		/// </summary>
		internal bool IsAgentScript(string script, string arguments)
		{
			if (!String.IsNullOrEmpty(arguments))
			{
				if (script.EndsWith(@"\scripts\startup.ps1", StringComparison.OrdinalIgnoreCase))
				{
					if (arguments.Contains("\"machine\"", StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}

					if (arguments.Contains("\"startup\"", StringComparison.OrdinalIgnoreCase) || arguments.Contains("\"auth\"", StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}

					if (arguments.Contains("\"activation\"", StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Matches the same scripts as IsAgentScript except those whose path equals ShellAPIPath
		/// ignoring case, so the removal step before installation keeps the current entries.
		/// </summary>
		internal bool MatchesOtherScript(string script, string arguments)
		{
			if (script.Equals(Configuration.ShellAPIPath, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			return IsAgentScript(script, arguments);
		}

		/// <summary>
		/// Runs Run on a new foreground thread and returns immediately.
		/// </summary>
		internal void StartWorker(string[] args)
		{
			_worker = new Thread(Run);
			_worker.Start();
		}

		/// <summary>
		/// Sets the stop event and then waits for the worker to finish its shutdown sequence; a
		/// second call finds the event already set and simply joins again.
		/// </summary>
		internal void StopWorker()
		{
			if (_stopEvent.Set())
			{
				if (_worker != null)
				{
					_worker.Join();
				}
			}
		}

		private static Thread _worker = null;
		private static PosixSignalRegistration _sigterm = null;
		private static UiHostService _webServer = null;
		/// <summary>
		/// Manual-reset, so once set it stays set, and every later wait on it, including the loop's
		/// timed waits, returns true immediately.
		/// </summary>
		private static readonly EventWaitHandle _stopEvent = new(false, EventResetMode.ManualReset);
		private static readonly EventWaitHandle _readyEvent = new(false, EventResetMode.ManualReset);
	}
}
