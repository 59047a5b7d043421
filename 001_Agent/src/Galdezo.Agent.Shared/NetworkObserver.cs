using System;
using System.Net.NetworkInformation;
using System.Threading;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent.Shared
{
	// Watches the device's network: on a change the device facts are re-read and the primary zone is refreshed.
	public static class NetworkObserver
	{
		private static Timer _timer;

		public static void Initialize()
		{
			if (_timer != null)
			{
				return;
			}

			_timer = new Timer(OnSettled, null, Timeout.Infinite, Timeout.Infinite);

			NetworkChange.NetworkAddressChanged += (sender, e) => OnChanged();
			NetworkChange.NetworkAvailabilityChanged += (sender, e) => OnChanged();
		}

		// Changes come in bursts: act once the network has been quiet for 5 seconds.
		private static void OnChanged()
		{
			_timer.Change(5000, Timeout.Infinite);
		}

		private static void OnSettled(object state)
		{
			try
			{
				LogManager.Write(LogLevel.Information, "Network change detected.");

				Inventory.Get(true);

				ZoneInfo zone = Zones.Primary;

				if (zone != null && (zone.AgentAuthenticated || Configuration.Agent.Registration.Type != RegistrationType.None))
				{
					zone.Refresh(ZoneContext.Get(zone), ZoneRefreshType.Quick, EventType.Undefined);
				}
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Warning, "Failed to handle network change.", e);
			}
		}
	}
}
