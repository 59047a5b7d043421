using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Galdezo.Deploy;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Servers;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	/// <summary>
	/// The user hosts connected to the agent's JSON-RPC listener (127.0.0.1:45443): one <see cref="UserSession"/> per
	/// connection, known by the user's session id once the host has sent its <c>Update</c>.
	/// </summary>
	public static class UserSessions
	{
		/// <summary>The loopback port user hosts connect to.</summary>
		internal const int Port = 45443;

		private static readonly List<UserSession> sessions = new List<UserSession>();
		private static RpcTcpServer server;

		/// <summary>Starts the listener (Service.Run, beside the web server).</summary>
		internal static void Start()
		{
			server = new RpcTcpServer(IPAddress.Loopback, Port, () => new UserHostConnection());
			server.RegisterError(-20000, typeof(DeployException));
			server.ClientConnected += (sender, e) => Add(new UserSession((RpcClient)sender));
			server.ClientDisconnected += (sender, e) => Remove(((UserHostConnection)((RpcClient)sender).Service).Session);
			try
			{
				server.Start();
				LogManager.Write(LogLevel.Information, "User host RPC listener started on {0}.", server.EndPoint);
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Error, "Failed to start the user host RPC listener on {0}: {1}", server.EndPoint, e.Message);
			}
		}

		/// <summary>Stops the listener and closes the user hosts' connections (at shutdown).</summary>
		internal static void Stop()
		{
			server?.Stop();
			server = null;
		}

		private static void Add(UserSession session)
		{
			lock (sessions)
				sessions.Add(session);
		}

		private static void Remove(UserSession session)
		{
			if (session == null)
				return;
			lock (sessions)
				sessions.Remove(session);
			session.Detach();
			LogManager.Write(LogLevel.Information, "User host of session {0} disconnected.", session.ID);
		}

		/// <summary>The sessions whose user host has identified itself (sent <c>Update</c>).</summary>
		internal static IEnumerable<UserSession> List()
		{
			lock (sessions)
				return sessions.Where(s => s.Context != null).ToList();
		}

		/// <summary>The session of a user's session id (the latest connected one), or null.</summary>
		internal static UserSession Get(int sessionId)
		{
			lock (sessions)
				return sessions.LastOrDefault(s => s.Context != null && s.ID == sessionId);
		}

		/// <summary>The session of the user a request was made by: same session id on Windows, same account name elsewhere.</summary>
		internal static UserSession Find(UserContext user)
		{
			if (user == null)
				return null;
			lock (sessions)
				return sessions.LastOrDefault(s => s.Context?.User != null && (user.SessionID != 0 ? s.ID == user.SessionID : string.Equals(AccountName(s.Context.User.UserName), AccountName(user.UserName), StringComparison.OrdinalIgnoreCase)));
		}

		private static string AccountName(string name)
		{
			return name?.Substring(name.LastIndexOf('\\') + 1);
		}
	}
}
