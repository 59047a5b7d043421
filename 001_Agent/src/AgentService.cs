/*
 * Runs the agent as a Windows service. Start and stop are handed to a backend Service object
 * created with the service, and session changes become zone refreshes, triggers or logouts.
 * OnSessionChange first waits for the backend to be ready. Shutdown reuses the stop path.
 * RunService hands this instance to ServiceBase.Run.
 */
using System;
using System.ServiceProcess;

using Galdezo.Agent.BLL;

using Galdezo.WebServer;

using Galdezo.Json;
using Galdezo.Agent.Config;
using Galdezo.Logger;
using Galdezo.Agent.Shared;
using Galdezo.Agent;
using TriggerEvent = Galdezo.Deploy.EventType;
using ZoneRefreshType = Galdezo.Deploy.ZoneRefreshType;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class AgentService : ServiceBase
{
	private readonly Galdezo.Agent.Service backend = new Galdezo.Agent.Service();

	internal AgentService()
	{
		// Without these flags the service control manager does not send session-change or shutdown
		// notices, so OnSessionChange and OnShutdown would never run.
		base.CanHandleSessionChangeEvent = true;
		base.CanShutdown = true;
		base.ServiceName =
			StringLookup.GetString(@"⁠쿥噩聅∹捂꺸頕Ⲋᬎ鲐侯쫕㷏㢞➌", 59263);
	}

	protected override void OnSessionChange(
		System.ServiceProcess.
	    SessionChangeDescription sessionChangeDescription)
	{
		// Blocks until the backend is ready, so an event that arrives during startup waits instead
		// of reading zone state too early.
		backend.WaitUntilReady();

		try
		{
			ZoneInfo zone = Zones.Primary;
			// If there is no primary zone or no context for the session, the method returns and
			// base.OnSessionChange is not called.
			if (zone == null)
			{
				return;
			}

			UserSession userSession
				= UserSessions.Get(sessionChangeDescription.SessionId);
			UserHost userHost = userSession?.UserHost;
			ZoneContext context = userSession?.GetContext();

			if (context == null)
			{
				return;
			}

			// Connect and unlock refresh every zone before their trigger fires. Disconnect and
			// lock only fire a trigger. Any other reason does nothing.
			switch (sessionChangeDescription.Reason)
			{
			case System.ServiceProcess.SessionChangeReason.ConsoleConnect:
			case System.ServiceProcess.SessionChangeReason.RemoteConnect:
				userHost.Refresh(
					ZoneRefreshType.ZONE_REFRESH_ALL,
					TriggerEvent.TRIGGEREVENT_SESSION_OPEN,
					full: false);
				Triggers.Trigger(
					context,
					TriggerEvent.TRIGGEREVENT_SESSION_OPEN_COMPLETE,
					isGlobal: false,
					suppressLog: true);
				break;

			case System.ServiceProcess.SessionChangeReason.ConsoleDisconnect:
			case System.ServiceProcess.SessionChangeReason.RemoteDisconnect:
				Triggers.Trigger(
					context,
					TriggerEvent.TRIGGEREVENT_SESSION_CLOSE,
					isGlobal: false,
					suppressLog: true);
				break;

			case System.ServiceProcess.SessionChangeReason.SessionLock:
				Triggers.Trigger(
					context,
					TriggerEvent.TRIGGEREVENT_SESSION_LOCK,
					isGlobal: false,
				    suppressLog: true);
				break;

			case System.ServiceProcess.SessionChangeReason.SessionUnlock:
				userHost.Refresh(
					ZoneRefreshType.ZONE_REFRESH_ALL,
					TriggerEvent.TRIGGEREVENT_SESSION_OPEN,
					full: false);
				Triggers.Trigger(
					context,
					TriggerEvent.TRIGGEREVENT_SESSION_UNLOCK,
					isGlobal: false,
					suppressLog: true);
				break;

			case System.ServiceProcess.SessionChangeReason.SessionLogoff:
				// userSession cannot be null here, because a null session gives a null context,
				// which has already returned.
				zone.Sessions.Logout(userSession.ID);
				break;
			}

			base.OnSessionChange(sessionChangeDescription);
		}
		catch (Exception ex)
		{
			// A failure is logged and swallowed, and the base call is skipped, so one bad event
			// does not stop the service.
			LogManager.Write(
				LogLevel.Error,
				StringLookup.GetString(
					@"⁠쿥噩聅⁺捌꺱頔Ⲃᬈ鲔侑쫎㷘㣢➊࿎愻溆芏⾋悴逤諌き䗴糪᧐⤼䯦啈녂ꑆ艊砣嫛傩ᫀ慐倅똌㊺ꌤꢌ儔怞롧刱⑦漜蜇㾂잹휂憓",
					59358),
				ex);
		}
	}

	protected override void OnShutdown()
	{
		OnStop();
		base.OnShutdown();
	}

	protected override void OnStart(string[] args)
	{
		try
		{
			// Asks for 10000 ms more. The empty catch ignores any exception from this request, so
			// startup goes on either way.
			base.RequestAdditionalTime(10000);
		}
		catch
		{
		}

		base.OnStart(args);
		backend.StartWorker(args);
	}

	protected override void OnStop()
	{
		try
		{
			base.RequestAdditionalTime(10000);
		}
		catch
		{
		}

		backend.StopWorker();
		base.OnStop();
	}

	internal void RunService()
	{
		Run(this);
	}
}
