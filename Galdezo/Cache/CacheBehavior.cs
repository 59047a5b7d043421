using System;

namespace Galdezo.Cache
{
	/// <summary>Whether a lookup may answer from what is already held in memory.</summary>
	public enum CacheBehavior
	{
		UseCache,
		IgnoreCache
	}

	/// <summary>What a lookup may do with the cache: read from it, store into it, or both.</summary>
	[Flags]
	public enum CacheAccess
	{
		None = 0,
		Read = 1,
		Write = 2,
		ReadWrite = Read | Write
	}
}
