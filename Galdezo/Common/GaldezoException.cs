using System;
using System.Net;

namespace Galdezo.Common
{
	/// <summary>A failure the product reports to its caller (an HTTP request gets <see cref="StatusCode"/>).</summary>
	public class GaldezoException : Exception
	{
		public GaldezoException()
		{
		}

		public GaldezoException(string message) : base(message)
		{
		}

		public GaldezoException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public GaldezoException(HttpStatusCode statusCode, string message) : base(message)
		{
			StatusCode = statusCode;
		}

		public HttpStatusCode StatusCode { get; } = HttpStatusCode.InternalServerError;
	}
}
