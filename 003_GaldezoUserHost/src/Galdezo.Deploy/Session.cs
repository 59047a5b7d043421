using System;
using System.Linq;
using System.Security.Principal;

namespace Galdezo.Deploy
{
	/// <summary>The user's sessions: the Windows logon session, and the zone session of a context.</summary>
	public static class Session
	{
		/// <summary>The logon SID (S-1-5-5-x-y) of the current Windows logon session; null off Windows.</summary>
		public static SecurityIdentifier GetSessionID()
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return null;
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
				return identity.Groups?.OfType<SecurityIdentifier>().FirstOrDefault(sid => sid.Value.StartsWith("S-1-5-5-", StringComparison.Ordinal));
		}

		/// <summary>The id of the context's zone session (null when the user has not logged on to the zone).</summary>
		public static Guid? Get(DeployContext context)
		{
			SessionContext session = context?.Session;
			return session == null || session.ID == Guid.Empty ? (Guid?)null : session.ID;
		}
	}
}
