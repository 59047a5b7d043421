using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace Galdezo.WebServer
{
	public sealed class HttpContext
	{
		internal HttpContext(HttpRequest request, HttpResponse response)
		{
			Request = request;
			Response = response;
		}

		/// <summary>What <see cref="Service.GetSessionAsync"/> returned for this request.</summary>
		public object Session { get; set; }

		public HttpRequest Request { get; }

		public HttpResponse Response { get; }
	}

	public sealed class HttpRequest
	{
		internal HttpRequest(string method, Uri url, string rawUrl, NameValueCollection headers, Stream inputStream, IPEndPoint remoteEndPoint, bool secure)
		{
			Method = method;
			Url = url;
			RawUrl = rawUrl;
			Headers = headers;
			InputStream = inputStream;
			RemoteEndPoint = remoteEndPoint;
			IsSecureConnection = secure;
			Path = Uri.UnescapeDataString(url.AbsolutePath);
			QueryString = ParseQuery(url.Query);
		}

		public string Method { get; }

		public Uri Url { get; }

		/// <summary>The request target as sent (path and query).</summary>
		public string RawUrl { get; }

		/// <summary>The unescaped URL path.</summary>
		public string Path { get; }

		public NameValueCollection QueryString { get; }

		public NameValueCollection Headers { get; }

		/// <summary>The request body (Content-Length bytes).</summary>
		public Stream InputStream { get; }

		public IPEndPoint RemoteEndPoint { get; }

		public bool IsSecureConnection { get; }

		private static NameValueCollection ParseQuery(string query)
		{
			var result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			foreach (string pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				string name = eq < 0 ? pair : pair.Substring(0, eq);
				string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
				result.Add(Uri.UnescapeDataString(name.Replace('+', ' ')), Uri.UnescapeDataString(value.Replace('+', ' ')));
			}

			return result;
		}
	}

	public sealed class HttpResponse
	{
		private readonly ResponseStream output;

		internal HttpResponse(Stream connection, bool head)
		{
			output = new ResponseStream(this, connection, head);
		}

		public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

		public string ContentType { get; set; }

		/// <summary>The body length when known in advance (-1: unknown; the body is buffered or ends with the connection).</summary>
		public long ContentLength64 { get; set; } = -1;

		public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

		/// <summary>The body; the status line and headers are sent before its first bytes leave.</summary>
		public Stream OutputStream => output;

		internal bool HeadersSent => output.HeadersSent;

		/// <summary>Sets a response header (replacing an earlier value).</summary>
		public void AddHeader(string name, string value)
		{
			Headers.Set(name, value);
		}

		/// <summary>Drops a body not yet sent (before an error response).</summary>
		internal void Clear()
		{
			output.Clear();
		}

		internal void Complete()
		{
			output.Complete();
		}
	}
}
