using System.Net;

namespace Galdezo.WebServer.RequestSecurity
{
	/// <summary>Called before a content handler serves a file: sets security headers; false answers with <paramref name="code"/>.</summary>
	public delegate bool Handler(HttpContext context, MimeType type, Context delegated, out HttpStatusCode code);

	/// <summary>What a content handler knows about the resource it serves.</summary>
	public class Context
	{
	}

	public class HtmlContext : Context
	{
		/// <summary>CSP script-src sources ('sha256-…') of the page's inline scripts.</summary>
		public string CspScriptSources { get; set; }
	}
}
