/*
 * Entry point of the per-user agent process, which runs a single instance per machine, loads
 * configuration and logging, builds the deploy context, connects the agent service and then runs a
 * tray form until the session ends. Main does the startup in a fixed order, Shutdown tears down in
 * reverse, and the power, session and poll-timer handlers act on the same static state in between.
 * A one-shot timer re-polls user variables on a schedule that slows over time, and ActiveTray
 * blocks callers until the tray form has finished loading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Galdezo.Agent.Config;
using Galdezo.API.Server.V2;
using Galdezo.Common;
using Galdezo.Deploy;
using Galdezo.Logger;
using Galdezo.UserHost;
using Galdezo.UserHost.Properties;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

internal class AgentHost
{
    /// <summary>
    /// Cast from a raw value so the code compiles against framework versions whose enum lacks this
    /// member; the try/catch in Main handles runtimes that reject it.
    /// </summary>
    private const SecurityProtocolType Tls13 = (SecurityProtocolType)12288;

    /// <summary>
    /// Starts unset and is set once, from the tray form's own thread, after its Load event has been
    /// processed.
    /// </summary>
    private static readonly ManualResetEventSlim trayLoaded;
    private static TrayIcon trayIcon;
    /// <summary>
    /// Holds 0 until Shutdown first runs and 1 after that; it is written only through Interlocked.
    /// </summary>
    private static volatile int shuttingDown;
    private static readonly Timer pollTimer;
    /// <summary>
    /// Counts poll callbacks and decides the next poll interval; it is touched only from the timer
    /// callback.
    /// </summary>
    private static int pollCount;
    private static Icon trayIconImage;

    /// <summary>
    /// The getter blocks until trayLoaded is set, so callers on worker threads never see a
    /// half-built form; it should not be called on the tray's own thread before the posted load
    /// callback runs, since that thread is the one that sets the event. The setter also publishes
    /// the form to the deploy layer.
    /// </summary>
    internal static TrayIcon ActiveTray
    {
        get
        {
            AgentHost.trayLoaded.Wait();
            return AgentHost.trayIcon;
        }
        set
        {
            Galdezo.Deploy.UserHost.mainForm = value;
            AgentHost.trayIcon = value;
        }
    }

    internal static Icon TrayIconImage
    {
        get
        {
            return AgentHost.trayIconImage;
        }
        private set
        {
            AgentHost.trayIconImage = value;
        }
    }

    internal static bool IsShuttingDown
    {
        get
        {
            // Comparing 1 with 1 reads the flag atomically without changing it: it writes 1 only
            // when the value is already 1.
            return Interlocked.CompareExchange(ref AgentHost.shuttingDown, 1, 1) == 1;
        }
    }

    [STAThread]
    private static void Main()
    {
        Dictionary<string, string> arguments = CmdLine.ParseArguments(true);
        string mode;
        // Mode is assigned only when a mode argument is present: "system" in any case gives Silent
        // and any other value gives Normal, so without the argument Mode keeps whatever value it
        // already had.
        if (arguments.TryGetValue("mode", out mode))
        {
            if (string.Equals(mode, "system", StringComparison.OrdinalIgnoreCase))
            {
                UserHostService.Mode = OperatingMode.Silent;
            }
            else
            {
                UserHostService.Mode = OperatingMode.Normal;
            }
        }
        bool hasStartupTask = arguments.ContainsKey("startup");
        try
        {
            try
            {
                // If the runtime rejects one of the flags, NotSupportedException is thrown and the
                // fallback below adds only TLS 1.1 and 1.2; if that also fails, the process keeps
                // its default protocols.
                ServicePointManager.SecurityProtocol |= Tls13 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            }
            catch (NotSupportedException)
            {
                try
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                catch (NotSupportedException)
                {
                }
            }
            // Named in the Global namespace, so one instance is allowed across all sessions;
            // disposing it at the end of the using block releases ownership on every exit path,
            // including the early returns.
            using (Mutex mutex = new Mutex(false, "Global\\{{F2A1A4F1-4F19-47F9-BA3A-33BC18F6AEBA}}"))
            {
                try
                {
                    // A timeout of zero makes this a non-blocking test: false means another
                    // process owns the mutex.
                    if (!mutex.WaitOne(0, true))
                    {
                        // A mode argument never produces WTS here, so this branch runs only when
                        // Mode was already WTS; the second instance then asks the service to
                        // launch and exits quietly.
                        if (UserHostService.Mode == OperatingMode.WTS)
                        {
                            try
                            {
                                AgentService.ServiceRoot.Launcher(true, hasStartupTask);
                            }
                            catch
                            {
                            }
                        }
                        // Returns before the final "Fully exited" log line, which is written only
                        // when Main reaches its end.
                        return;
                    }
                }
                catch (AbandonedMutexException)
                {
                }
                try
                {
                    // If the key is missing, OpenSubKey returns null and the resulting exception
                    // is swallowed by the empty catch.
                    using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Galdezo", true))
                    {
                        registryKey.SetValue("SingleSessionAgent", 0);
                    }
                }
                catch
                {
                }
                // User configuration is loaded before common configuration; everything below reads
                // the values these two calls set.
                Configuration.Load(ConfigurationType.User);
                Configuration.Load(ConfigurationType.Common);
                BrowserPopups.Close();
                // SRV record lookup is used only when ResolveDNS is on; otherwise no load
                // balancing is applied.
                Galdezo.API.Server.V2.Session.LoadBalancing = ((!Configuration.ResolveDNS) ? LoadBalanceMode.None : LoadBalanceMode.SRV);
                Galdezo.API.Server.V2.Session.ServerValidation = Configuration.ServerValidation;
                try
                {
                    if (!Directory.Exists(Configuration.UserPath))
                    {
                        Directory.CreateDirectory(Configuration.UserPath);
                    }
                }
                catch (Exception ex)
                {
                    if (UserHostService.Mode != OperatingMode.Silent)
                    {
                        MessageBox.Show(string.Format("Failed to create Galdezo folder {0}. Error: {1}", Configuration.UserPath, ex.ToString()), Configuration.Branding.Name, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    // The process cannot run without its user folder, so startup stops here; the
                    // message box is skipped in Silent mode.
                    return;
                }
                try
                {
                    // Logging is configured only after the user folder exists, because the log
                    // path is relative to it; if setup throws, startup continues without that log
                    // target.
                    if (Configuration.UserLog.Level != LogLevel.None)
                    {
                        LogManager.Add(Path.GetFullPath(Path.Combine(Configuration.UserPath, Configuration.UserLog.Path)), Configuration.UserLog.Level, true, true, Configuration.UserLog.RotateCount, Configuration.UserLog.RotateSize);
                        LogManager.Write(LogLevel.Information, "Enabling logging {0}", new object[]
                        {
                            Configuration.UserLog.Level
                        });
                    }
                }
                catch
                {
                }
                LogManager.Write(LogLevel.Debug, "Agent folder: {0}", new object[]
                {
                    Configuration.AgentPath
                });
                LogManager.Write(LogLevel.Debug, "Temp folder: {0}", new object[]
                {
                    Configuration.TempPath
                });
                LogManager.Write(LogLevel.Debug, "Data folder: {0}", new object[]
                {
                    Configuration.DataPath
                });
                LogManager.Write(LogLevel.Debug, "Cache folder: {0}", new object[]
                {
                    Configuration.CachePath
                });
                LogManager.Write(LogLevel.Information, "Operating mode: {0}", new object[]
                {
                    UserHostService.Mode
                });
                LogManager.Write(LogLevel.Information, "Agent version: {0}", new object[]
                {
                    BuildInfo.ToVersionString()
                });
                LogManager.Write(LogLevel.Information, "Active RDS session: {0}", new object[]
                {
                    Process.GetCurrentProcess().SessionId.ToString()
                });
                LogManager.Write(LogLevel.Information, "Loading plugins");
                // Plugin failures are logged but do not stop startup.
                try
                {
                    PluginSystem.LoadPlugins(Configuration.AgentPath);
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, "Failed to load plugins. Error: {0}", new object[]
                    {
                        ex.ToString()
                    });
                }
                LogManager.Write(LogLevel.Information, "Creating agent state");
                UserHostService.Context = new DeployContext(Configuration.Server?.ToString(), new UserContext(Process.GetCurrentProcess().SessionId, Galdezo.Deploy.Session.GetSessionID()?.Value, (Environment.OSVersion.Platform == PlatformID.Win32NT) ? WindowsIdentity.GetCurrent().User.Value : (Environment.UserDomainName + "\\" + Environment.UserName), Environment.UserDomainName + "\\" + Environment.UserName, CultureInfo.CurrentUICulture?.Name ?? "en"), null);
                UserHostService.SetUserVariables();
                if (!string.IsNullOrWhiteSpace(Configuration.Branding.Icon))
                {
                    string path = Path.Combine(Configuration.AgentPath, Configuration.Branding.Icon);
                    try
                    {
                        // Files ending in .ico are loaded directly; any other image goes through a
                        // Bitmap that is turned into a native icon handle.
                        if (path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                        {
                            AgentHost.TrayIconImage = new Icon(path);
                        }
                        else
                        {
                            Bitmap bitmap = new Bitmap(path);
                            IntPtr hicon = bitmap.GetHicon();
                            // The HICON is a separate native object, so the bitmap can be disposed
                            // as soon as the handle exists.
                            bitmap.Dispose();
                            if (hicon != IntPtr.Zero)
                            {
                                AgentHost.TrayIconImage = Icon.FromHandle(hicon);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.Write(LogLevel.Warning, "Failed to load icon. Error: {0}", new object[]
                        {
                            ex.ToString()
                        });
                    }
                }
                // A failed connection is fatal: it is logged as Critical and Main returns before
                // any tray or timer is created.
                try
                {
                    AgentService.Connect();
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Critical, "Failed to start UserHost. Error: {0}", new object[]
                    {
                        ex.ToString()
                    });
                    if (UserHostService.Mode != OperatingMode.Silent)
                    {
                        MessageBox.Show(string.Format("Failed to start UserHost. Error: {0}", ex.ToString()), Configuration.Branding.Name, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    return;
                }
                // These SystemEvents handlers are static, so they are removed in the finally block
                // below to keep the subscriptions from outliving the run.
                SystemEvents.SessionEnded += AgentHost.OnSessionEnded;
                SystemEvents.PowerModeChanged += AgentHost.OnPowerModeChanged;
                try
                {
                    try
                    {
                        // Polling runs only in interactive modes; Silent mode still gets the tray
                        // form but no variable polling.
                        if (UserHostService.Mode != OperatingMode.Silent)
                        {
                            AgentHost.pollTimer.Elapsed += AgentHost.OnPollElapsed;
                            AgentHost.pollTimer.Interval = 2000.0;
                            AgentHost.pollTimer.Enabled = true;
                        }
                        TrayIcon trayIcon = new TrayIcon();
                        trayIcon.Load += (sender, e) => trayIcon.BeginInvoke((MethodInvoker)(() => AgentHost.trayLoaded.Set())); // once the handle is complete: Mono raises Load before Invoke can tell the form's thread
                        // Assigned before Application.Run so the field and the deploy layer hold
                        // the form while its handle is created; readers of ActiveTray still wait
                        // for trayLoaded.
                        AgentHost.ActiveTray = trayIcon;
                        // Blocks on the message loop until the form closes or Application.Exit is
                        // called.
                        Application.Run(trayIcon);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString());
                        LogManager.Write(LogLevel.Critical, ex.ToString());
                    }
                }
                finally
                {
                    // Runs whether the loop ended normally or threw, so the service is always
                    // disconnected and traffic data persisted before the handlers are removed.
                    AgentHost.Shutdown();
                    SystemEvents.SessionEnded -= AgentHost.OnSessionEnded;
                    SystemEvents.PowerModeChanged -= AgentHost.OnPowerModeChanged;
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures anywhere in startup not handled above, such as configuration
            // loading.
            if (UserHostService.Mode != OperatingMode.Silent)
            {
                MessageBox.Show(string.Format("Failed to start UserHost. Error: {0}", ex.ToString()), Configuration.Branding.Name, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            LogManager.Write(LogLevel.Critical, ex.ToString());
        }
        LogManager.Write(LogLevel.Information, "Fully exited");
    }

    /// <summary>
    /// Callable from several paths: the end of Main, the session-ending handler, and any caller
    /// that can reach this internal method. Only the first call gets past the compare-exchange;
    /// later calls return at once.
    /// </summary>
    internal static void Shutdown()
    {
        if (Interlocked.CompareExchange(ref AgentHost.shuttingDown, 1, 0) != 0)
        {
            return;
        }
        LogManager.Write(LogLevel.Information, "Exiting");
        // The timer is stopped first so no new poll starts while the service disconnects.
        AgentHost.pollTimer.Enabled = false;
        try
        {
            AgentService.Disconnect();
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, "UserHost.Stop() failed. Error: {0}", new object[]
            {
                ex.ToString()
            });
        }
        try
        {
            IconUpdater.PersistTrafficData();
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, "Failed to persist non-persistent network data. Error: {0}", new object[]
            {
                ex.ToString()
            });
        }
        LogManager.Write(LogLevel.Information, "Exit() - Closing forms");
        BrowserPopups.Close();
        // Read into a local once, so the null check and Close act on the same reference.
        TrayIcon trayIcon = AgentHost.trayIcon;
        if (trayIcon != null)
        {
            trayIcon.Close();
        }
        try
        {
            // Exceptions here are ignored because the process is already shutting down.
            Application.Exit();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only a resume from sleep triggers a quick zone refresh; suspend and status-change
    /// notifications are ignored.
    /// </summary>
    private static void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume)
        {
            return;
        }
        AgentService.RefreshZone(ZoneRefreshType.Quick, EventType.PowerMode, false, false);
    }

    private static void OnSessionEnded(object sender, SessionEndedEventArgs e)
    {
        AgentHost.Shutdown();
    }

    /// <summary>
    /// Runs on a thread-pool thread because the timer has no synchronizing object. SetVariables
    /// returns the names of variables whose values changed, and an empty set skips the agent
    /// update.
    /// </summary>
    private static void OnPollElapsed(object sender, ElapsedEventArgs e)
    {
        HashSet<string> changed = UserHostService.SetVariables(null);
        if (changed.Count > 0)
        {
            // A change in any of the three feature-manager agent variables means the traffic
            // monitors must be rebuilt before the agent state is updated.
            if (changed.Contains("AgentManagers.AppManager.Agent") || changed.Contains("AgentManagers.RegProfileManager.Agent") || changed.Contains("AgentManagers.VirtualAppManager.Agent"))
            {
                LogManager.Write(LogLevel.Debug, "Feature manager changed.  Updating network traffic monitors...");
                IconUpdater.UpdateTrafficMonitoring();
            }
            LogManager.Write(LogLevel.Debug, "Update state agent event changed, update the state agent");
            Agent.agent.Update(UserHostService.Context, UserHostService.Variables);
        }
        // Schedules the next poll: callbacks 0 to 59 wait 2 s, callbacks 60 to 74 wait 60 s, and
        // from callback 75 on the wait is an hour, so the first 60 polls take about two minutes.
        if (AgentHost.pollCount < 60)
        {
            AgentHost.pollTimer.Interval = 2000.0;
        }
        else if (AgentHost.pollCount < 75)
        {
            AgentHost.pollTimer.Interval = 60000.0;
        }
        else
        {
            AgentHost.pollTimer.Interval = 3600000.0;
        }
        AgentHost.pollCount++;
        // AutoReset is false, so the timer fires once per Enabled = true; re-enabling only after
        // the work is done means callbacks never overlap.
        AgentHost.pollTimer.Enabled = true;
    }

    static AgentHost()
    {
        AgentHost.trayLoaded = new ManualResetEventSlim(false);
        AgentHost.trayIcon = null;
        AgentHost.shuttingDown = 0;
        // The 1000 ms interval is replaced with 2000 ms in Main before the timer is first enabled.
        AgentHost.pollTimer = new Timer
        {
            AutoReset = false,
            Enabled = false,
            Interval = 1000.0
        };
        AgentHost.pollCount = 0;
        AgentHost.trayIconImage = Resources.AppIcon;
    }
}
