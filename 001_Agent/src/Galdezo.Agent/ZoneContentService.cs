using Galdezo.Deploy;

namespace Galdezo.Agent
{
	/// <summary>
	/// The agent's <see cref="ContentService"/>: content files come from the zone's content cache (fetched when missing).
	/// </summary>
	internal sealed class ZoneContentService : ContentService
	{
		public ZoneContentService()
		{
		}

		public override string GetContent(DeployContext context, Content content, ContentType type)
		{
			ZoneContext zone = context as ZoneContext;
			return zone?.ZoneInfo == null ? null : zone.ZoneInfo.Contents.Resolve(zone, content, type);
		}
	}
}
