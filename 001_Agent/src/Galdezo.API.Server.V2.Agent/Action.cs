using System;
using Galdezo.Agent;

namespace Galdezo.API.Server.V2.Agent
{
	/// <summary>Actions whose context is the context manager: the zone server runs them.</summary>
	internal static class Action
	{
		internal class ExecuteRequest
		{
			public Guid actionId;
			public Guid? sessionId;
		}

		/// <summary>
		/// Hands the request to the zone's server as it stands, with no local checks.
		/// </summary>
		internal static void Execute(ZoneContext context, ExecuteRequest request)
		{
			context.ZoneInfo.Server.Execute(request);
		}
	}
}
