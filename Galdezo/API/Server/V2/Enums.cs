namespace Galdezo.API.Server.V2
{
	public enum ActionSetType
	{
		EXECUTE,
		INSTALL,
		LAUNCH,
		UNINSTALL,
		ON_DEMAND_FILE
	}

	public enum ActionSetFrequency
	{
		ALWAYS,
		ONCE,
		ONCE_PER_USER,
		PERSIST_DEFERRED,
		Always = ALWAYS,
		Once = ONCE,
		OncePerUser = ONCE_PER_USER,
		PersistDeferred = PERSIST_DEFERRED
	}

	/// <summary>How long a result (a download, a refresh) stays valid.</summary>
	public enum Duration
	{
		NONE,
		SESSION,
		PERMANENT
	}

	public enum FaultCode
	{
		GENERAL_EXCEPTION,
		PACKAGE_DISTRIBUTE_FAULT,
		PACKAGE_INSTALLER_FAULT,
		PACKAGE_UNPACK_FAULT,
		PACKAGE_EXECUTE_FAULT,
		PACKAGE_UNINSTALL_FAULT,
		/// <summary>The zone refused the device's token or registration (HTTP 401/403).</summary>
		AUTHENTICATION_FAULT,
		/// <summary>The zone server did not answer.</summary>
		SERVER_UNAVAILABLE
	}

	public enum CredentialType
	{
		Generic,
		Prompt,
		EncryptedTrueType,
		EntraId
	}

	public enum EntityAttributeType
	{
		Link,
		File,
		Credential
	}

	public enum FilterSetOperator
	{
		And,
		Or
	}

	public enum WorkspaceItemState
	{
		Available,
		Installing,
		Installed,
		Failed,
		Removed
	}

	public enum RequestResult
	{
		Found,
		Fail,
		Unavailable,
		Exception,
		AuthorizeFailure
	}

	public enum LoadBalanceMode
	{
		None,
		SRV
	}

	public enum ContentServerAuthMethod
	{
		None,
		ContentToken
	}
}
