using System;
using System.Threading;

namespace Galdezo.Agent
{
	// Makes a context the current one of the running request or loop pass (also across awaits) until disposed.
	public sealed class EnvironmentScope : IDisposable
	{
		private static readonly AsyncLocal<ZoneContext> current = new AsyncLocal<ZoneContext>();
		private readonly ZoneContext previous;
		private bool disposed;

		public EnvironmentScope(ZoneContext context)
		{
			previous = current.Value;
			current.Value = context;
		}

		public void Dispose()
		{
			if (!disposed)
			{
				disposed = true;
				current.Value = previous;
			}
		}
	}
}
