/*
 * Start opens the listener and a background thread that accepts connections one at a time. Each
 * connection is wrapped in an AcceptedClient with a fresh service, the current Timeout and the
 * registered error types, and it stays listed in Clients until its Disconnected event. Stop clears
 * _listener, which tells the loop to exit, and then disconnects each listed client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Logger;

namespace Galdezo.Json.Rpc.Servers
{
	/// <summary>Listens on a TCP end point; each accepted connection becomes an <see cref="RpcTcpClient"/> served by its own service from the factory.</summary>
	public class RpcTcpServer
	{
		private readonly IPEndPoint _endPoint;
		private readonly Func<RpcService> _serviceFactory;
		private readonly Dictionary<int, Type> _errorTypes = new Dictionary<int, Type>();
		private readonly List<RpcClient> _clients = new List<RpcClient>();
		private TcpListener _listener;
		private Thread _thread;

		/// <summary>Raised (sender = the new <see cref="RpcClient"/>) before its first message is read.</summary>
		public event EventHandler ClientConnected;

		/// <summary>Raised (sender = the <see cref="RpcClient"/>) when a connection ends.</summary>
		public event EventHandler ClientDisconnected;

		/// <summary>
		/// The value is copied to each client when it is accepted; later changes leave existing
		/// clients as they are.
		/// </summary>
		public int Timeout { get; set; } = -1;

		public IPEndPoint EndPoint => _endPoint;

		public RpcTcpServer(IPAddress address, int port, Func<RpcService> serviceFactory)
		{
			_endPoint = new IPEndPoint(address, port);
			_serviceFactory = serviceFactory;
		}

		public IList<RpcClient> Clients
		{
			get
			{
				// Returns a snapshot copy, so callers can enumerate it while clients come and go.
				lock (_clients)
					return _clients.ToArray();
			}
		}

		public void RegisterError(int code, Type type)
		{
			// Codes registered here reach only clients accepted afterward.
			lock (_errorTypes)
				_errorTypes[code] = type;
		}

		public void Start()
		{
			_listener = new TcpListener(_endPoint);
			_listener.Start();
			_thread = new Thread(AcceptLoop) { IsBackground = true, Name = "RPC listener " + _endPoint };
			_thread.Start(_listener);
		}

		public void Stop()
		{
			var listener = _listener;
			// _listener is cleared before Stop so that the accept loop treats the resulting
			// exception as a requested stop and logs no warning.
			_listener = null;
			try
			{
				listener?.Stop();
			}
			catch
			{
			}
			foreach (var client in Clients)
				client.Disconnect();
		}

		private void AcceptLoop(object state)
		{
			var listener = (TcpListener)state;
			// The loop ends when Stop clears _listener or a later Start replaces it.
			while (_listener == listener)
			{
				TcpClient tcp;
				try
				{
					tcp = listener.AcceptTcpClient();
				}
				catch (Exception e)
				{
					if (_listener == listener)
						LogManager.Write(LogLevel.Warning, "RPC listener on {0} stopped accepting: {1}", _endPoint, e.Message);
					return;
				}
				try
				{
					// A failure while setting up one connection closes that socket, and the loop
					// keeps accepting.
					Accept(tcp);
				}
				catch (Exception e)
				{
					LogManager.Write(LogLevel.Error, "RPC connection from {0} failed: {1}", tcp.Client?.RemoteEndPoint, e.ToString());
					tcp.Close();
				}
			}
		}

		private void Accept(TcpClient tcp)
		{
			tcp.NoDelay = true;
			var service = _serviceFactory();
			// Attach only after the handlers are in place: the connection can close at once.
			var client = new AcceptedClient(tcp, service, this);
			client.Timeout = Timeout;
			lock (_errorTypes)
				foreach (var entry in _errorTypes)
					client.RegisterError(entry.Key, entry.Value);
			lock (_clients)
				_clients.Add(client);
			client.Disconnected += (sender, e) =>
			{
				lock (_clients)
					_clients.Remove(client);
				ClientDisconnected?.Invoke(client, EventArgs.Empty);
			};
			ClientConnected?.Invoke(client, EventArgs.Empty);
			client.Start();
		}

		private sealed class AcceptedClient : RpcTcpClient
		{
			private readonly TcpClient _accepted;

			/// <summary>
			/// The base client is built from the accepted socket's remote address and port.
			/// </summary>
			public AcceptedClient(TcpClient tcp, RpcService service, RpcTcpServer server) : base(((IPEndPoint)tcp.Client.RemoteEndPoint).Address, ((IPEndPoint)tcp.Client.RemoteEndPoint).Port, service)
			{
				_accepted = tcp;
			}

			public void Start()
			{
				AttachAccepted(_accepted);
			}

			/// <summary>
			/// An accepted client cannot dial; Connect does nothing while connected and throws
			/// otherwise.
			/// </summary>
			public override void Connect(int timeout)
			{
				if (!IsConnected)
					throw new InvalidOperationException("An accepted connection cannot be dialled again");
			}
		}
	}
}
