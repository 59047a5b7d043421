using Galdezo.Agent.Shared;
using Galdezo.Deploy;
using Galdezo.Json.Rpc;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	/// <summary>
	/// One connected user host: its RPC connection, the <see cref="UserHost"/> the agent calls it through, and the
	/// user's <see cref="DeployContext"/> and variables from its latest <c>Update</c>. Its id is the user's session id.
	/// </summary>
	public sealed class UserSession
	{
		/// <summary>
		/// This holds the last context returned by GetContext, so Detach can unjoin it.
		/// </summary>
		private ZoneContext context;

		/// <summary>The user's session id (-1 until the user host has sent its <c>Update</c>).</summary>
		public int ID { get { return Context?.User?.SessionID ?? -1; } }

		/// <summary>The agent's handle to this session's user host.</summary>
		public UserHost UserHost { get; }

		/// <summary>The user host's context (server, user, zone session) from its latest <c>Update</c>.</summary>
		public DeployContext Context { get; private set; }

		/// <summary>The user's variables from its latest <c>Update</c>.</summary>
		public VariableSet Variables { get; private set; }

		/// <summary>The account whose process opened the user host's connection.</summary>
		internal UserContext Owner { get; }

		internal UserSession(RpcClient client)
		{
			UserHost = new UserHost(client);
			// Owner is fixed here from the connection's end point. The cast requires an
			// RpcTcpClient and throws InvalidCastException for any other client.
			Owner = ZoneContext.ConnectionOwner(((Json.Rpc.Clients.RpcTcpClient)client).EndPoint);
			((UserHostConnection)client.Service).Session = this;
		}

		/// <summary>Takes the user host's state (its <c>Update</c> call) and joins the user's zone context to this session.</summary>
		internal bool Update(DeployContext deployContext, VariableSet variables)
		{
			// A call without a user is rejected and leaves the previous Context and Variables
			// unchanged.
			if (deployContext?.User == null)
				return false;
			Context = deployContext;
			// Null variables become an empty set, so Variables is never null after a successful
			// Update.
			Variables = variables ?? new VariableSet();
			ZoneContext zc = GetContext();
			if (zc != null)
				zc.UserVariables.Variables = Variables.Variables;
			LogManager.Write(LogLevel.Information, "User host of {0} updated its session{1}.", deployContext.User, zc == null ? " (no zone yet)" : "");
			return true;
		}

		/// <summary>The zone context of this session's user in the primary zone, joined to this session's user host; null before <c>Update</c> or without a zone.</summary>
		public ZoneContext GetContext()
		{
			ZoneInfo zone = Zones.Primary;
			if (Context?.User == null || zone == null)
				return null;
			ZoneContext zc = zone.GetContext(Context.User);
			// Every call rejoins the returned context to this session's host and variables.
			// Whichever session calls last is the one joined.
			zc.UserHost = UserHost;
			zc.UserVariables.Variables = Variables?.Variables;
			// A new SessionContext is created only when the session id is non-empty and differs,
			// so an unchanged id keeps the existing one.
			if (Context.Session != null && Context.Session.ID != System.Guid.Empty && (zc.Session == null || zc.Session.ID != Context.Session.ID))
			{
				zc.Session = new SessionContext(Context.Session.ID, Context.Session.Identity);
			}
			context = zc;
			return zc;
		}

		/// <summary>Unjoins the zone context from this session's user host (the connection has ended).</summary>
		internal void Detach()
		{
			ZoneContext zc = context;
			// The context is unjoined only if it is still joined to this host, since another
			// session may have joined it since.
			if (zc != null && zc.UserHost == UserHost)
			{
				zc.UserHost = null;
			}
		}
	}
}
