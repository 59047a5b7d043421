using System;

namespace Galdezo.API.Server.V2
{
	/// <summary>A failure reported with a zone fault code (also what a failed zone call throws).</summary>
	public class FaultException : Exception
	{
		public FaultCode Code { get; }

		public FaultException(FaultCode code, string message)
			: base(message)
		{
			Code = code;
		}
	}
}
