using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Timers;
using Galdezo.Agent.Config;
using Galdezo.API.Agent.V3;
using Galdezo.API.Server.V2;
using Galdezo.Deploy;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Logger;
using Galdezo.UserHost;

internal class AgentService : RpcService, IAgent {
    #region Fields
    //	Entry point for API calls
    private static readonly ServiceRoot mNetSrv
        = new ServiceRoot(new Uri("http://127.0.0.1:5811/api/"));

    /// <summary>
    /// Set on every connect and cleared, with a log line, on the next disconnect.
    /// </summary>
    private static bool mSelfUpdateOnReconnect = false;
    private static bool mInitialized = false;
    /// <summary>
    /// Counts retried pings in the launcher and login branches; the third ping, made when this is
    /// 2, asks for authentication.
    /// </summary>
    private static int mPingAttempts = 0;
    /// <summary>
    /// AutoReset is false, so each tick fires once and must re-arm the timer by setting Enabled;
    /// the 1 ms interval makes the first tick follow Start almost at once.
    /// </summary>
    private static readonly System.Timers.Timer mAliveTimer = new System.Timers.Timer { Interval = 1, AutoReset = false };
    /// <summary>
    /// Revision comes first, then build number: with the values in BuildInfo this is "5871.3573".
    /// </summary>
    private static readonly string mVersionText = string.Format("{0}.{1}", BuildInfo.Revision, BuildInfo.BuildNumber);

    internal static ServiceRoot ServiceRoot {
        get { return mNetSrv; }
    }

    internal static string VersionText {
        get { return mVersionText; }
    }
    #endregion Fields

    #region Constructor
    /// <summary>
    /// The handler is attached to the static timer on every construction; Connect constructs only
    /// while Galdezo.Deploy.Agent.agent is null.
    /// </summary>
    internal AgentService(RpcClient pClient) : base(pClient) {
        // Maps RPC error code -20000 to DeployException on this client.
        pClient.RegisterError(-20000, typeof(DeployException));
        mAliveTimer.Elapsed += TimerAliveIntervalElapsed;
    }
    #endregion Constructor

