/*
 * Presents a request body as a read-only stream. Bytes already read together with the headers are
 * handed out first, then more are read from the connection. A fixed length stops reads once that
 * many bytes are delivered. A negative length switches to chunked decoding: each chunk's
 * hexadecimal size line is parsed before its data, and the zero-size chunk ends the body.
 */
using System;
using System.IO;
using System.Text;

namespace Galdezo.WebServer
{
	/// <summary>The request body: the bytes read past the headers, then the connection, up to Content-Length (or chunked).</summary>
	internal sealed class RequestStream : Stream
	{
		private readonly byte[] pending;
		private int offset;
		private int count;
		private readonly Stream connection;
		private readonly bool chunked;
		private long remaining;

		internal RequestStream(byte[] pending, int offset, int count, Stream connection, long length)
		{
			this.pending = pending;
			this.offset = offset;
			this.count = count;
			this.connection = connection;
			chunked = length < 0;
			// remaining counts the bytes left in the current chunk or in the whole body; in
			// chunked mode 0 means a size line is due, and -1 means the last chunk was read.
			remaining = chunked ? 0 : length;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		public override int Read(byte[] data, int index, int size)
		{
			if (remaining == 0 && chunked)
			{
				string line = ReadLine();
				if (line.Length == 0)
				{
					// A chunk's data is followed by a bare CRLF before the next size line, so one
					// empty line is skipped.
					line = ReadLine();
				}

				int semicolon = line.IndexOf(';');
				// Extensions after ';' are dropped, e.g. "1a;x=y" gives 26 bytes; text that is not
				// hexadecimal makes Convert throw.
				remaining = Convert.ToInt64(semicolon < 0 ? line.Trim() : line.Substring(0, semicolon).Trim(), 16);
				if (remaining == 0)
				{
					// Consumes trailer lines up to the blank line that ends the body.
					while (ReadLine().Length > 0)
					{
					}

					remaining = -1;
				}
			}

			if (remaining <= 0 || size == 0)
			{
				return 0;
			}

			int read = ReadRaw(data, index, (int)Math.Min(size, remaining));
			remaining -= read;
			return read;
		}

		private int ReadRaw(byte[] data, int index, int size)
		{
			if (count > 0)
			{
				int n = Math.Min(size, count);
				Buffer.BlockCopy(pending, offset, data, index, n);
				offset += n;
				count -= n;
				return n;
			}

			int read = connection.Read(data, index, size);
			if (read <= 0)
			{
				// A connection that closes before the announced length throws instead of returning
				// 0, so a short body is not taken as complete.
				throw new EndOfStreamException();
			}

			return read;
		}

		private string ReadLine()
		{
			var sb = new StringBuilder();
			byte[] one = new byte[1];
			// ReadRaw returns one byte or throws, so the loop ends only at LF; CR bytes are
			// dropped and each byte becomes one char.
			while (ReadRaw(one, 0, 1) == 1 && one[0] != '\n')
			{
				if (one[0] != '\r')
				{
					sb.Append((char)one[0]);
				}
			}

			return sb.ToString();
		}

		public override void Flush()
		{
		}

		public override void Write(byte[] data, int index, int size) => throw new NotSupportedException();
		public override long Seek(long position, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
	}
}
