using System;

namespace Galdezo.Deploy
{
	/// <summary>
	/// How a deploy step asks its callers to go on after it stopped (the value a <see cref="DeployException"/> carries).
	/// The task handlers of several versions name the same three outcomes differently: a cancelled run, silent and
	/// without failure event (Cancel = Reset, Break), a run forced to count as done (Done = Recover, Continue_Exit),
	/// and a failure forced to be ignored (Ignore = Fallback, Continue_Fail). Abort (the action set stops, later sets
	/// are suppressed), Continue (the action set goes on), Terminate/Shutdown/Retry (ActionSet) and the session requests
	/// Exit/Reboot/Logoff keep their own meaning.
	/// </summary>
	public enum ResumeAction
	{
		None = 0,
		Abort,
		Continue,
		Ignore,
		Cancel,
		Terminate,
		Shutdown,
		Retry,
		Exit,
		Reboot,
		Logoff,
		Done,

		ABORT = Abort,
		CONTINUE = Continue,
		IGNORE = Ignore,
		CANCEL = Cancel,
		Reset = Cancel,
		Break = Cancel,
		Recover = Done,
		Continue_Exit = Done,
		Fallback = Ignore,
		Continue_Fail = Ignore
	}

	/// <summary>
	/// What a zone refresh covers. The agent's TriggerEvent-era spelling ZONE_REFRESH_ALL is All.
	/// </summary>
	[Flags]
	public enum ZoneRefreshType
	{
		None = 0,
		Request = 1,
		Host = 2,
		Packages = 4,
		Online = 8,
		Offline = 16,
		CacheOffline = 32,
		Quick = 64,
		Restart = 128,
		Upgrade = 256,
		ConditionalForciblyExecuteJobs = 512,
		All = Request | Host | Packages,

		ZONE_REFRESH_ALL = All,
		Default = All,
		UserRequestedToRefreshZones = Request
	}

	/// <summary>
	/// Why something happens (a zone refresh, a trigger): the one enum for the user host's EventType and the agent's TriggerEvent.
	/// </summary>
	public enum EventType
	{
		Undefined = 0,
		Machine,
		Console,
		User,
		Remote,
		TimedPoll,
		ServiceStartup,
		SessionOpen,
		SessionOpenComplete,
		SessionClose,
		SessionLock,
		SessionUnlock,
		LogOn,
		PowerMode,
		Refresh,
		Informational,
		XUserSettingsChanged,

		Zero = Undefined,
		Unknown = Undefined,
		TRIGGEREVENT_SESSION_OPEN = SessionOpen,
		TRIGGEREVENT_SESSION_OPEN_COMPLETE = SessionOpenComplete,
		TRIGGEREVENT_SESSION_CLOSE = SessionClose,
		TRIGGEREVENT_SESSION_LOCK = SessionLock,
		TRIGGEREVENT_SESSION_UNLOCK = SessionUnlock
	}

	/// <summary>
	/// Where a content file is kept. Header names plain content as Content does; FILE names a package's action files.
	/// </summary>
	public enum ContentType
	{
		Content = 0,
		Icon,
		Package,
		Machine,

		Header = Content,
		FILE = Package
	}

	/// <summary>
	/// The context an action runs in.
	/// </summary>
	public enum ActionContext
	{
		LocalSystem = 0,
		User,
		Session,
		ContextManager
	}

	/// <summary>
	/// Whether runs of one action handler exclude each other: not at all, per user session, or device wide.
	/// </summary>
	public enum ActionConcurrency
	{
		None = 0,
		Session,
		Global
	}

	/// <summary>
	/// Where a filter handler runs: in the agent, in the client (agent side, device facts) or in the user's session.
	/// </summary>
	public enum FilterContext
	{
		Agent = 0,
		Client,
		User
	}

	/// <summary>
	/// How a filter compares the handler's result with its value. A list result matches when it holds the value.
	/// </summary>
	public enum FilterOperator
	{
		Equal = 0,
		NotEqual
	}

	/// <summary>
	/// The action types the product itself names (numbers as the launcher's drop code gives them to the workspace page).
	/// </summary>
	public enum ActionType
	{
		GoToURL = 201,
		InvokeShellCommand = 202
	}
}