    #region TimerAliveIntervalElapsed
    private void TimerAliveIntervalElapsed(object sender, ElapsedEventArgs e) {
        if ( mInitialized ) {
            // Normal update cycle
            RefreshZone(ZoneRefreshType.Default);
        } else {
            // MultiUserCache mode polls every 500 ms and never sets mInitialized, so it never
            // reaches the refresh cycle.
            if ( UserHostService.Mode == OperatingMode.MultiUserCache ) {
                mAliveTimer.Interval = 500;
                mAliveTimer.Enabled = true;
                return;
            }
            if ( UserHostService.Mode == OperatingMode.Server ) {
                // && binds tighter than ||, so this reads (Launcher.Enabled && Launcher.Start) ||
                // Deployment.Enabled.
                if ( Configuration.Launcher.Enabled && Configuration.Launcher.Start || Configuration.Deployment.Enabled ) {
                    mAliveTimer.Interval = 500;
                    mAliveTimer.Enabled = true;
                    return;
                }
            }
            // With StartConnected, startup waits in 5 s steps until a ping with authentication
            // returns Ok.
            if ( Configuration.Launcher.StartConnected && Ping(UserHostService.Context, true) != (int)PingResult.Ok ) {
                mAliveTimer.Interval = 5000;
                mAliveTimer.Enabled = true;
                return;
            }
            if ( Configuration.Deployment.Enabled ) {
                if ( Configuration.Deployment.Start && Configuration.Deployment.Context == DeploymentContext.AfterLogon ) {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = Path.Combine(Configuration.AgentPath, "Galdezo.Restore.exe");
                    startInfo.Arguments = "--reboot";
                    using ( Process.Start(startInfo) ) {}
                }
                // This return comes before mInitialized is set and before the timer is re-armed,
                // so the timer stays stopped after the deployment path.
                return;
            }
            if ( Configuration.Launcher.Enabled && Configuration.Launcher.Start ) {
                var lIsOffline = false;
                if ( Configuration.Cache.Offline && Offline(UserHostService.Context) ) {
                    var lResult = Ping(UserHostService.Context, mPingAttempts == 2);
                    if ( lResult != (int)PingResult.Ok ) {
                        // Only failures other than Offline are retried, 2 s apart. Trace: attempts
                        // 0 and 1 each fail and re-arm; the third call pings with auth, fails,
                        // raises the count to 3 and falls through to offline. An Offline result
                        // goes straight to offline.
                        if ( lResult != (int)PingResult.Offline ) {
                            if ( ++mPingAttempts < 3 ) {
                                mAliveTimer.Interval = 2000;
                                mAliveTimer.Enabled = true;
                                return;
                            }
                        }
                        LogManager.Write(LogLevel.Information, "Galdezo Server cannot be contacted although correct server name is configured. Ensure that Galdezo Server is running and is reachable from this client computer.");
                        lIsOffline = true;
                    }
                }
                TrayIcon.StartLauncher(lIsOffline);
            } else if ( Configuration.Login.Enabled ) {
                var lIsOffline = false;
                if ( Configuration.Cache.Offline && Offline(UserHostService.Context) ) {
                    var lResult = Ping(UserHostService.Context, mPingAttempts == 2);
                    if ( lResult != (int)PingResult.Ok ) {
                        // Unlike the launcher branch, only an Authenticate result is retried here;
                        // any other failure is treated as offline at once.
                        if ( lResult == (int)PingResult.Authenticate ) {
                            if ( ++mPingAttempts < 3 ) {
                                mAliveTimer.Interval = 2000;
                                mAliveTimer.Enabled = true;
                                return;
                            }
                        }
                        LogManager.Write(LogLevel.Information, "Galdezo Server cannot be contacted although correct server name is configured. Ensure that Galdezo Server is running and is reachable from this client computer.");
                        lIsOffline = true;
                    }
                }
                if ( !lIsOffline ) {
                    if ( Configuration.Login.SSO ) {
                        try {
                            Auth.SSO(UserHostService.Context, AuthType.Seamless);
                            // A null session means SSO produced none, so the interactive login is
                            // shown instead; any exception from SSO leads to the same UI.
                            var sessionId = Galdezo.Deploy.Session.Get(UserHostService.Context);
                            if ( sessionId != null ) {
                                ApplySession(new SessionContext(sessionId.Value)); // Will do update at the same time
                            } else {
                                Galdezo.UserHost.Login.ShowUi();
                            }
                        } catch {
                            Galdezo.UserHost.Login.ShowUi();
                        }
                    } else {
                        Galdezo.UserHost.Login.ShowUi();
                    }
                } else {
                    // Offline login skips authentication and asks only for a cache-offline
                    // refresh.
                    RefreshZone(ZoneRefreshType.CacheOffline);
                }
            }
            mInitialized = true;
            LogManager.Write(LogLevel.Debug, "UserHost is now started");
        }
        // Refresh.Interval is in seconds: a value of 60 gives 60000 ms. Both the completed startup
        // tick and every later tick reach this line.
        mAliveTimer.Interval = Configuration.Refresh.Interval * 1000;
        mAliveTimer.Enabled = true;
    }
    #endregion TimerAliveIntervalElapsed

    #region Refresh
    internal static void RefreshZone(ZoneRefreshType pRefresh, EventType evt = EventType.LogOn, bool isGroupPolicyRefresh = false, bool polling = false) {
        // Outside MultiUserCache mode the launcher gets the first chance; if it accepts the
        // request, Restore is not called.
        if ( UserHostService.Mode != OperatingMode.MultiUserCache
            && Galdezo.UserHost.Launcher.RequestZoneRefresh(pRefresh, evt, isGroupPolicyRefresh, polling) ) {
            return;
        }

        try {
            // For an AgentService this is a notification, so only send failures reach the catch.
            Galdezo.Deploy.Agent.agent.Refresh(UserHostService.Context, pRefresh, evt);
        } catch ( Exception lExc ) {
            LogManager.Write(LogLevel.Error, "Communication with Galdezo.Restore.exe failed. {0}", lExc.ToString());
        }
    }
    #endregion Refresh

    #region ConnectToService
    internal static void Connect() {
        if ( Galdezo.Deploy.Agent.agent == null ) {
            // The UserHostService instance passed here serves calls coming from the Restore side
            // of the same connection.
            var client = new RpcTcpClient(IPAddress.Parse("127.0.0.1"), 45443, new UserHostService());
            client.Timeout = -1;
            client.RegisterError(-20000, typeof(DeployException));
            client.Connected += TcpClient_Connected;
            client.Disconnected += TcpClient_Disconnected;
            Galdezo.Deploy.Agent.agent = new AgentService(client);
        }
        (Galdezo.Deploy.Agent.agent as AgentService).Remote.Connect(-1);
    }
    #endregion ConnectToService

