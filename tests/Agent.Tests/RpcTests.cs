using System;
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
				throw deploy ? new DeployException("deploy failed") : new InvalidOperationException("other failure");
			}

			// Calls back the end that called it (both directions on one connection).
			[RpcMethod(Name = "back")]
			public string Back(string text) => Remote.Request<string>("echo", text + "!", 0);
		}

		private readonly RpcTcpServer server;
		private readonly RpcTcpClient client;
		private readonly Echo local = new Echo();

		public RpcTests()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			server = new RpcTcpServer(IPAddress.Loopback, port, () => new Echo());
			server.RegisterError(-20000, typeof(DeployException));
			server.Start();
			client = new RpcTcpClient(IPAddress.Loopback, port, local) { Timeout = 10000 };
			client.RegisterError(-20000, typeof(DeployException));
			client.Connect(5000);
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
			Task<string> slow = Task.Run(() => client.Request<string>("echo", "slow", 500));
			Thread.Sleep(100);
			Assert.Equal("fast", client.Request<string>("echo", "fast", 0));
			Assert.False(slow.IsCompleted);
			Assert.Equal("slow", await slow);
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
			Assert.Equal(RpcException.ConnectionClosed, Assert.Throws<RpcException>(() => waiting.GetAwaiter().GetResult()).Code);
			Assert.True(disconnected.Wait(5000));
			Assert.Equal(RpcException.ConnectionClosed, Assert.Throws<RpcException>(() => client.Request<string>("echo", "x", 0)).Code);
		}
	}
}
