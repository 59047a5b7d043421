using System;

namespace Galdezo.Json.Rpc
{
	/// <summary>An error answered by the remote end (or a broken connection) whose code has no registered exception type.</summary>
	public class RpcException : Exception
	{
		public const int ParseError = -32700;
		public const int MethodNotFound = -32601;
		public const int InvalidParams = -32602;
		public const int ServerError = -32000;
		public const int ConnectionClosed = -32099;

		public int Code { get; }

		public RpcException(int code, string message) : base(message)
		{
			Code = code;
		}
	}
}
