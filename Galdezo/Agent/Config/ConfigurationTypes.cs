namespace Galdezo.Agent.Config
{
	/// <summary>Which settings file a Load/Save works on.</summary>
	public enum ConfigurationType
	{
		/// <summary>The agent's settings file (BasePath/agent.settings.json), then its local state.</summary>
		Agent,
		/// <summary>The agent's local state written at run time (DataPath/local.settings.json): the deployment node.</summary>
		Local,
		/// <summary>The current user's settings (UserPath/user.settings.json): launcher and trusted servers.</summary>
		User,
		/// <summary>The machine's settings shared by every part (the agent's settings file and local state).</summary>
		Common
	}

	/// <summary>Where a deployment runs.</summary>
	public enum DeploymentContext
	{
		/// <summary>In the agent's service context, when the agent starts.</summary>
		Service,
		/// <summary>In the user's session.</summary>
		User,
		/// <summary>Started by the user host after the user logs on.</summary>
		AfterLogon
	}

	/// <summary>How the agent registers with its zone.</summary>
	public enum RegistrationType
	{
		None,
		Token,

		none = None
	}
}
