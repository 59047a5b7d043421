/*
 * Tests the message that Program.ShowError prints for each error code, and ShellAPI's retry
 * behaviour with no agent and with an expired session. They run in the NoAgent collection, whose
 * fixture holds the same ports lock as AgentFixture, so no agent from another run starts
 * meanwhile. Tests that need port 5811 still call WaitForNoAgent first. Two tests then run an
 * HttpListener on that port that answers like the agent's API.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Galdezo.Rest;
using Galdezo.ShellAPI.Enums;
using Xunit;

namespace Desktop.Tests.ShellAPI
{
	// The message of each error code, and the retry rule (no agent; an expired session). No agent may run on 5811 here.
	[Collection("NoAgent")]
	public class ShellAPIErrorTests
	{
		/// <summary>
		/// Captures what ShowError writes to the console and restores the console in finally; the
		/// exit code that ShowError sets is reset to 0, so tests do not leak it.
		/// </summary>
		private static string Shown(Exception error)
		{
			TextWriter console = Console.Out;
			StringWriter text = new StringWriter();
			Console.SetOut(text);
			try
			{
				Program.ShowError(error);
			}
			finally
			{
				Console.SetOut(console);
				Environment.ExitCode = 0;
			}
			return text.ToString().TrimEnd();
		}

		[Theory]
		[InlineData(Codes.API_V3_OperationFailedException, Messages.OperationFailed)]
		[InlineData(Codes.API_V3_BindingNotFoundException, Messages.BindingNotFound)]
		[InlineData(Codes.API_V3_UninstallationFailedException, Messages.UninstallFailed)]
		[InlineData(Codes.API_V3_RepairFailedException, Messages.RepairFailed)]
		[InlineData(Codes.API_V3_InstallationFailedException, Messages.InstallFailed)]
		[InlineData(Codes.API_V3_LaunchFailedException, Messages.LaunchFailed)]
		public void EachCodeHasItsMessageWithTheReason(string code, string format)
		{
			// Each message is a format string whose placeholder receives the exception's reason.
			Assert.Equal(string.Format(format, "the reason"), Shown(new RestException(HttpStatusCode.InternalServerError, code, "the reason")));
		}

		[Fact]
		public void OtherCodesAndClientErrorsHaveTheGeneralMessages()
		{
			// A code without its own message uses the general API message with the code and
			// reason, and a WebException uses the client message with its text.
			Assert.Equal(string.Format(Messages.GaldezoAPIException, "PACKAGE_DISTRIBUTE_FAULT", "x"), Shown(new RestException(HttpStatusCode.InternalServerError, "PACKAGE_DISTRIBUTE_FAULT", "x")));
			Assert.Equal(string.Format(Messages.GaldezoClientException, "y"), Shown(new WebException("y")));
		}

		[Fact]
		public void ATaskThatFailsWithoutAResultClosesTheWindowWithAnError()
		{
			// The listener below binds port 5811, so any agent must be gone first.
			AgentFixture.WaitForNoAgent();
			string id = Guid.NewGuid().ToString();
			using (HttpListener listener = new HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:5811/api/");
				listener.Start();
				// Answers every request, whatever its path, with the same body: an object with the
				// ID and State Failed; disposing the listener makes GetContext throw, which ends
				// the loop.
				new Thread(() =>
				{
					try
					{
						while (true)
						{
							HttpListenerContext context = listener.GetContext(); // the item, its install task, and the task failed with no result
							byte[] data = Encoding.UTF8.GetBytes("{\"ID\":\"" + id + "\",\"State\":\"Failed\"}");
							context.Response.OutputStream.Write(data, 0, data.Length);
							context.Response.Close();
						}
					}
					catch (Exception)
					{
					}
				}) { IsBackground = true }.Start();
				Environment.ExitCode = 0;
				Galdezo.API.Agent.V3.Task task = ServiceClient.Service.Zone.Workspace.Items.Get(id).Install();
				System.Threading.Tasks.Task window = System.Threading.Tasks.Task.Run(() => Galdezo.ShellAPI.Progress.RunOnStaThread(task));
				Assert.True(window.Wait(TimeSpan.FromSeconds(60)), "the window closes");
				// Exit code 1 shows that the window reported the error rather than hanging or
				// succeeding.
				Assert.Equal(1, Environment.ExitCode); // the error shown
				Environment.ExitCode = 0;
			}
		}

		[Fact]
		public void NoAgentGivesTheClientErrorAfterTheRetries()
		{
			AgentFixture.WaitForNoAgent();
			Stopwatch watch = Stopwatch.StartNew();
			(int exit, string output) = ShellAPIProcess.Run(null, "execute", "doLaunch", "item");
			Assert.Equal(1, exit);
			// Only the first 30 characters are compared, and the message is the output's
			// beginning.
			Assert.True(output.StartsWith(Messages.GaldezoClientException.Substring(0, 30)), output);
			Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(7), "8 tries one second apart");
		}

		[Fact]
		public void AnExpiredSessionLogsOnAndRetriesOnce()
		{
			AgentFixture.WaitForNoAgent();
			// Filled by the server thread; the lock guards the list while it is being filled.
			List<string> requests = new List<string>();
			using (HttpListener listener = new HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:5811/api/");
				listener.Start();
				Thread server = new Thread(() =>
				{
					try
					{
						while (true)
						{
							HttpListenerContext context = listener.GetContext();
							string session = context.Request.Headers["X-Galdezo-Session"];
							string path = context.Request.Url.AbsolutePath;
							lock (requests)
								requests.Add(path + (session == null ? "" : " session " + session));
							string body;
							// The sessions list names session 7 after the OS user and marks it
							// primary; requests with session 7 get 404, and all others get 401
							// with the expired-session code.
							if (path.EndsWith("/sessions"))
							{
								body = "{\"value\":[{\"ID\":3,\"Name\":\"other\",\"Primary\":false},{\"ID\":7,\"Name\":\"" + Environment.UserName + "\",\"Primary\":true}]}";
								context.Response.StatusCode = 200;
							}
							else if (session == "7")
							{
								body = "{\"code\":\"NotFound\",\"message\":\"not found\"}";
								context.Response.StatusCode = 404;
							}
							else
							{
								body = "{\"code\":\"" + Codes.API_V3_SessionNotFoundOrExpiredException + "\",\"message\":\"expired\"}";
								context.Response.StatusCode = 401;
							}
							byte[] data = Encoding.UTF8.GetBytes(body);
							context.Response.ContentType = "application/json";
							context.Response.OutputStream.Write(data, 0, data.Length);
							context.Response.Close();
						}
					}
					catch (Exception)
					{
					}
				}) { IsBackground = true };
				server.Start();
				(int exit, string output) = ShellAPIProcess.Run(null, "execute", "doLaunch", "item");
				// Stopping the listener makes GetContext throw, which ends the server thread.
				listener.Stop();
				Assert.Equal(0, exit);
			}
			// Two item requests without a session both get 401, then the session list is read,
			// then one request with session 7 gets 404, and the run still exits 0.
			Assert.Equal(new[]
			{
				"/api/zone/workspace/items/item",
				"/api/zone/workspace/items/item",
				"/api/sessions",
				"/api/zone/workspace/items/item session 7",
			}, requests);
		}
	}

	[CollectionDefinition("NoAgent")]
	public class NoAgentCollection : ICollectionFixture<NoAgentFixture>
	{
	}

	// Holds the ports lock as AgentFixture does, so that no other test run (Agent.Tests) starts an agent on 5811 meanwhile.
	public sealed class NoAgentFixture : IDisposable
	{
		/// <summary>
		/// The same lock file that AgentFixture uses.
		/// </summary>
		private readonly FileStream portsLock = new FileStream(Path.Combine(Path.GetTempPath(), "galdezo-agent-ports.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

		public NoAgentFixture()
		{
			// Operation 2 is the exclusive lock; the call blocks until another run's fixture
			// releases it.
			AgentFixture.flock(portsLock.SafeFileHandle.DangerousGetHandle().ToInt32(), 2);
		}

		public void Dispose()
		{
			// Closing the file releases the lock.
			portsLock.Dispose();
		}
	}
}
