using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galdezo.Logger;

namespace Galdezo.Json.Rpc.Clients
{
	/// <summary>An <see cref="RpcClient"/> over one TCP connection: either dialled to an address/port, or accepted by an <see cref="Servers.RpcTcpServer"/>.</summary>
	public class RpcTcpClient : RpcClient
	{
		private readonly IPEndPoint _endPoint;
		private TcpClient _tcp;
		/// <summary>
		/// Volatile because Disconnect sets it from another thread while Connect loops.
		/// </summary>
		private volatile bool _stopConnecting;

		/// <summary>The end point dialled, or the remote end point of an accepted connection.</summary>
		public IPEndPoint EndPoint => _endPoint;

		public RpcTcpClient(IPAddress address, int port, RpcService service) : base(service)
		{
			_endPoint = new IPEndPoint(address, port);
		}

		/// <summary>Serves a connection that a listener accepted.</summary>
		protected void AttachAccepted(TcpClient accepted)
		{
			_tcp = accepted;
			Attach(accepted.GetStream());
		}

		/// <summary>Dials the end point, retrying each second until it answers or <paramref name="timeout"/> ms have passed (-1: until it answers or <see cref="Disconnect"/> is called), then raises Connected.</summary>
		public override void Connect(int timeout)
		{
			if (IsConnected)
				return;
			_stopConnecting = false;
			var watch = Stopwatch.StartNew();
			var logged = false;
			while (true)
			{
				// A fresh TcpClient for each attempt, since a failed one is closed.
				var tcp = new TcpClient();
				try
				{
					tcp.Connect(_endPoint);
					tcp.NoDelay = true;
					_tcp = tcp;
					Attach(tcp.GetStream());
					break;
				}
				catch (SocketException e)
				{
					tcp.Close();
					// Only the first failure is logged, so waiting for a slow end point doesn't
					// flood the log.
					if (!logged)
						LogManager.Write(LogLevel.Debug, "Could not connect to {0} ({1}), retrying", _endPoint, e.Message);
					logged = true;
				}
				// A stop is only noticed between attempts, so an attempt already running finishes
				// first.
				if (_stopConnecting)
					return;
				if (timeout >= 0 && watch.ElapsedMilliseconds >= timeout)
					throw new TimeoutException(string.Format("Could not connect to {0} within {1} ms", _endPoint, timeout));
				// Sleeps a second, or less near the deadline (at least 1 ms). For example, a
				// timeout of 2500 waits about 1000, 1000 and then 500.
				Thread.Sleep(timeout >= 0 ? (int)Math.Max(1, Math.Min(1000, timeout - watch.ElapsedMilliseconds)) : 1000);
			}
			OnConnected();
		}

		public override void Disconnect()
		{
			_stopConnecting = true;
			base.Disconnect();
		}

		protected override void OnClosed()
		{
			try
			{
				// Close errors are ignored; the connection is being dropped anyway.
				_tcp?.Close();
			}
			catch
			{
			}
			_tcp = null;
		}
	}
}
