/*
 * Subscribes once to zone refreshes and copies each refresh's content server list and
 * authorization string into ContentServers, keyed by the text of the zone's URI.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Server.V2.Agent;
using Galdezo.Logger;

namespace Galdezo.Agent.Shared
{
	// Keeps each zone's content servers (and their authorization string) as its refreshes report them.
	public static class ContentLocationHandler
	{
		private static bool _registered;

		public static void RegisterHandler()
		{
			// The flag stops repeated calls from adding the handler twice, which would make every
			// refresh be handled twice.
			if (!_registered)
			{
				_registered = true;
				ZoneInfo.Refreshed += OnRefreshed;
			}
		}

		private static void OnRefreshed(ZoneInfo zone, RefreshResponse response)
		{
			string url = zone.Uri.ToString();

			// A null list leaves the stored servers as they were, while an empty list replaces
			// them with none. An entry whose location or creation throws is logged and left out.
			if (response.contentServers != null)
			{
				List<ContentServer> servers = new();

				foreach (RefreshContentServerResponse server in response.contentServers)
				{
					try
					{
						servers.Add(ContentServer.Create(new Uri(server.location), server.authMethod, server.priority));
					}
					catch (Exception e)
					{
						LogManager.Write(LogLevel.Warning, "Ignoring content server " + server.location + ": " + e.Message);
					}
				}

				ContentServers.Set(url, servers);
			}

			if (response.contentAuthString != null)
			{
				ContentServers.SetAuthString(url, response.contentAuthString);
			}
		}
	}
}
