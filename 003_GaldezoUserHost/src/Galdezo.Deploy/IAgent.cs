namespace Galdezo.Deploy
{
	/// <summary>What the user host calls on the agent (the agent's RPC methods), through <see cref="Agent.agent"/>.</summary>
	public interface IAgent
	{
		bool Update(DeployContext context, VariableSet variables);

		void Refresh(DeployContext context, ZoneRefreshType type, EventType @event);

		string GetContent(DeployContext context, Content content, string url, ContentType type);
	}
}
