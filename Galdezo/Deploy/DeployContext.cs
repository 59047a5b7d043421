using System;

namespace Galdezo.Deploy
{
	/// <summary>
	/// The context a deployment runs in: the zone server, the user and the user's zone session.
	/// The agent's ZoneContext derives from it; it is what crosses the user host RPC.
	/// </summary>
	public class DeployContext
	{
		public string Server { get; set; }

		public UserContext User { get; set; }

		public SessionContext Session { get; set; }

		public DeployContext()
		{
		}

		public DeployContext(string server, UserContext user, SessionContext session)
		{
			Server = server;
			User = user;
			Session = session;
		}
	}

	/// <summary>
	/// The user of a context: the Windows/terminal session id, the user's id (SID, or DOMAIN\user off Windows),
	/// the DOMAIN\user name and the UI culture.
	/// </summary>
	public class UserContext
	{
		public int SessionID { get; set; }

		public string LogonID { get; set; }

		public string UserID { get; set; }

		public string UserName { get; set; }

		public string Culture { get; set; }

		public UserContext()
		{
		}

		public UserContext(int sessionID, string logonID, string userID, string userName, string culture)
		{
			SessionID = sessionID;
			LogonID = logonID;
			UserID = userID;
			UserName = userName;
			Culture = culture;
		}

		public override bool Equals(object obj)
		{
			return obj is UserContext other && other.SessionID == SessionID && string.Equals(other.UserName, UserName, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return SessionID ^ (UserName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(UserName));
		}

		public override string ToString()
		{
			return UserName + " (" + SessionID + ")";
		}
	}

	/// <summary>
	/// A user's session with the zone server (after login): its id and the identity it was opened for.
	/// </summary>
	public class SessionContext
	{
		public Guid ID { get; set; }

		/// <summary>The identity: a <see cref="Deploy.Identity"/> in the agent, the identity text the login page gives in the user host.</summary>
		public object Identity { get; set; }

		public bool HasRefreshed { get; set; }

		public SessionContext()
		{
		}

		public SessionContext(Guid id, object identity = null)
		{
			ID = id;
			Identity = identity;
		}
	}
}
