/*
 * Runs the JSON-RPC client and server against each other over loopback. The constructor finds a
 * free port by opening a listener on port 0, then starts a server that builds a new Echo for each
 * accepted connection. It also connects a client whose own Echo answers the calls made back to it.
 * xUnit builds the class anew for every test, so each test gets a fresh connected pair, which
 * Dispose closes client first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Deploy;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Json.Rpc.Servers;
using Xunit;

namespace Agent.Tests
{
	/// <summary>The rules of Galdezo.Json.Rpc the user host link rests on, on a loopback listener of its own.</summary>
	public class RpcTests : IDisposable
	{
		/// <summary>
		/// The service used at both ends; Noted and Note let a test see on the server side that a
		/// notification ran.
		/// </summary>
		private sealed class Echo : RpcService
		{
			public readonly ManualResetEventSlim Noted = new ManualResetEventSlim();
			public string Note;

			[RpcMethod(Name = "echo")]
			public string Say(string text, int delay)
			{
				Thread.Sleep(delay);
				return text;
			}

			[RpcMethod(Name = "note")]
			public void Notice(string text)
			{
				Note = text;
				Noted.Set();
			}

			[RpcMethod(Name = "fail")]
			public void Fail(bool deploy)
			{
				// Only DeployException has a registered code, so deploy decides whether the caller
				// gets that typed exception or a generic RpcException with ServerError.
				throw deploy ? new DeployException("deploy failed") : new InvalidOperationException("other failure");
			}

			[RpcMethod(Name = "repeat")]
			public string Repeat(string text, int times = 2) => string.Concat(Enumerable.Repeat(text, times));

			// Calls back the end that called it (both directions on one connection).
			[RpcMethod(Name = "back")]
			public string Back(string text) => Remote.Request<string>("echo", text + "!", 0);
		}

		private readonly RpcTcpServer server;
		private readonly RpcTcpClient client;
		private readonly Echo local = new Echo();
		private readonly int port;

		public RpcTests()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			// The factory runs once per accepted connection; the notification test reaches that
			// instance through server.Clients[0].Service.
			server = new RpcTcpServer(IPAddress.Loopback, port, () => new Echo());
			server.RegisterError(-20000, typeof(DeployException));
			server.Start();
			client = new RpcTcpClient(IPAddress.Loopback, port, local) { Timeout = 10000 };
			// Both ends register -20000 for DeployException, which is what lets
			// ErrorCodesMapToExceptionTypes receive that type with its message.
			client.RegisterError(-20000, typeof(DeployException));
			client.Connect(5000);
			// Connect can return before the server lists the connection, so this waits up to 5 s;
			// SpinUntil just returns false on timeout.
			SpinWait.SpinUntil(() => server.Clients.Count > 0, 5000);
		}

		public void Dispose()
		{
			client.Disconnect();
			server.Stop();
		}

		[Fact]
		public async Task AnswersPairWithTheirRequestsInBothDirections()
		{
			// The slow echo sleeps 500 ms on the server and the fast one is sent 100 ms in. Fast
			// must come back while slow is still pending, so answers are matched by id, not by
			// order of sending.
			Task<string> slow = Task.Run(() => client.Request<string>("echo", "slow", 500));
			Thread.Sleep(100);
			Assert.Equal("fast", client.Request<string>("echo", "fast", 0));
			Assert.False(slow.IsCompleted);
			Assert.Equal("slow", await slow);
			// The server's Echo calls echo on the client with "x!" while the outer request waits,
			// both on the one connection.
			Assert.Equal("x!", client.Request<string>("back", "x"));
		}

		[Fact]
		public void NotificationRunsWithoutAnAnswer()
		{
			var remote = (Echo)server.Clients[0].Service;
			client.Notify("note", "hello");
			Assert.True(remote.Noted.Wait(5000));
			Assert.Equal("hello", remote.Note);
			Assert.Equal("after", client.Request<string>("echo", "after", 0)); // no stray answer took its place
		}

		[Fact]
		public void ParametersByNameTakeTheirDefaultsAndAnAnswerJustBeforeTheCloseIsKept()
		{
			// A hand-written request with params as an object: text binds by name and times falls
			// back to 2, giving "abab".
			using (var raw = new TcpClient("127.0.0.1", port))
			using (var writer = new StreamWriter(raw.GetStream()) { AutoFlush = true })
			{
				writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"repeat\",\"params\":{\"text\":\"ab\"}}");
				Assert.Contains("\"result\":\"abab\"", new StreamReader(raw.GetStream()).ReadLine());
			}

			// An end that answers and closes the connection at once: the answer still counts.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// The listener answers ten connections in turn with id 1, which must be the id the
			// fresh client gives its first request for "done" to be matched.
			Task.Run(() =>
			{
				for (int i = 1; i <= 10; i++)
					using (TcpClient tcp = listener.AcceptTcpClient())
					{
						new StreamReader(tcp.GetStream()).ReadLine();
						byte[] answer = System.Text.Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":\"done\"}\n");
						tcp.GetStream().Write(answer, 0, answer.Length);
					}
			});
			for (int i = 0; i < 10; i++)
			{
				var once = new RpcTcpClient(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, null) { Timeout = 10000 };
				once.Connect(5000);
				Assert.Equal("done", once.Request<string>("echo", "x", 0));
			}
			listener.Stop();
		}

		[Fact]
		public void ErrorCodesMapToExceptionTypes()
		{
			Assert.Equal("deploy failed", Assert.Throws<DeployException>(() => client.Request<object>("fail", true)).Message);
			RpcException other = Assert.Throws<RpcException>(() => client.Request<object>("fail", false));
			Assert.Equal((RpcException.ServerError, "other failure"), (other.Code, other.Message));
			Assert.Equal(RpcException.MethodNotFound, Assert.Throws<RpcException>(() => client.Request<object>("missing")).Code);
			Assert.Equal(RpcException.InvalidParams, Assert.Throws<RpcException>(() => client.Request<object>("echo", "x", "not a number")).Code);
		}

		[Fact]
		public void BrokenConnectionFailsWaitingAndLaterRequests()
		{
			var disconnected = new ManualResetEventSlim();
			client.Disconnected += (s, e) => disconnected.Set();
			Task<string> waiting = Task.Run(() => client.Request<string>("echo", "late", 3000));
			Thread.Sleep(300);
			server.Stop(); // closes the accepted end
			// GetResult rethrows the RpcException itself rather than wrapping it in an
			// AggregateException.
			Assert.Equal(RpcException.ConnectionClosed, Assert.Throws<RpcException>(() => waiting.GetAwaiter().GetResult()).Code);
			Assert.True(disconnected.Wait(5000));
			// Once Disconnected has fired, a new request fails with the same code.
			Assert.Equal(RpcException.ConnectionClosed, Assert.Throws<RpcException>(() => client.Request<string>("echo", "x", 0)).Code);
		}
	}
}
