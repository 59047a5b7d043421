using System;

namespace Galdezo.Agent.BLL
{
	/// <summary>Whether a package has on-demand file actions: not decided yet (MIXED), none, or some.</summary>
	internal enum ON_DEMAND
	{
		MIXED,
		DISABLED,
		ENABLED
	}

	/// <summary>Which action-set frequencies a package's history lets run: always, once per device, once per user.</summary>
	[Flags]
	internal enum ExecutionFlags
	{
		MATCH_ALWAYS = 1,
		MATCH_DEVICE = 2,
		MATCH_USER = 4
	}
}
