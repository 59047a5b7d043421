namespace Galdezo.Deploy
{
	/// <summary>The user host's connection to the agent.</summary>
	public static class Agent
	{
		public static IAgent agent { get; set; }
	}
}
