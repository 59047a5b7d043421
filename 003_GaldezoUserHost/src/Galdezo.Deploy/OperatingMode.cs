namespace Galdezo.Deploy
{
	/// <summary>
	/// How the user host runs. Silent (started with mode=system: no windows, no message boxes) is Service;
	/// Normal (any other mode) is User.
	/// </summary>
	public enum OperatingMode
	{
		User = 0,
		Service,
		Server,
		MultiUserCache,
		WTS,
		OfflineInstaller,

		Normal = User,
		Silent = Service
	}
}
