using System;
using Galdezo.API.Server.V2.Agent;

namespace Galdezo.Agent
{
	public partial class ZoneInfo
	{
		// Raised by the zone refresh with each answer of the zone server (ContentLocationHandler listens).
		internal static event Action<ZoneInfo, RefreshResponse> Refreshed;

		internal void OnRefreshed(RefreshResponse response)
		{
			Refreshed?.Invoke(this, response);
		}

		// Ends this zone's sessions at shutdown: closes the user contexts and the server client, and writes the zone's entry.
		internal void Logout()
		{
			lock (contexts)
			{
				contexts.Clear();
			}

			// This is the lock the Server getter takes, so the next use of Server builds a new
			// client instead of reusing this one.
			lock (entry)
			{
				server = null;
			}

			Database.Zones.Save(entry);
		}
	}
}
