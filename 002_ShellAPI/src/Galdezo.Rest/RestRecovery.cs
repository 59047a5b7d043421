using System;
using System.Linq;
using System.Net;
using Galdezo.API.Agent.V3;
using Galdezo.ShellAPI.Enums;

namespace Galdezo.Rest
{
	// Recovers from the agent's "SessionNotFoundOrExpired": the agent runs a request in the user session it names in the
	// session header (one of the agent's "sessions": a connected user host, by its session id), else in the caller's own.
	internal static class RestRecovery
	{
		internal const string SessionHeader = "X-Galdezo-Session";

		private static Session session;

		internal static bool HasSession
		{
			get { return session != null; }
		}

		// Opens the user's session: finds the agent's session of the user (the caller's own when no user is named) and
		// names it in every later request of ServiceClient.Service. Silent: no error when the user has no session.
		internal static void LogonUser(string username, bool silent)
		{
			ServiceClient.Service.Headers.Remove(SessionHeader);
			session = ServiceClient.Service.Sessions.List().LastOrDefault(s => username == null ? s.Primary : string.Equals(AccountName(s.Name), AccountName(username), StringComparison.OrdinalIgnoreCase));
			if (session != null)
			{
				ServiceClient.Service.Headers[SessionHeader] = session.ID.ToString();
			}
			else if (!silent)
			{
				throw new RestException(HttpStatusCode.Unauthorized, Codes.API_V3_SessionNotFoundOrExpiredException, "No session of " + (username ?? "this user") + " was found on the agent.");
			}
		}

		// Ends the use of the session: later requests run in the caller's own session again.
		internal static void LogoffUser()
		{
			ServiceClient.Service.Headers.Remove(SessionHeader);
			session = null;
		}

		private static string AccountName(string name)
		{
			return name?.Substring(name.LastIndexOf('\\') + 1);
		}
	}
}
