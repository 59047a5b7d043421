/*
 * Buffers a response body in memory and decides when the status line and headers go out. While the
 * body stays within 64 KiB nothing is sent until Complete, which then writes the headers with the
 * exact Content-Length, followed by the buffer. Once a write pushes the buffer past that limit,
 * the headers go out with the response's ContentLength64 (omitted when it is -1), the buffer is
 * written, and later writes go straight to the connection. HEAD responses only count the bytes
 * written. Every response carries Connection: close.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.WebServer
{
	/// <summary>
	/// The response body: buffered up to <see cref="BufferLimit"/> so small answers get a Content-Length,
	/// then streamed (ended by closing the connection). A HEAD response sends the headers only.
	/// </summary>
	internal sealed class ResponseStream : Stream
	{
		private const int BufferLimit = 64 * 1024;

		private readonly HttpResponse response;
		private readonly Stream connection;
		private readonly bool head;
		private MemoryStream buffer = new MemoryStream();
		/// <summary>
		/// Bytes written to a HEAD response, used as its Content-Length when the handler set none.
		/// </summary>
		private long discarded;

		internal ResponseStream(HttpResponse response, Stream connection, bool head)
		{
			this.response = response;
			this.connection = connection;
			this.head = head;
		}

		internal bool HeadersSent { get; private set; }

		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		public override void Write(byte[] data, int offset, int count)
		{
			if (head)
			{
				discarded += count;
			}
			else if (HeadersSent)
			{
				connection.Write(data, offset, count);
			}
			else
			{
				buffer.Write(data, offset, count);
				// Triggers only past the limit: 65,537 buffered bytes switch to streaming, 65,536
				// do not.
				if (buffer.Length > BufferLimit)
				{
					SendHeaders(response.ContentLength64);
					buffer.WriteTo(connection);
					// Null marks the streaming state; HeadersSent guards the later writes, and
					// Clear uses a null check.
					buffer = null;
				}
			}
		}

		public override Task WriteAsync(byte[] data, int offset, int count, CancellationToken cancellationToken)
		{
			// Only the streaming state writes asynchronously; buffering and HEAD counting run
			// synchronously and return a finished task.
			if (HeadersSent && !head)
			{
				return connection.WriteAsync(data, offset, count, cancellationToken);
			}

			Write(data, offset, count);
			return Task.CompletedTask;
		}

		public override void Flush()
		{
		}

		internal void Clear()
		{
			buffer?.SetLength(0);
			discarded = 0;
		}

		/// <summary>Ends the response: sends the headers if still pending, then what is buffered.</summary>
		internal void Complete()
		{
			if (HeadersSent)
			{
				connection.Flush();
				return;
			}

			// For HEAD, a handler that set ContentLength64 = 500 gets 500, and one that set
			// nothing but wrote 120 bytes gets 120.
			long length = head ? (response.ContentLength64 >= 0 ? response.ContentLength64 : discarded) : buffer.Length;
			SendHeaders(length);
			if (!head)
			{
				buffer.WriteTo(connection);
			}

			connection.Flush();
		}

		private void SendHeaders(long length)
		{
			int code = (int)response.StatusCode;
			// Splits the enum name at camel-case boundaries, e.g. NotFound becomes "Not Found". A
			// status with no enum name prints as digits, which the next line replaces with
			// "Status".
			string reason = Regex.Replace(response.StatusCode.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
			var sb = new StringBuilder();
			sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(char.IsDigit(reason[0]) ? "Status" : reason).Append("\r\n");
			sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
			if (!string.IsNullOrEmpty(response.ContentType))
			{
				sb.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
			}

			// 204 and 304 responses get no Content-Length, even when the buffered length is 0.
			if (length >= 0 && code != 204 && code != 304)
			{
				sb.Append("Content-Length: ").Append(length).Append("\r\n");
			}

			sb.Append("Connection: close\r\n");
			foreach (string name in response.Headers.AllKeys)
			{
				sb.Append(name).Append(": ").Append(response.Headers[name]).Append("\r\n");
			}

			sb.Append("\r\n");
			byte[] bytes = Encoding.ASCII.GetBytes(sb.ToString());
			connection.Write(bytes, 0, bytes.Length);
			HeadersSent = true;
		}

		public override int Read(byte[] data, int offset, int count) => throw new NotSupportedException();
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
	}
}
