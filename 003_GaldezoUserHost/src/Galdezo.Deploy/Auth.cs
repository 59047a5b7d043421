using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Galdezo.Deploy
{
	public enum AuthType
	{
		/// <summary>Single sign-on with the user's Windows logon (integrated authentication), no prompt.</summary>
		Seamless
	}

	/// <summary>Logs the user on to the zone server of a context.</summary>
	public static class Auth
	{
		internal const string SsoPath = "api/v2/session/sso";

		/// <summary>Opens a zone session with the user's own logon and puts it into the context (throws when the server refuses or cannot be reached).</summary>
		public static void SSO(DeployContext context, AuthType type)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(context.Server), SsoPath));
			request.Method = "POST";
			request.ContentLength = 0;
			request.Accept = "application/json";
			request.UseDefaultCredentials = type == AuthType.Seamless;
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
			{
				JObject answer = JObject.Parse(reader.ReadToEnd());
				context.Session = new SessionContext((Guid)answer["sessionId"], (string)answer["identity"]);
			}
		}
	}
}
