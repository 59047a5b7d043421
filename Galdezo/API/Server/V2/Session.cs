using System;
using System.IO;
using System.Net;
using System.Text;
using Galdezo.API.Server.V2.Agent;
using Galdezo.API.Server.V2.Common.Requests;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Galdezo.API.Server.V2
{
	/// <summary>
	/// Client of one zone server: plain HTTP JSON calls under the zone URL, authorized by the device token
	/// (header "Authorization: Bearer token"). The paths are the ones the zone server (and stubs/ZoneServer) serves.
	/// </summary>
	public class Session
	{
		public const string RegisterPath = "api/v2/agent/register";
		public const string AuthenticatePath = "api/v2/agent/authenticate";
		public const string RefreshPath = "api/v2/agent/refresh";
		public const string EventsPath = "api/v2/agent/events";
		public const string ExecutePath = "api/v2/agent/actions/execute";
		public const string ContentPath = "api/v2/content";

		/// <summary>How the zone host name is resolved (kept for the user host's settings; loopback zones use None).</summary>
		public static LoadBalanceMode LoadBalancing { get; set; } = LoadBalanceMode.None;

		/// <summary>Whether TLS certificates of the zone must validate.</summary>
		public static bool ServerValidation { get; set; } = true;

		/// <summary>
		/// Null members are left out of request bodies, and enums travel as their names rather than
		/// numbers.
		/// </summary>
		public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			NullValueHandling = NullValueHandling.Ignore,
			Converters = { new StringEnumConverter() }
		};

		public Uri Server { get; }

		public string Token { get; set; }

		/// <summary>
		/// Milliseconds per request (100 s).
		/// </summary>
		public int Timeout { get; set; } = 100000;

		public Session(Uri server, string token = null)
		{
			string s = server.ToString();
			Server = s.EndsWith("/") ? server : new Uri(s + "/");
			Token = token;
		}

		HttpWebRequest Create(string method, string path)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(Server, path));
			request.Method = method;
			request.Timeout = Timeout;
			request.AutomaticDecompression = DecompressionMethods.GZip;
			if (Token != null)
				request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
			// With validation off, every certificate is accepted for this request.
			if (!ServerValidation)
				request.ServerCertificateValidationCallback = (a, b, c, e) => true;
			return request;
		}

		/// <summary>
		/// No HTTP answer at all maps to SERVER_UNAVAILABLE, and 401/403 map to
		/// AUTHENTICATION_FAULT. The message carries status and body, for example "404 Not Found:
		/// {...}".
		/// </summary>
		static FaultException Fault(WebException e)
		{
			HttpWebResponse response = e.Response as HttpWebResponse;
			if (response == null)
				return new FaultException(FaultCode.SERVER_UNAVAILABLE, e.Message);
			FaultCode code = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden ? FaultCode.AUTHENTICATION_FAULT : FaultCode.GENERAL_EXCEPTION;
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				return new FaultException(code, (int)response.StatusCode + " " + response.StatusDescription + ": " + reader.ReadToEnd());
		}

		/// <summary>Sends body as JSON (a string is sent as it is) and reads the answer as T (default(T) for an empty answer).</summary>
		public T Call<T>(string method, string path, object body)
		{
			HttpWebRequest request = Create(method, path);
			request.Accept = "application/json";
			try
			{
				if (body != null)
				{
					// A string body is taken as JSON already, so it is not serialized a second
					// time into a quoted string.
					byte[] data = Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body, Settings));
					request.ContentType = "application/json";
					request.ContentLength = data.Length;
					using (Stream s = request.GetRequestStream())
						s.Write(data, 0, data.Length);
				}
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				{
					string text = reader.ReadToEnd();
					// An empty answer body yields default(T), which is null for reference types.
					return text.Length == 0 ? default(T) : JsonConvert.DeserializeObject<T>(text, Settings);
				}
			}
			catch (WebException e)
			{
				throw Fault(e);
			}
		}

		/// <summary>Registers the device with the zone (Configuration.Agent.Registration).</summary>
		public RegisterResponse Register(RegisterRequest request)
		{
			RegisterResponse response = Call<RegisterResponse>("POST", RegisterPath, request);
			// Later calls on this session send the token the zone returned.
			Token = response.token;
			return response;
		}

		/// <summary>Authenticates a registered device and takes its new token.</summary>
		public RegisterResponse Authenticate(AuthenticateRequest request)
		{
			RegisterResponse response = Call<RegisterResponse>("POST", AuthenticatePath, request);
			Token = response.token;
			return response;
		}

		public RefreshResponse Refresh(RefreshRequest request)
		{
			return Call<RefreshResponse>("POST", RefreshPath, request);
		}

		/// <summary>Posts agent events (a JSON list of event messages).</summary>
		public void Events(object events)
		{
			Call<object>("POST", EventsPath, events);
		}

		/// <summary>Asks the zone to run a context-manager action.</summary>
		public void Execute(object request)
		{
			Call<object>("POST", ExecutePath, request);
		}

		/// <summary>Requests a content file from the zone; the caller reads and disposes OutputStream.</summary>
		public DownloadResponse Download(Guid content)
		{
			HttpWebRequest request = Create("GET", ContentPath + "/" + content);
			try
			{
				// On success the response is not disposed, because its stream is handed to the
				// caller as OutputStream.
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				string disposition = response.Headers["Content-Disposition"];
				// 9 is the length of "filename=". For example, `attachment; filename="a.zip"`
				// gives a.zip.
				int i = disposition == null ? -1 : disposition.IndexOf("filename=", StringComparison.OrdinalIgnoreCase);
				return new DownloadResponse(RequestResult.Found)
				{
					Filename = i < 0 ? null : disposition.Substring(i + 9).Trim('"', ' '),
					Length = response.ContentLength,
					LastModified = response.LastModified,
					OutputStream = response.GetResponseStream()
				};
			}
			catch (WebException e)
			{
				HttpWebResponse response = e.Response as HttpWebResponse;
				if (response == null)
					return new DownloadResponse(RequestResult.Unavailable);
				// Errors are returned as a result rather than thrown, unlike Call.
				using (response)
					return new DownloadResponse(response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden ? RequestResult.AuthorizeFailure : RequestResult.Fail);
			}
		}

		/// <summary>Uploads a file to the zone; returns the new content id.</summary>
		public UploadResponse Upload(string name, Stream stream)
		{
			HttpWebRequest request = Create("POST", ContentPath + "?name=" + Uri.EscapeDataString(name ?? ""));
			request.ContentType = "application/octet-stream";
			// Chunked and unbuffered, so the length of the stream need not be known and it is not
			// held in memory. The stream is read from its current position to its end and is not
			// disposed here.
			request.AllowWriteStreamBuffering = false;
			request.SendChunked = true;
			try
			{
				using (Stream s = request.GetRequestStream())
					stream.CopyTo(s);
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
					return JsonConvert.DeserializeObject<UploadResponse>(reader.ReadToEnd(), Settings);
			}
			catch (WebException e)
			{
				throw Fault(e);
			}
		}
	}
}
