/*
 * Each call takes a fresh id, parks a Pending under it and blocks until the reader thread finds a
 * response with that id. Requests from the remote end are served on the thread pool through
 * Service and answered through the same locked writer. Attach must run before any Send can
 * succeed. Close, reached from Disconnect or from the end of the read loop, fails every waiting
 * request and raises Disconnected once. Registered error codes translate exceptions both ways.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Json.Rpc.Data;
using Galdezo.Logger;
using N = Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galdezo.Json.Rpc
{
	/// <summary>
	/// One JSON-RPC connection, usable in both directions: <see cref="Request{T}"/>/<see cref="Notify"/> call the remote end,
	/// and requests arriving from the remote end are served by <see cref="Service"/>. Messages are JSON objects, one per line.
	/// </summary>
	public abstract class RpcClient
	{
		/// <summary>Parameters and results go through the shared JSON layer (Galdezo's attributes, default contract).</summary>
		internal static readonly N.JsonSerializer Serializer = Galdezo.Json.JsonSerializer.Serializer(null);

		/// <summary>
		/// Keyed by request id; Call removes its entry in a finally block, so entries are removed
		/// whether the call is answered, times out or fails to send.
		/// </summary>
		private readonly ConcurrentDictionary<long, Pending> _pending = new ConcurrentDictionary<long, Pending>();
		private readonly Dictionary<int, Type> _errorTypes = new Dictionary<int, Type>();
		/// <summary>
		/// Guards _stream, _writer and _connected together, so Send never writes to a writer that
		/// Close has detached, and lines from concurrent senders never interleave.
		/// </summary>
		private readonly object _writeLock = new object();
		/// <summary>
		/// Starts at 0, so Interlocked.Increment hands out 1 as the first id.
		/// </summary>
		private long _nextId;
		private Stream _stream;
		private StreamWriter _writer;
		private volatile bool _connected;

		public RpcService Service { get; }

		/// <summary>Milliseconds a request waits for its answer; -1 waits without limit.</summary>
		public int Timeout { get; set; } = -1;

		public bool IsConnected => _connected;

		public event EventHandler Connected;
		public event EventHandler Disconnected;

		protected RpcClient(RpcService service)
		{
			Service = service;
			// The service is given this connection as its Remote.
			if (service != null)
				service.Remote = this;
		}

		public abstract void Connect(int timeout);

		public virtual void Disconnect()
		{
			Close();
		}

		/// <summary>Maps an error code to an exception type, both ways: thrown exceptions of the type travel as the code, and the code is raised as the type.</summary>
		public void RegisterError(int code, Type type)
		{
			lock (_errorTypes)
				_errorTypes[code] = type;
		}

		public T Request<T>(string method, params object[] args)
		{
			var result = Call(method, args);
			// A missing or JSON null result yields default(T), for example 0 for int, instead of a
			// conversion error.
			return result == null || result.Type == JTokenType.Null ? default(T) : result.ToObject<T>(Serializer);
		}

		public void Notify(string method, params object[] args)
		{
			// Sent without an ID, so nothing here waits for an answer.
			Send(new RpcMessage { Method = method, Params = ToParams(args) });
		}

		private JToken Call(string method, object[] args)
		{
			var id = Interlocked.Increment(ref _nextId);
			var pending = new Pending();
			// Registered before sending, so a response that arrives before Wait starts still finds
			// its entry.
			_pending[id] = pending;
			try
			{
				Send(new RpcMessage { Method = method, Params = ToParams(args), ID = id });
				// Close also sets Done, with a ConnectionClosed error, so a lost connection ends
				// even a wait of -1.
				if (!pending.Done.Wait(Timeout))
					throw new TimeoutException(string.Format("RPC request '{0}' timed out after {1} ms", method, Timeout));
			}
			finally
			{
				_pending.TryRemove(id, out _);
			}
			if (pending.Error != null)
				throw ToException(pending.Error);
			return pending.Result;
		}

		private static JArray ToParams(object[] args)
		{
			var array = new JArray();
			if (args != null)
				foreach (var arg in args)
					array.Add(arg == null ? JValue.CreateNull() : JToken.FromObject(arg, Serializer));
			return array;
		}

		private void Send(RpcMessage message)
		{
			// Serialized before taking the lock, so other senders are not held up by
			// serialization.
			var line = N.JsonConvert.SerializeObject(message, N.Formatting.None);
			lock (_writeLock)
			{
				if (!_connected || _writer == null)
					throw new RpcException(RpcException.ConnectionClosed, "Not connected");
				try
				{
					_writer.Write(line);
					_writer.Write('\n');
					_writer.Flush();
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException)
				{
					throw new RpcException(RpcException.ConnectionClosed, "Connection lost: " + e.Message);
				}
			}
		}

		private Exception ToException(RpcError error)
		{
			Type type;
			lock (_errorTypes)
				_errorTypes.TryGetValue(error.Code, out type);
			if (type != null)
			{
				try
				{
					// A string constructor is preferred so that the remote message survives; if
					// construction throws, the code falls back to RpcException.
					if (type.GetConstructor(new[] { typeof(string) }) != null)
						return (Exception)Activator.CreateInstance(type, error.Message);
					return (Exception)Activator.CreateInstance(type);
				}
				catch
				{
				}
			}
			return new RpcException(error.Code, error.Message);
		}

		private RpcError ToError(Exception e)
		{
			if (e is RpcException rpc)
				return new RpcError { Code = rpc.Code, Message = rpc.Message };
			int? code = null;
			lock (_errorTypes)
			{
				// The most derived registered type wins whatever the iteration order. With 1
				// mapped to IOException and 2 to FileNotFoundException, a FileNotFoundException
				// gets 2, because code moves only to a type that the current one is assignable
				// from.
				foreach (var entry in _errorTypes)
					if (entry.Value.IsInstanceOfType(e) && (code == null || _errorTypes[code.Value].IsAssignableFrom(entry.Value)))
						code = entry.Key;
			}
			// Unregistered exceptions travel as ServerError, with the exception's type name in
			// Data.
			return new RpcError { Code = code ?? RpcException.ServerError, Message = e.Message, Data = e.GetType().FullName };
		}

		/// <summary>Starts serving an open stream: reads messages until it ends, then raises <see cref="Disconnected"/>.</summary>
		protected void Attach(Stream stream)
		{
			lock (_writeLock)
			{
				_stream = stream;
				// UTF8Encoding(false) writes no byte order mark, which would otherwise prefix the
				// first line.
				_writer = new StreamWriter(stream, new UTF8Encoding(false));
				_connected = true;
			}
			// A background thread, so an open connection does not keep the process alive.
			var reader = new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = "RPC reader" };
			reader.Start();
		}

		protected void OnConnected()
		{
			Connected?.Invoke(this, EventArgs.Empty);
		}

		private void ReadLoop(Stream stream)
		{
			try
			{
				using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						if (line.Trim().Length > 0)
							Receive(line);
					}
				}
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Debug, "RPC connection read ended: {0}", e.Message);
			}
			// Passing the stream means a reader left over from an earlier connection cannot close
			// a stream attached since.
			Close(stream);
		}

		private void Receive(string line)
		{
			RpcMessage message;
			try
			{
				message = N.JsonConvert.DeserializeObject<RpcMessage>(line);
				if (message == null)
					throw new N.JsonException("empty message");
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Warning, "RPC: invalid message received: {0}", e.Message);
				// Sent without an ID, since the id could not be read.
				TrySend(new RpcMessage { Error = new RpcError { Code = RpcException.ParseError, Message = "Parse error: " + e.Message } });
				return;
			}
			if (message.IsRequest)
			{
				// Serving off the reader thread keeps responses flowing while a method runs,
				// including responses to requests the method itself makes.
				Task.Run(() => Serve(message));
			}
			else if (message.ID.HasValue && _pending.TryGetValue(message.ID.Value, out var pending))
			{
				pending.Result = message.Result;
				pending.Error = message.Error;
				pending.Done.Set();
			}
			else if (message.Error != null)
			{
				LogManager.Write(LogLevel.Warning, "RPC: error received from remote end: {0} {1}", message.Error.Code, message.Error.Message);
			}
		}

		private void Serve(RpcMessage request)
		{
			var response = new RpcMessage { ID = request.ID };
			try
			{
				var method = Service?.FindMethod(request.Method);
				if (method == null)
					throw new RpcException(RpcException.MethodNotFound, string.Format("Method '{0}' not found", request.Method));
				var result = Service.Invoke(method, request.Params);
				response.Result = result == null ? JValue.CreateNull() : JToken.FromObject(result, Serializer);
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Debug, "RPC method '{0}' failed: {1}", request.Method, e.ToString());
				response.Error = ToError(e);
			}
			// A notification gets no response, even when its method fails.
			if (request.ID.HasValue)
				TrySend(response);
		}

		private void TrySend(RpcMessage message)
		{
			try
			{
				Send(message);
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Debug, "RPC: could not send answer: {0}", e.Message);
			}
		}

		/// <summary>Closes the connection (only when it still reads <paramref name="current"/>, if given), fails the waiting requests and raises <see cref="Disconnected"/> once.</summary>
		protected void Close(Stream current = null)
		{
			Stream stream;
			lock (_writeLock)
			{
				if (!_connected || current != null && current != _stream)
					return;
				_connected = false;
				stream = _stream;
				_stream = null;
				_writer = null;
			}
			try
			{
				stream?.Dispose();
			}
			catch
			{
			}
			OnClosed();
			foreach (var pending in _pending.Values)
			{
				// Requests that were already answered keep their result.
				if (pending.Done.IsSet)
					continue;
				pending.Error = new RpcError { Code = RpcException.ConnectionClosed, Message = "Connection closed" };
				pending.Done.Set();
			}
			try
			{
				// Handler exceptions are logged so that they do not escape the reader thread.
				Disconnected?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Error, "RPC Disconnected handler failed: {0}", e.ToString());
			}
		}

		protected virtual void OnClosed()
		{
		}

		private sealed class Pending
		{
			public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
			public JToken Result;
			public RpcError Error;
		}
	}
}
