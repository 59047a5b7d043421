namespace Galdezo.Agent
{
	// Where deployments started by the agent run: in the user's session (user host) or in the service.
	public enum DeploymentMode
	{
		Service,
		User
	}
}