    #region DisconnectFromService
    internal static void Disconnect() { // disable alive timer so no reconnecting attempts from this client
        mAliveTimer.Enabled = false;
        try {
            (Galdezo.Deploy.Agent.agent as AgentService).Remote?.Disconnect();
        } catch ( Exception lExc ) {
            LogManager.Write(LogLevel.Error, "Could not disconnect from Galdezo.Restore.exe. {0}", lExc.ToString());
        }
    }
    #endregion DisconnectFromService

    #region Self-Update
    private static void TcpClient_Disconnected(object sender, EventArgs e) {
        if ( mSelfUpdateOnReconnect ) {
            mSelfUpdateOnReconnect = false;
            LogManager.Write(LogLevel.Information, "Restore service appears to be restarting to update. Waiting...");
        }
        if ( !AgentHost.IsShuttingDown )
            Connect(); // Attempt reconnect	
    }

    private static void TcpClient_Connected(object sender, EventArgs e) {
        mSelfUpdateOnReconnect = true;
        LogManager.Write(LogLevel.Information, "Restore service appears to be ok. Performing event handshake...");
        // A false result, including the false that Update returns after logging an exception,
        // leaves the alive timer stopped for this connection.
        if ( !Galdezo.Deploy.Agent.agent.Update(UserHostService.Context, UserHostService.Variables) )
            return;
        mAliveTimer.Start();
    }
    #endregion Self-Update

    #region RemoteServerCalls
    /// <summary>
    /// Offline and Update log failures and return false; the other remote calls let exceptions
    /// reach the caller.
    /// </summary>
    public bool Offline(DeployContext pCtx) {
        try {
            return Remote.Request<bool>("Offline", pCtx);
        } catch ( Exception lExc ) {
            LogManager.Write(LogLevel.Error, "Offline communication with Restore Service failed. {0}", lExc.ToString());
            return false;
        }
    }

    public bool Update(DeployContext pCtx, VariableSet pVariableSet) {
        try {
            return Remote.Request<bool>("Update", pCtx, pVariableSet);
        } catch ( Exception lExc ) {
            LogManager.Write(LogLevel.Error, "Communication with Galdezo.Restore.exe failed. {0}", lExc.ToString());
            return false;
        }
    }

    /// <summary>
    /// Sent as a notification, so no reply is awaited.
    /// </summary>
    public void Refresh(DeployContext pCtx, ZoneRefreshType pZone, EventType pEvent) {
        LogManager.Write(LogLevel.Debug, "User service strongly advises it is time to refresh its composition.");
        Remote.Notify("Refresh", pCtx, pZone, pEvent);
    }

    public bool OpenUrl(DeployContext pCtx, string pUrl, string pTarget, bool pHidden, int pCloseAfter) {
        return Remote.Request<bool>("OpenUrl", pCtx, pUrl, pTarget, pHidden, pCloseAfter);
    }

    public string GetContent(DeployContext pCtx, Galdezo.Deploy.Content pContent, string pUrl, ContentType pType) {
        // The remote method is named DownloadContent, not GetContent.
        return Remote.Request<string>("DownloadContent", pCtx, pContent, pUrl, pType);
    }

    public int Ping(DeployContext pCtx, bool withAuth) {
        // The int result is compared by callers against PingResult values.
        return Remote.Request<int>("Ping", pCtx, withAuth);
    }

    public Galdezo.Deploy.Credential GetCredential(DeployContext pCtx, Guid pCred) {
        return Remote.Request<Galdezo.Deploy.Credential>("GetCredential", pCtx, pCred);
    }
    #endregion RemoteServerCalls

    #region Protocol compliance

    /// <summary>
    /// Stores the session on the shared context before Update sends that context with the variable
    /// set; the result is Update's, so false also covers a failed call.
    /// </summary>
    internal static bool ApplySession(SessionContext context) {
        UserHostService.Context.Session = context;
        return Galdezo.Deploy.Agent.agent.Update(UserHostService.Context, UserHostService.Variables);
    }

    #endregion
}
