using System;
using Galdezo.API.Server.V2;
using Galdezo.Agent.Shared;
using Galdezo.Deploy;
using Galdezo.Json.Rpc;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	/// <summary>
	/// What a user host calls on the agent over its RPC connection (the UserHost's AgentService): one instance per connection.
	/// </summary>
	internal sealed class UserHostConnection : RpcService
	{
		internal UserSession Session { get; set; }

		// The zone context of the calling user: the session's (after Update), else the primary zone's context of the user named in the call.
		private ZoneContext ContextOf(DeployContext context)
		{
			// The session's user takes precedence. The user named in the call is used only until
			// the host has sent Update.
			ZoneContext zc = Session?.GetContext();
			if (zc == null && context?.User != null)
				zc = Zones.Primary?.GetContext(context.User);
			// The message tells a missing zone apart from a host that has not yet sent Update.
			return zc ?? throw new DeployException(Zones.Primary == null ? "No zone is available." : "The user host has not named its user (Update).");
		}

		[RpcMethod(Name = "Offline")]
		public bool Offline(DeployContext context)
		{
			ZoneInfo zone = Zones.Primary;
			// A missing primary zone counts as offline.
			return zone == null || !zone.IsOnline;
		}

		[RpcMethod(Name = "Update")]
		public bool Update(DeployContext context, VariableSet variables)
		{
			return Session != null && Session.Update(context, variables);
		}

		[RpcMethod(Name = "Refresh")]
		public void Refresh(DeployContext context, ZoneRefreshType type, EventType @event)
		{
			LogManager.Write(LogLevel.Debug, "User host requests a zone refresh ({0}, {1}).", type, @event);
			ContextOf(context).RefreshZone(type, @event, false, false);
		}

		// Opens the URL through the interactive user host of the caller's session (another host of the session, run under the caller's account, when one is connected, else the caller).
		[RpcMethod(Name = "OpenUrl")]
		public bool OpenUrl(DeployContext context, string url, string target, bool hidden, int closeAfter)
		{
			UserSession session = context?.User != null ? UserSessions.Get(context.User.SessionID) : null;
			// Another session's host is used only when it differs from this one and has the same
			// Owner. Otherwise this connection's own host is used, and without a Session the call
			// returns false.
			IUserHost host = session != null && session != Session && session.Owner?.Equals(Session?.Owner) == true ? session.UserHost : Session?.UserHost;
			return host != null && host.OpenUrl(url, target, hidden, closeAfter);
		}

		// The local path of a content file, fetched into the cache when needed (null when it cannot be had).
		[RpcMethod(Name = "DownloadContent")]
		public string DownloadContent(DeployContext context, Deploy.Content content, string url, ContentType type)
		{
			ZoneContext zc = ContextOf(context);
			return zc.ZoneInfo.Contents.Resolve(zc, content, type);
		}

		// The zone server's state: Offline when it cannot be reached, Authenticate when the agent (withAuth) holds no valid authentication.
		[RpcMethod(Name = "Ping")]
		public int Ping(DeployContext context, bool withAuth)
		{
			ZoneInfo zone = Zones.Primary;
			if (zone == null)
				return (int)PingResult.Offline;
			try
			{
				zone.Server.Call<object>("GET", "", null);
			}
			catch (FaultException e) when (e.Code == FaultCode.SERVER_UNAVAILABLE)
			{
				// Only this fault code means unreachable.
				return (int)PingResult.Offline;
			}
			catch (Exception)
			{
				// Any answer of the server, even an error, means it is reachable.
			}
			try
			{
				// Authentication is checked only after the server answered, and only when withAuth
				// is set.
				if (withAuth && !zone.Authenticate(false))
					return (int)PingResult.Authenticate;
			}
			catch (FaultException e)
			{
				// Exceptions other than FaultException propagate to the RPC caller.
				return e.Code == FaultCode.SERVER_UNAVAILABLE ? (int)PingResult.Offline : (int)PingResult.Authenticate;
			}
			return (int)PingResult.Ok;
		}

		[RpcMethod(Name = "GetCredential")]
		public Credential GetCredential(DeployContext context, Guid id)
		{
			// The credential id is also passed as its string form.
			return Action.GetCredential(ContextOf(context), id, id.ToString());
		}
	}
}
