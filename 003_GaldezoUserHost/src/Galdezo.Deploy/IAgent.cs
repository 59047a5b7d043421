using System;

namespace Galdezo.Deploy
{
	/// <summary>What the user host calls on the agent (the agent's RPC methods), through <see cref="Agent.agent"/>.</summary>
	public interface IAgent
	{
		bool Offline(DeployContext context);

		bool Update(DeployContext context, VariableSet variables);

		void Refresh(DeployContext context, ZoneRefreshType type, EventType @event);

		bool OpenUrl(DeployContext context, string url, string target, bool hidden, int closeAfter);

		string GetContent(DeployContext context, Content content, string url, ContentType type);

		int Ping(DeployContext context, bool withAuth);

		Credential GetCredential(DeployContext context, Guid id);
	}
}
