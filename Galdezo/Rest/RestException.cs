/*
 * An exception that carries an HTTP status and a short error code alongside its message, plus a
 * subclass that fixes status 400 and code "BadRequest".
 */
using System;
using System.Net;

namespace Galdezo.Rest
{
    /// <summary>An error sent as JSON {"code", "message"} with the HTTP status <see cref="StatusCode"/>.</summary>
    public class RestException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public string Code { get; }

        /// <summary>
        /// Code is stored as given; when it is null, the error writer in Service falls back to the
        /// status name.
        /// </summary>
        public RestException(HttpStatusCode statusCode, string code, string message) : base(message)
        {
            StatusCode = statusCode;
            Code = code;
        }

        public RestException(HttpStatusCode statusCode, string code, string message, Exception innerException) : base(message, innerException)
        {
            StatusCode = statusCode;
            Code = code;
        }
    }

    /// <summary>
    /// Shortcut for a 400 error where only the message varies.
    /// </summary>
    public class RestBadRequestException : RestException
    {
        public RestBadRequestException(string message) : base(HttpStatusCode.BadRequest, "BadRequest", message)
        {
        }
    }
}
