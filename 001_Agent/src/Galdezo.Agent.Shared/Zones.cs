using System;
using Galdezo.Agent.Config;
using Galdezo.Cache;
using Galdezo.Logger;

namespace Galdezo.Agent.Shared
{
	// The zones of the running agent: the primary zone is the zone server the settings name (Configuration.Server).
	public static class Zones
	{
		private static readonly object _lock = new object();
		private static ZoneInfo _primary;

		public static ZoneInfo Primary
		{
			get
			{
				lock (_lock)
				{
					if (_primary == null && Configuration.Server != null)
					{
						try
						{
							_primary = Database.Zones.Get(Configuration.Server);
						}
						catch (Exception e)
						{
							LogManager.Write(LogLevel.Error, "Unable to load zone \"" + Configuration.Server + "\".", e);
						}
					}

					return _primary;
				}
			}
		}

		// Ends the agent's zone sessions at shutdown: the user contexts are closed and each zone's state is written.
		public static void Logout()
		{
			lock (_lock)
			{
				foreach (ZoneInfo zone in Database.Zones.List(CacheBehavior.UseCache, CacheAccess.Read))
				{
					try
					{
						zone.Logout();
					}
					catch (Exception e)
					{
						LogManager.Write(LogLevel.Warning, "Failed to log out of zone \"" + zone.Uri + "\".", e);
					}
				}

				_primary = null;
			}
		}
	}
}
