using System;
using System.IO;

namespace Galdezo.API.Server.V2
{
	/// <summary>The outcome of one content request: the stream to read when Result is Found.</summary>
	public class DownloadResponse
	{
		public RequestResult Result { get; }
		public string Filename { get; set; }
		public long Length { get; set; } = -1;
		public DateTime LastModified { get; set; }
		public Stream OutputStream { get; set; }

		public DownloadResponse(RequestResult result)
		{
			Result = result;
		}
	}
}
