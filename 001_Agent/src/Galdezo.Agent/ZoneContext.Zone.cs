namespace Galdezo.Agent
{
	public partial class ZoneContext
	{
		private EventMessageHandler events;

		/// <summary>Sends this context's events to the zone server.</summary>
		internal EventMessageHandler eventHandler
		{
			get { return events ?? (events = new EventMessageHandler(this)); }
		}

		/// <summary>The zone server's address as text (the key of its content server list).</summary>
		internal string ZoneURI
		{
			get { return ZoneInfo?.Uri?.ToString() ?? ""; }
		}
	}
}
