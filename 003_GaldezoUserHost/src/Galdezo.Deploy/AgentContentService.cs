namespace Galdezo.Deploy
{
	/// <summary>
	/// The user host's <see cref="ContentService"/>: actions run in the user's context get their content files from
	/// the agent's cache (RPC "DownloadContent").
	/// </summary>
	internal sealed class AgentContentService : ContentService
	{
		public AgentContentService()
		{
		}

		public override string GetContent(DeployContext context, Content content, ContentType type)
		{
			return Agent.agent?.GetContent(context, content, null, type);
		}
	}
}
