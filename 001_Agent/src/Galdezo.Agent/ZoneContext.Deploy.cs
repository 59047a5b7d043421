using System;
using System.Collections.Generic;

namespace Galdezo.Agent
{
	public partial class ZoneContext
	{
		private readonly InstanceStatistic instances = new InstanceStatistic();

		/// <summary>The package operations running in this context.</summary>
		internal InstanceStatistic instanceStatistic
		{
			get { return instances; }
		}
	}

	/// <summary>
	/// Counts the running operations (distribute, install, unpack, launch, uninstall) of each package.
	/// </summary>
	internal sealed class InstanceStatistic
	{
		private readonly Dictionary<Guid, int> running = new Dictionary<Guid, int>();

		internal void Increment(BLL.Package package)
		{
			lock (running)
			{
				running.TryGetValue(package.ID, out int count);
				running[package.ID] = count + 1;
			}
		}

		internal void Decrement(BLL.Package package)
		{
			lock (running)
			{
				if (running.TryGetValue(package.ID, out int count))
				{
					if (count <= 1)
						running.Remove(package.ID);
					else
						running[package.ID] = count - 1;
				}
			}
		}
	}
}
