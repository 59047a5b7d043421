namespace Galdezo.Deploy
{
	/// <summary>The agent's answer to a user host's <c>Ping</c>: the zone server's state, sent as its number.</summary>
	public enum PingResult
	{
		Ok = 0,
		Offline = 1,
		Authenticate = 2
	}
}
