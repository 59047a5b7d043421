/*
 * Serves static files from a folder under a URL prefix. The request path below the prefix is
 * mapped into the folder, with index.html used for an empty or slash-ending path, and the MIME
 * type comes from the extension. HTML pages are read whole so that the SHA-256 hashes of their
 * inline scripts can be passed to the optional security callback, which may refuse the request
 * with a status code. Other files are streamed. OpenContent is virtual so that a subclass can
 * supply content from elsewhere.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Galdezo.WebServer.RequestSecurity;

namespace Galdezo.WebServer
{
	/// <summary>Serves the files of a folder below a URL path ("" or a folder → index.html).</summary>
	public class RequestContentHandler : RequestHandlerAsync
	{
		private const string IndexFile = "index.html";

		/// <summary>
		/// Matches script elements without a src attribute and captures each body lazily, so two
		/// scripts on one page give two matches; Singleline lets a body span lines.
		/// </summary>
		private static readonly Regex InlineScript = new Regex(@"<script(?![^>]*\bsrc\s*=)[^>]*>(.*?)</script>",
			RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

		private readonly string directory;
		private readonly Handler security;

		public RequestContentHandler(string urlPath, string directory, Handler security) : base(urlPath)
		{
			this.directory = directory;
			this.security = security;
			// Static files need no session, so the server skips GetSessionAsync for this handler.
			Session = false;
		}

		protected override async Task HandleRequestAsync(HttpContext context)
		{
			string relative = GetRelativePath(context);
			if (relative.Length == 0 || relative.EndsWith("/", StringComparison.Ordinal))
			{
				relative += IndexFile;
			}

			HttpResponse response = context.Response;
			using (Stream content = OpenContent(relative))
			{
				if (content == null)
				{
					response.StatusCode = HttpStatusCode.NotFound;
					// Leaves the body empty; the server's final Complete call still sends the 404
					// status line.
					return;
				}

				MimeType type = MimeTypes.GetMime(relative);
				byte[] html = null;
				Context delegated = new Context();
				if (type.Type == "text/html")
				{
					html = ReadAll(content);
					// Only HTML gets an HtmlContext; other types get a plain Context that tells
					// the callback nothing more.
					delegated = new HtmlContext { CspScriptSources = GetScriptHashes(html) };
				}

				if (security != null && !security(context, type, delegated, out HttpStatusCode code))
				{
					response.StatusCode = code;
					return;
				}

				response.ContentType = type.Type;
				if (html != null)
				{
					// The page length is known from the buffer; for HEAD, ResponseStream discards
					// the written bytes and still reports this length.
					response.ContentLength64 = html.Length;
					await response.OutputStream.WriteAsync(html, 0, html.Length).ConfigureAwait(false);
				}
				else
				{
					// For HEAD the copy is skipped, and ResponseStream sends this length as
					// Content-Length.
					response.ContentLength64 = content.Length;
					if (!context.Request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
					{
						await content.CopyToAsync(response.OutputStream).ConfigureAwait(false);
					}
				}
			}
		}

		/// <summary>The file at a relative path below the folder, or null.</summary>
		protected virtual Stream OpenContent(string relativePath)
		{
			if (directory == null)
			{
				return null;
			}

			string root = System.IO.Path.GetFullPath(directory).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
			string file = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relativePath.Replace('/', System.IO.Path.DirectorySeparatorChar)));
			// GetFullPath resolves ".." segments, so a path such as "../x.txt" lands outside root
			// and is refused. The trailing separator on root keeps a sibling folder such as "www2"
			// from matching a root of "www".
			if (!file.StartsWith(root, StringComparison.Ordinal))
			{
				return null;
			}

			if (Directory.Exists(file))
			{
				file = System.IO.Path.Combine(file, IndexFile);
			}

			// The sharing flags let the file be changed or deleted while it is served; the final
			// argument opens it for asynchronous I/O, as used by CopyToAsync.
			return File.Exists(file) ? new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true) : null;
		}

		private static byte[] ReadAll(Stream stream)
		{
			using (var memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				return memory.ToArray();
			}
		}

		/// <summary>'sha256-…' sources of the inline scripts, so a CSP can allow exactly them.</summary>
		private static string GetScriptHashes(byte[] html)
		{
			var sb = new StringBuilder();
			using (SHA256 sha = SHA256.Create())
			{
				foreach (Match match in InlineScript.Matches(Encoding.UTF8.GetString(html)))
				{
					if (match.Groups[1].Value.Trim().Length > 0)
					{
						byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(match.Groups[1].Value));
						// Hashes the untrimmed script body (whitespace-only bodies were skipped
						// above) and separates sources with spaces, e.g. "'sha256-A' 'sha256-B'".
						sb.Append(sb.Length > 0 ? " " : "").Append("'sha256-").Append(Convert.ToBase64String(hash)).Append('\'');
					}
				}
			}

			return sb.ToString();
		}
	}
}
