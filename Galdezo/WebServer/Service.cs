/*
 * Runs a small HTTP/1.1 server on raw TCP listeners, handling one request per connection. Start
 * opens one listener per prefix and runs an accept loop for each. Each accepted client is served
 * on its own task: it is wrapped in TLS for secure prefixes, parsed by ReadRequest, and passed to
 * ProcessAsync. ProcessAsync picks the handler with the longest matching path prefix (or the
 * default handler) and resolves a session when the handler wants one. It then runs BeginRequest,
 * the handler and EndRequestAsync, turns failures into JSON errors, and completes the response.
 * The prefixes list also serves as the lock for starting, stopping and registering.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Galdezo.Common;
using Galdezo.Logger;
using Galdezo.Rest;

namespace Galdezo.WebServer
{
	/// <summary>A plain HTTP endpoint the <see cref="Service"/> listens on.</summary>
	public class ServicePrefix
	{
		public ServicePrefix(IPAddress address, int port)
		{
			Address = address;
			Port = port;
		}

		public IPAddress Address { get; }

		public int Port { get; }
	}

	/// <summary>An HTTPS endpoint, served with <see cref="Certificate"/>.</summary>
	public class ServiceSecurePrefix : ServicePrefix
	{
		public ServiceSecurePrefix(IPAddress address, int port, X509Certificate2 certificate) : base(address, port)
		{
			Certificate = certificate;
		}

		public X509Certificate2 Certificate { get; }
	}

	/// <summary>
	/// A small HTTP/1.1 server (one request per connection): requests go to the registered handler with the
	/// longest matching path prefix, else to the default handler.
	/// </summary>
	public class Service
	{
		/// <summary>
		/// A header block larger than this closes the connection without a response; the read
		/// buffer starts at 8 KiB and doubles up to this size.
		/// </summary>
		private const int MaxHeaderBytes = 64 * 1024;

		private readonly List<ServicePrefix> prefixes = new List<ServicePrefix>();
		private readonly List<TcpListener> listeners = new List<TcpListener>();
		/// <summary>
		/// Replaced by a new sorted list on each registration and never changed in place, so
		/// ProcessAsync can walk it without taking the lock.
		/// </summary>
		private List<RequestHandlerAsync> handlers = new List<RequestHandlerAsync>();
		private RequestHandlerAsync defaultHandler;
		/// <summary>
		/// Marked volatile so that accept loops on other threads see the write made by Stop.
		/// </summary>
		private volatile bool running;

		public void AddPrefix(ServicePrefix prefix)
		{
			prefixes.Add(prefix);
		}

		public void RegisterHandler(RequestHandlerAsync handler)
		{
			if (handler == null)
			{
				return;
			}

			lock (prefixes)
			{
				// Drops any handler with the same path (ignoring case), adds the new one and sorts
				// longest path first; e.g. "/api/files/" is placed before "/api/".
				handlers = handlers.Where(h => !string.Equals(h.Path, handler.Path, StringComparison.OrdinalIgnoreCase))
					.Concat(new[] { handler }).OrderByDescending(h => h.Path.Length).ToList();
			}
		}

		public void SetDefaultHandler(RequestHandlerAsync handler)
		{
			// Used when no registered prefix matches.
			defaultHandler = handler;
		}

		/// <summary>Opens every prefix's listener; throws (with none left open) when one cannot be opened.</summary>
		public void Start()
		{
			lock (prefixes)
			{
				if (running)
				{
					return;
				}

				// Opening stops at the first failure; the listeners already opened are stopped and
				// the error is rethrown, so Start can be called again later.
				try
				{
					foreach (ServicePrefix prefix in prefixes)
					{
						var listener = new TcpListener(prefix.Address, prefix.Port);
						listener.Start();
						listeners.Add(listener);
					}
				}
				catch
				{
					StopListeners();
					throw;
				}

				running = true;
				for (int i = 0; i < listeners.Count; i++)
				{
					TcpListener listener = listeners[i];
					ServicePrefix prefix = prefixes[i];
					// Listeners and prefixes share indexes because both lists were filled in the
					// same order.
					Task.Run(() => AcceptAsync(listener, prefix));
				}
			}
		}

		public void Stop()
		{
			lock (prefixes)
			{
				// Clearing running before stopping lets accept loops that then fail on the stopped
				// listener exit instead of retrying.
				running = false;
				StopListeners();
			}
		}

		/// <summary>Runs after the session is resolved, before the handler.</summary>
		protected virtual void BeginRequest(HttpContext context)
		{
		}

		/// <summary>Runs after the handler (also when it failed).</summary>
		protected virtual Task EndRequestAsync(HttpContext context)
		{
			return Task.CompletedTask;
		}

		/// <summary>The request's session for a handler with Session = true; an Exception returned here is sent as the error response.</summary>
		public virtual Task<object> GetSessionAsync(HttpContext context, RequestHandlerAsync handler)
		{
			return Task.FromResult<object>(null);
		}

		private void StopListeners()
		{
			foreach (TcpListener listener in listeners)
			{
				listener.Stop();
			}

			listeners.Clear();
		}

		private async Task AcceptAsync(TcpListener listener, ServicePrefix prefix)
		{
			while (running)
			{
				TcpClient client;
				try
				{
					client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
				}
				catch (Exception)
				{
					lock (prefixes)
					{
						// An accept error ends the loop only when the server stopped or this
						// listener was removed; otherwise the next accept is tried.
						if (!running || !listeners.Contains(listener))
						{
							return;
						}
					}

					continue;
				}

				// Not awaited, so the loop accepts the next client while this one is served.
				_ = Task.Run(() => HandleConnectionAsync(client, prefix));
			}
		}

		private async Task HandleConnectionAsync(TcpClient client, ServicePrefix prefix)
		{
			Stream stream = null;
			try
			{
				client.NoDelay = true;
				// In milliseconds: a blocking read that gets no data within 30 seconds throws, and
				// the catch below ends the connection.
				client.ReceiveTimeout = 30000;
				stream = client.GetStream();
				if (prefix is ServiceSecurePrefix secure)
				{
					var ssl = new SslStream(stream, false);
					stream = ssl;
					// No client certificate is requested; a failed handshake throws into the catch
					// below.
					await ssl.AuthenticateAsServerAsync(secure.Certificate).ConfigureAwait(false);
				}

				HttpContext context = ReadRequest(stream, client, prefix);
				if (context != null)
				{
					await ProcessAsync(context).ConfigureAwait(false);
				}
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Debug, "HTTP connection failed.", e);
			}
			finally
			{
				// Closing the connection also ends any body that was streamed without a
				// Content-Length.
				stream?.Dispose();
				client.Dispose();
			}
		}

		private async Task ProcessAsync(HttpContext context)
		{
			HttpResponse response = context.Response;
			string path = context.Request.Path;
			// handlers is sorted longest first, so the first match is the longest prefix; e.g.
			// with "/" and "/api/" registered, "/api/x" goes to "/api/".
			RequestHandlerAsync handler = handlers.FirstOrDefault(h => path.StartsWith(h.Path, StringComparison.OrdinalIgnoreCase)) ?? defaultHandler;

			if (handler == null)
			{
				WriteError(response, new RestException(HttpStatusCode.NotFound, "NotFound", "Not found: " + path));
			}
			else
			{
				object session = null;
				if (handler.Session)
				{
					try
					{
						session = await GetSessionAsync(context, handler).ConfigureAwait(false);
					}
					catch (Exception e)
					{
						// A thrown exception is treated like a returned one and sent as the error
						// response, and the handler does not run.
						session = e;
					}
				}

				if (session is Exception error)
				{
					WriteError(response, error);
				}
				else
				{
					context.Session = session;
					try
					{
						BeginRequest(context);
						await handler.InvokeAsync(context).ConfigureAwait(false);
					}
					catch (Exception e)
					{
						LogManager.Write(LogLevel.Error, "HTTP request " + context.Request.Method + " " + context.Request.RawUrl + " failed.", e);
						// Once the headers are out the status can no longer change, so the error
						// is only logged and the response ends as it is.
						if (!response.HeadersSent)
						{
							WriteError(response, e);
						}
					}
					finally
					{
						// Runs on success and on failure alike, before Complete sends any buffered
						// body.
						await EndRequestAsync(context).ConfigureAwait(false);
					}
				}
			}

			// Every path through this method reaches this call, so buffered answers, including
			// errors and empty 404s, get their headers and body.
			response.Complete();
		}

		/// <summary>An error response: the status of a RestException/GaldezoException (else 500) and JSON {"code" (the RestException's, else the status name), "message"}.</summary>
		private static void WriteError(HttpResponse response, Exception error)
		{
			var rest = error as RestException;
			// Discards body bytes a failing handler already buffered, so the JSON is not appended
			// to them.
			response.Clear();
			// E.g. a RestBadRequestException gives 400 with code "BadRequest", while a plain
			// exception gives 500 with code "InternalServerError".
			response.StatusCode = rest?.StatusCode ?? (error as GaldezoException)?.StatusCode ?? HttpStatusCode.InternalServerError;
			response.ContentType = "application/json";
			byte[] body = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(
				new { code = rest?.Code ?? response.StatusCode.ToString(), message = error.Message }));
			response.OutputStream.Write(body, 0, body.Length);
		}

		/// <summary>Reads the request line and headers; null when the connection closed or sent no valid request.</summary>
		private static HttpContext ReadRequest(Stream stream, TcpClient client, ServicePrefix prefix)
		{
			byte[] buffer = new byte[8192];
			int filled = 0, end;
			while ((end = IndexOfHeaderEnd(buffer, filled)) < 0)
			{
				if (filled == buffer.Length)
				{
					if (buffer.Length >= MaxHeaderBytes)
					{
						return null;
					}

					// The buffer grows through 8, 16, 32 and 64 KiB; a full 64 KiB buffer that
					// still lacks the blank line drops the request.
					Array.Resize(ref buffer, buffer.Length * 2);
				}

				int read = stream.Read(buffer, filled, buffer.Length - filled);
				if (read <= 0)
				{
					return null;
				}

				filled += read;
			}

			// end is the index of the CRLF CRLF, so this text holds the request line and headers
			// without the blank line.
			string[] lines = Encoding.UTF8.GetString(buffer, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
			string[] requestLine = lines[0].Split(' ');
			// The line must be exactly method, target and version separated by single spaces;
			// anything else returns null, and the connection closes with no response.
			if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/", StringComparison.Ordinal))
			{
				return null;
			}

			var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			for (int i = 1; i < lines.Length; i++)
			{
				int colon = lines[i].IndexOf(':');
				// colon > 0 skips lines without a name; a repeated header name adds another value
				// under the same key.
				if (colon > 0)
				{
					headers.Add(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
				}
			}

			bool secure = prefix is ServiceSecurePrefix;
			string target = requestLine[1];
			string host = headers["Host"] ?? prefix.Address + ":" + prefix.Port;
			Uri url = null;
			// An origin-form target such as "/a?b=1" is joined to the scheme and the Host header,
			// and an absolute target is parsed as it is. If the Host value does not form a valid
			// URI, the listener address and port are used instead.
			if ((target.StartsWith("/", StringComparison.Ordinal) || !Uri.TryCreate(target, UriKind.Absolute, out url)) &&
				!Uri.TryCreate((secure ? "https://" : "http://") + host + target, UriKind.Absolute, out url) &&
				!Uri.TryCreate((secure ? "https://" : "http://") + prefix.Address + ":" + prefix.Port + target, UriKind.Absolute, out url))
			{
				return null;
			}

			string method = requestLine[0].ToUpperInvariant();
			Stream body;
			if (string.Equals(headers["Transfer-Encoding"], "chunked", StringComparison.OrdinalIgnoreCase))
			{
				// Bytes after the blank line that were already read become the start of the body;
				// e.g. end 100 with 150 bytes read leaves 46 pending bytes.
				body = new RequestStream(buffer, end + 4, filled - end - 4, stream, -1);
			}
			else
			{
				// A missing or unparsable Content-Length leaves length at 0, which gives an empty
				// body.
				long.TryParse(headers["Content-Length"], out long length);
				body = new RequestStream(buffer, end + 4, filled - end - 4, stream, length);
			}

			if (string.Equals(headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
			{
				byte[] go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
				// Sent before the handler runs, so a client waiting for permission starts sending
				// the body.
				stream.Write(go, 0, go.Length);
			}

			var request = new HttpRequest(method, url, target, headers, body, client.Client.RemoteEndPoint as IPEndPoint, secure);
			return new HttpContext(request, new HttpResponse(stream, method == "HEAD"));
		}

		private static int IndexOfHeaderEnd(byte[] buffer, int count)
		{
			// The scan starts from the beginning on every call; i + 3 < count keeps all four
			// compared bytes inside the filled part.
			for (int i = 0; i + 3 < count; i++)
			{
				if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
				{
					return i;
				}
			}

			return -1;
		}
	}
}
