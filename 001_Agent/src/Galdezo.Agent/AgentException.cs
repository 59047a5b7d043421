using System;

namespace Galdezo.Agent
{
	// An error of the agent itself (e.g. a zone it cannot reach or is not registered with).
	public class AgentException : Exception
	{
		public AgentException(string message) : base(message)
		{
		}

		public AgentException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
