using System;

namespace Galdezo.API.Server.V2.Common.Requests
{
	/// <summary>Body of POST agent/refresh: what the agent asks for and who it asks for.</summary>
	public class RefreshRequest
	{
		public Agent.RefreshFlags flags;
		public string user;
		public Guid? sessionId;
		public object inventory;
	}

	/// <summary>Body of POST agent/register (Configuration.Agent.Registration).</summary>
	public class RegisterRequest
	{
		public string type;
		public string token;
		public object inventory;
	}

	/// <summary>Body of POST agent/authenticate.</summary>
	public class AuthenticateRequest
	{
		public Guid deviceId;
		public string deviceSecret;
	}
}
