/*
 * Answers status requests with a fixed JSON document holding an API version block and the agent's
 * build details. The document is built once in the static constructor and shared by every request.
 * Each request gets no-cache headers and possibly one echoed header. A request whose method
 * matches one fixed name gets headers and no body.
 */
using System;
using System.Net;
using System.Threading.Tasks;

using Galdezo.WebServer;
using Galdezo.Json;
using System.Net.Security;

using System.Reflection;

internal sealed class StatusHandler : RequestHandlerAsync
{
	private static readonly Response response;

	static StatusHandler()
	{
		// Built once and never changed. The api numbers are fixed at 3, 10 and 0, and the agent
		// fields come from BuildInfo.
		response = new Response
		{
			api = new ResponseAPI
			{
				major = 3, minor = 10, revision = 0,
				version = StringLookup.GetString(@"卲劧ꅽ䂟῟敡姫旳㿷꣯灨婱ꀀ", 61639)
			},
			agent = new ResponseAgent
			{
				major = BuildInfo.MajorVersion,
				minor = BuildInfo.MinorVersion,
				revision = BuildInfo.Revision,
				build = BuildInfo.BuildNumber,
				buildType = BuildInfo.Label,
				product = Assembly
				         .GetEntryAssembly()
				         ?.GetCustomAttribute<AssemblyTitleAttribute>()
				         ?.Title,
				version = BuildInfo.Describe()
			}
		};

		JsonSerializer.Optimize(typeof(StatusHandler), true);
	}

	internal StatusHandler(string path) : base(path)
	{
		// Turns off the base class's Session setting for this handler.
		base.Session = false;
	}

	protected override Task HandleRequestAsync(HttpContext context)
	{
		HttpRequest  request  = context.Request;
		HttpResponse response = context.Response;

		try
		{
			response.AddHeader(
				StringLookup.GetString(@"依𬩮퓖뼨촮䃾쓡쪌ᬑ戌㥐㪬ꬡ碙낖", 60604),
				StringLookup.GetString(@"歉篩덶䷫멐뺓", 61266));
			response.AddHeader(
				StringLookup.GetString(@"ᅸ膑긾ꑋ⁳", 57868),
				StringLookup.GetString(@"偗ꏡᬎ", 60370));
			response.AddHeader(
				StringLookup.GetString(@"卸₱嘟ퟦ", 63277),
				StringLookup.GetString(@"崇︡ﷅ", 63427));

			// One response header is set only when a given request header equals a fixed value,
			// ignoring case. Otherwise it is left out.
			if (string.Equals(
				context.Request.Headers[StringLookup.GetString(@"卲劧ꅐ嶆", 60252)],
				StringLookup.GetString(@"侉刣", 60812),
				StringComparison.OrdinalIgnoreCase))
				response.Headers[StringLookup.GetString(@"卸呯剗", 57664)] =
					StringLookup.GetString(@"侉刣", 60812);

			// This compare is ordinal and case-sensitive, so only an exact match skips the body.
			if (request.Method.Equals(StringLookup.GetString(@"単诇", 60693)))
				return Task.CompletedTask;

			response.ContentType = StringLookup.GetString(@"崇︡ﷅ㉉ᚕ", 63125);
			// The local named response hides the static field, so the qualified name is needed to
			// reach the shared document.
			return JsonSerializer.ToStreamAsync(StatusHandler.response, response.OutputStream);
		}
		catch (Exception)
		{
			// The catch only handles exceptions thrown before the task is returned. A failure
			// inside the serializer's task reaches the caller instead.
			response.ContentType                = StringLookup.GetString(@"崇︡ﷅ㉉ᚕ", 63125);
			response.StatusCode = HttpStatusCode.InternalServerError;
			return Task.CompletedTask;
		}
	}

	[JsonObject(
	    MemberSerialization = MemberSerialization.OfferEverything)]
	private sealed class ResponseAPI
	{
		public int    major;
		public int    minor;
		public int    revision;
		public string version;
	}

	[JsonObject(
	    MemberSerialization = MemberSerialization.OfferEverything)]
	private sealed class ResponseAgent
	{
		public int    major;
		public int    minor;
		public int    revision;
		public int    build;
		public string buildType;
		public string product;
		public string version;
	}

	[JsonObject(
	    MemberSerialization = MemberSerialization.OfferEverything)]
	private sealed class Response
	{
		public ResponseAPI   api;
		public ResponseAgent agent;
	}
}
