using System;
using Galdezo.Agent;

namespace Galdezo.API.Server.V2
{
	/// <summary>Content calls of the zone server for the zone of a context.</summary>
	internal static class Content
	{
		/// <summary>Downloads a content file straight from the zone server.</summary>
		internal static DownloadResponse Get(ZoneContext context, Guid content)
		{
			return context.ZoneInfo.Server.Download(content);
		}
	}
}
