namespace Galdezo.Agent.Config
{
	public static partial class Configuration
	{
		/// <summary>The token the agent registers with at its zone when Agent.Registration.Type is Token.</summary>
		public static string RegistrationToken { get; set; }
	}
}
