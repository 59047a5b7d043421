/*
 * Integration tests that drive the real user host against a shared agent fixture. Each test builds
 * a new AppDomain, creates HostSide inside it and calls it through a remoting proxy. HostSide
 * starts AgentHost.Main on an STA thread and then works through the tray form, UserHostService and
 * open WinForms windows. Outcomes are judged by the agent's session count, the appended part of
 * the user log and files written under the agent base. Dispose closes the host before it resets
 * settings and unloads the domain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Desktop.Tests.ShellAPI;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Desktop.Tests.UserHost
{
	// Each test runs AgentHost.Main in a fresh AppDomain (the host's statics are per program) against the fixture's agent.
	[Collection("Agent")]
	public sealed class UserHostTests : IDisposable
	{
		private readonly AgentFixture agent;
		private readonly AppDomain domain;
		private readonly HostSide host;
		/// <summary>
		/// This is the per-user log file under the agent base. It is shared across tests, so only
		/// text written after logStart belongs to the current test.
		/// </summary>
		private readonly string logFile;
		private readonly long logStart;

		public UserHostTests(AgentFixture agent)
		{
			this.agent = agent;
			logFile = Path.Combine(agent.Base, "users", Environment.UserName, "galdezo.log");
			logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
			// The new domain copies the current setup information, so the host's static state
			// starts empty for every test.
			domain = AppDomain.CreateDomain("UserHost", null, AppDomain.CurrentDomain.SetupInformation);
			host = (HostSide)domain.CreateInstanceAndUnwrap(typeof(HostSide).Assembly.FullName, typeof(HostSide).FullName);
		}

		/// <summary>
		/// The test first waits for zero sessions so that a host from an earlier test cannot
		/// satisfy the later check for one session.
		/// </summary>
		private void Start(JObject settings = null)
		{
			agent.UserSettings(settings);
			Assert.True(Wait(() => Sessions() == 0), "the agent answers with no user host connected");
			host.Start(agent.Base);
			Assert.True(Wait(() => Sessions() == 1), "the agent lists the user host's session");
		}

		/// <summary>
		/// Returns -1 when the reply or its value list is missing, so a failed call never equals 0
		/// or 1.
		/// </summary>
		private static int Sessions() => AgentFixture.Get("sessions")?["value"]?.Count() ?? -1;

		private string Log()
		{
			// The sharing flags let the file be read while the host still holds it open for
			// writing.
			using (FileStream file = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (StreamReader reader = new StreamReader(file))
				return reader.ReadToEnd().Substring((int)Math.Min(logStart, file.Length));
		}

		/// <summary>
		/// Polls every 300 ms until the deadline, which with the default of 30 s is about 100
		/// checks. A final check after the loop counts a condition that became true during the last
		/// sleep.
		/// </summary>
		private static bool Wait(Func<bool> done, int seconds = 30)
		{
			for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(300))
				if (done())
					return true;
			return done();
		}

		public void Dispose()
		{
			// Main has to return before settings are cleared and the domain unloads.
			host.Exit();
			agent.UserSettings(null);
			try
			{
				// Unload throws when a thread in the domain will not stop. The exception is
				// ignored so the next test can still run.
				AppDomain.Unload(domain);
			}
			catch (CannotUnloadAppDomainException)
			{
			}
		}

		[Fact]
		public void StartsLogsConnectsReconnectsAndExits()
		{
			Start();
			Assert.Contains("Operating mode: Normal", Log());
			agent.RestartAgent();
			Assert.True(Wait(() => Sessions() == 1), "the host reconnects after the agent restarts");
			Assert.True(host.Exit(), "closing the tray form ends AgentHost.Main");
			Assert.Equal(0, Sessions());
			Assert.Contains("Fully exited", Log());
		}

		[Fact]
		public void ModeSystemRunsSilent()
		{
			// Runs the host assembly as a separate mono process with mode=system. The agent base
			// reaches it through GALDEZO_BASE, because Configuration.BasePath can only be set
			// inside a domain.
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + new Uri(typeof(AgentHost).Assembly.CodeBase).LocalPath + "\" mode=system") { UseShellExecute = false };
			info.EnvironmentVariables["GALDEZO_BASE"] = agent.Base;
			using (Process process = Process.Start(info))
			{
				try
				{
					Assert.True(Wait(() => Sessions() == 1), "the silent host connects");
					// The regex accepts both names, because Silent and Service are the same value.
					Assert.Matches("Operating mode: (Silent|Service)", Log());
				}
				finally
				{
					// Killing the process in finally means it never outlives a failed assertion.
					process.Kill();
					process.WaitForExit(10000);
				}
			}
		}

		[Fact]
		public void AliveTimerRunsFirstStartThenRefreshes()
		{
			// A one-second refresh interval with the Debug level yields at least three "time to
			// refresh" lines within the 30 s wait. The log itself is the failure message.
			Start(new JObject { ["UserLog"] = new JObject { ["Level"] = "Debug" }, ["Refresh"] = new JObject { ["Interval"] = 1 } });
			Assert.True(Wait(() => Log().Contains("UserHost is now started") && Log().Split('\n').Count(l => l.Contains("time to refresh")) >= 3), Log());
		}

		[Fact]
		public void AgentCallsAnswer()
		{
			Start();
			string file = Path.Combine(agent.Base, "meta.txt");
			File.WriteAllText(file, "hello");
			// The agent forwards getMetadata to the user host. The file holds "hello", so it
			// reports a size of 5.
			Assert.Equal(5, (long)AgentFixture.Get("getMetadata?path=" + Uri.EscapeDataString(file))["file-size"]);
			Assert.Equal("File not found", (string)AgentFixture.Get("getMetadata?path=" + Uri.EscapeDataString(file + ".missing"))["message"]);

			Directory.CreateDirectory(Path.Combine(agent.Base, "zipme"));
			File.WriteAllText(Path.Combine(agent.Base, "zipme", "a.txt"), "zip");
			using (ZipArchive zip = ZipFile.OpenRead(host.Archive(Path.Combine(agent.Base, "zipme"))))
				Assert.Equal("a.txt", zip.Entries.Single().FullName);

			string png = Path.Combine(agent.Base, "icon.png");
			using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(48, 48))
				bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			Assert.Equal(File.ReadAllBytes(png), host.ExtractIcon(png, null));
			using (System.Drawing.Image icon = System.Drawing.Image.FromStream(new MemoryStream(host.ExtractIcon(png, 16))))
				Assert.Equal(48, icon.Width); // a PNG of the picture; the size only picks among an icon file's images
			Assert.Null(host.ExtractIcon(typeof(AgentHost).Assembly.Location + ",-1", 32)); // PE resources: Windows-only, caught

			string effect = Path.Combine(agent.Base, "effect.txt");
			// The file existing afterwards shows that the shell command ran in the user context.
			host.ExecuteShell("echo done > \"" + effect + "\"");
			Assert.True(File.Exists(effect), "the user-context action ran");
			// Filter loads the plugins from the test assembly's folder first, so that the
			// UserVariable type can be found by its name.
			Assert.True(host.Filter("user", Environment.UserName));
			// The zone's host is added to TrustedServers first. The call then returns without a
			// MessageBox, and Answer stops waiting once the call's thread ends.
			Assert.Equal("Approved", host.IsApproved("https://trusted.example/", "trusted.example", null));

			string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			// A single package icon marked Desktop writes a .url shortcut named after it. An empty
			// list removes it again.
			host.UpdateIcons("Galdezo Test Item");
			Assert.Contains("https://example.org/", File.ReadAllText(Path.Combine(desktop, "Galdezo Test Item.url")));
			host.UpdateIcons(null);
			Assert.False(File.Exists(Path.Combine(desktop, "Galdezo Test Item.url")));

			// These call UserHostService methods by name through reflection. A session count that
			// stays at 1 shows the host is still connected afterwards.
			host.Call("ToggleOffline", true);
			host.Call("Relog");
			host.Call("Refresh", ZoneRefreshType.All, EventType.Informational, false);
			Assert.Equal(1, Sessions());
		}

		[Fact]
		public void TrayMenuRefreshesOpensAndExits()
		{
			// With Launcher.Start false the launcher stays closed at first start, so the later
			// Open click is what shows it.
			Start(new JObject { ["UserLog"] = new JObject { ["Level"] = "Debug" }, ["Login"] = new JObject { ["Enabled"] = true }, ["Launcher"] = new JObject { ["Start"] = false } });
			Assert.Equal(OperatingMode.Silent + " False", host.ToggleLauncher(OperatingMode.Silent)); // ignored outside the user mode
			host.Click("RefreshItem");
			Assert.True(Wait(() => Log().Contains("time to refresh")), "Refresh asks the agent for a zone refresh");
			host.Click("Open");
			Assert.True(Wait(() => host.Forms().Contains("Launcher")), host.Forms());
			host.Click("ExitItem");
			Assert.True(host.Exited(), "Exit ends AgentHost.Main");
		}

		[Fact]
		public void LauncherSavesBoundsAndSwitchesUrls()
		{
			// Login is enabled and Launcher.Start is true, so the first start opens the launcher
			// by itself.
			Start(new JObject { ["Login"] = new JObject { ["Enabled"] = true }, ["Launcher"] = new JObject { ["Start"] = true } });
			Assert.True(Wait(() => host.Forms().Contains("Launcher")), "the first start opens the launcher");
			host.Call("ToggleOffline", true);
			host.Call("ToggleOffline", false);
			Assert.Contains("using the offline page", Log());
			Assert.Contains("using the online page", Log());
			// The launcher is closed with known bounds. The saved user settings must then carry X,
			// Y, Width and Height under Launcher.
			host.CloseLauncher(30, 40, 640, 480);
			JObject saved = JObject.Parse(File.ReadAllText(Path.Combine(agent.Base, "users", Environment.UserName, "user.settings.json")));
			Assert.Equal(new[] { 30, 40, 640, 480 }, new[] { "X", "Y", "Width", "Height" }.Select(n => (int)saved["Launcher"][n]));
		}

		[Fact]
		public void WindowsOpenFromTheirCalls()
		{
			Start();
			// Answer types the user name and password into the credential form and presses OK. The
			// result joins them with a slash.
			Assert.Equal("typed-user/s3cret", host.PromptCredential());
			Assert.Equal("Allowed", host.IsApproved("https://untrusted.example/", null, "No"));
			Assert.Contains("DialogForm", host.SelectPath());
			Assert.Equal("DialogForm Pick a file", host.Select("SelectFile", "Pick a file", null, true)); // no filter: all files
			Assert.Equal("DialogForm Pick an icon", host.Select("SelectIcon", "Pick an icon", null, null));
			// The fake browser script writes its arguments to a file. The check expects the URL
			// followed by the target given to OpenUrl as "--target=popup".
			string args = Path.Combine(agent.Base, "browser-args"), browser = Path.Combine(agent.Base, "browser.sh");
			File.WriteAllText(browser, "#!/bin/sh\necho \"$@\" > \"" + args + "\"\n");
			Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
			Assert.True(host.OpenUrl(browser, "https://example.org/"));
			Assert.True(Wait(() => File.Exists(args) && File.ReadAllText(args).Contains("https://example.org/ --target=popup")), "the popup browser started");
		}
	}

	// A user-context filter (for executeFilter): the value of a user variable.
	public class UserVariable : FilterHandler<string>
	{
		/// <summary>
		/// The User context means the filter is run by the user host rather than the agent.
		/// </summary>
		public override FilterContext Context => FilterContext.User;

		/// <summary>
		/// Returns the variable named by filter.data.
		/// </summary>
		public override object Execute(DeployContext context, Filter filter, string data, VariableSet variables, ExecuteContext executeContext) => variables.Get(filter.data);
	}

	// The user host's side, in its own AppDomain.
	public sealed class HostSide : MarshalByRefObject
	{
		/// <summary>
		/// Used to reach the private Main method and the tray form's private contextMenu field.
		/// </summary>
		private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
		private readonly UserHostService service = new UserHostService();
		private Thread main;
		private Form tray;

		public void Start(string basePath)
		{
			Configuration.BasePath = basePath;
			// WinForms needs a single-threaded apartment, so Main runs on its own STA thread
			// instead of the test thread.
			main = new Thread(() => typeof(AgentHost).GetMethod("Main", Private).Invoke(null, null));
			main.SetApartmentState(ApartmentState.STA);
			main.Start();
			tray = AgentHost.ActiveTray;
		}

		/// <summary>
		/// If the host never started or has already ended, this returns true at once. Otherwise it
		/// closes the tray on its UI thread and waits for Main to return.
		/// </summary>
		public bool Exit()
		{
			if (main == null || !main.IsAlive)
				return true;
			tray.Invoke((MethodInvoker)tray.Close);
			return Exited();
		}

		/// <summary>
		/// Join returns false if Main is still running after 20 s.
		/// </summary>
		public bool Exited() => main.Join(20000);

		public void Click(string item)
		{
			// Menu items are found by their Name key in MenuItems, and the click runs on the
			// tray's UI thread.
			ContextMenu menu = (ContextMenu)tray.GetType().GetField("contextMenu", Private).GetValue(tray);
			tray.Invoke((MethodInvoker)(() => menu.MenuItems[item].PerformClick()));
		}

		/// <summary>
		/// Lists only visible forms, by type name and separated by commas.
		/// </summary>
		public string Forms() => string.Join(",", Application.OpenForms.Cast<Form>().ToList().Where(f => f.Visible).Select(f => f.GetType().Name));

		public object Call(string method, params object[] args) => typeof(UserHostService).GetMethod(method).Invoke(service, args);

		public string Archive(string path) => service.ArchiveDirectory(path);

		public byte[] ExtractIcon(string path, int? size) => service.ExtractIcon(path, size);

		public void ExecuteShell(string command)
		{
			Galdezo.Deploy.Action action = new Galdezo.Deploy.Action { actionId = Guid.NewGuid(), type = "InvokeShellCommand", context = ActionContext.User, name = "test" };
			service.ExecuteAction(UserHostService.Context, action, new JObject { ["command"] = command }, null, null, null, false, UserHostService.Variables, new ExecuteContext());
		}

		public bool Filter(string variable, string value)
		{
			PluginSystem.LoadPlugins(Path.GetDirectoryName(typeof(HostSide).Assembly.Location));
			return service.ExecuteFilter(UserHostService.Context, new Filter { type = nameof(UserVariable), data = variable, value = value }, null, UserHostService.Variables, new ExecuteContext());
		}

		/// <summary>
		/// A null name gives an empty list, which takes any earlier test icon off the desktop.
		/// </summary>
		public void UpdateIcons(string name) => service.UpdateIcons(name == null ? new List<PackageIcon>() : new List<PackageIcon> { new PackageIcon { ID = "t", Name = name, Target = "https://example.org/", Desktop = true } });

		public string IsApproved(string zone, string trusted, string answer)
		{
			// The added entry stays in this domain's Configuration for the rest of the test.
			if (trusted != null)
				Configuration.TrustedServers.Add(trusted);
			return Answer(() => service.IsApproved(zone).ToString(), "MessageBox", f => f.DialogResult = answer == "No" ? DialogResult.No : DialogResult.Yes);
		}

		public string PromptCredential()
		{
			Galdezo.Deploy.Credential credential = new Galdezo.Deploy.Credential(Guid.NewGuid(), "someone", null, "test") { RequireUserName = true };
			return Answer(() => { Galdezo.Deploy.Credential c = service.PromptCredential(credential); return c.CustomUserName + "/" + c.Password; }, "Credential", f =>
			{
				f.Controls.Find("_usernameBox", true)[0].Text = "typed-user";
				f.Controls.Find("_passwordBox", true)[0].Text = "s3cret";
				((Button)f.Controls.Find("_buttonOk", true)[0]).PerformClick();
			});
		}

		public string SelectPath()
		{
			string seen = null;
			// The dialog is cancelled. Only its form type and title are returned, not a chosen
			// path.
			Answer(() => service.SelectPath("Pick a folder", false), "Dialog", f => { seen = f.GetType().Name + " " + f.Text; f.DialogResult = DialogResult.Cancel; });
			return seen;
		}

		public string Select(string method, params object[] args)
		{
			string seen = null;
			Answer(() => (string)Call(method, args), "Dialog", f => { seen = f.GetType().Name + " " + f.Text; f.DialogResult = DialogResult.Cancel; });
			return seen;
		}

		public string ToggleLauncher(OperatingMode mode)
		{
			// Mode is static, so it is set to Normal again after the check. The 2 s sleep gives
			// the launcher time to appear, then the mode and whether a Launcher is visible are
			// recorded.
			UserHostService.Mode = mode;
			service.ToggleLauncher(true, false);
			Thread.Sleep(2000);
			string seen = UserHostService.Mode + " " + Forms().Contains("Launcher");
			UserHostService.Mode = OperatingMode.Normal;
			return seen;
		}

		public bool OpenUrl(string browser, string url)
		{
			Configuration.Browser = browser;
			return service.OpenUrl(url, "popup");
		}

		public void CloseLauncher(int x, int y, int width, int height)
		{
			// First throws if no launcher form is open.
			Form launcher = Application.OpenForms.Cast<Form>().First(f => f is Galdezo.UserHost.Launcher);
			launcher.Invoke((MethodInvoker)(() =>
			{
				// Bounds are set on the form's own thread just before Close, so the closing
				// launcher sees these values.
				launcher.Bounds = new System.Drawing.Rectangle(x, y, width, height);
				launcher.Close();
			}));
		}

		// Runs a call that opens a window, answers the window when it shows, and returns the call's result.
		private static string Answer(Func<string> call, string window, Action<Form> answer)
		{
			string result = null;
			Thread thread = new Thread(() => result = call());
			thread.Start();
			for (int i = 0; i < 100 && thread.IsAlive; i++)
			{
				Thread.Sleep(200);
				Form form = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.Visible && f.GetType().Name.Contains(window));
				if (form != null)
				{
					form.Invoke((MethodInvoker)(() => { answer(form); form.Close(); }));
					break;
				}
			}
			thread.Join(20000);
			return result;
		}
	}
}
