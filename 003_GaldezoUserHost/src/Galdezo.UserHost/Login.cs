using System;
using System.Drawing;
using System.Windows.Forms;
using Galdezo.Agent.Config;
using Galdezo.Deploy;

namespace Galdezo.UserHost
{
	/// <summary>
	/// The pre-logon window: the zone server's login page, shown before the user has a zone session. The page reports
	/// the new session through <c>window.external.LoggedOn</c> (<see cref="ExternalJS"/>), which closes the window.
	/// </summary>
	public class Login : Form
	{
		private static Login window;

		private readonly WebControl webControl;

		private Login()
		{
			Name = "Login";
			Text = Configuration.Branding.Name ?? "Galdezo";
			Icon = AgentHost.TrayIconImage;
			ClientSize = new Size(480, 600);
			MinimumSize = new Size(400, 300);
			StartPosition = FormStartPosition.CenterScreen;
			webControl = new WebControl
			{
				Name = "_webControl",
				Dock = DockStyle.Fill,
				IsWebBrowserContextMenuEnabled = false,
				ScriptErrorsSuppressed = true,
				ObjectForScripting = new ExternalJS(this, true)
			};
			Controls.Add(webControl);
			Load += (sender, e) => webControl.Navigate(LoginUri);
			FormClosed += (sender, e) => window = null;
		}

		/// <summary>The zone server's login page.</summary>
		internal static Uri LoginUri
		{
			get
			{
				return new Uri(Configuration.Server, "workspace/login/?v=" + AgentService.VersionText
					+ (Configuration.Login.SSO ? "&sso=1" : "")
					+ (!string.IsNullOrWhiteSpace(Configuration.Login.IdentitySource) ? "&identitySource=" + Uri.EscapeDataString(Configuration.Login.IdentitySource) : ""));
			}
		}

		/// <summary>Shows the login window (or brings it back when it is open); not in silent mode or without a zone server.</summary>
		internal static void ShowUi()
		{
			if (UserHostService.Mode == OperatingMode.Service || Configuration.Server == null)
				return;
			AgentHost.ActiveTray.Invoke((MethodInvoker)(() =>
			{
				if (window == null)
				{
					window = new Login();
					window.Show();
				}
				else
				{
					RestoreWindow();
				}
			}));
		}

		/// <summary>Asks the user to log on again when the context has no zone session (after relog or going online).</summary>
		internal static void Trigger()
		{
			if (UserHostService.Context?.Session == null)
				ShowUi();
		}

		/// <summary>Brings a minimized login window back.</summary>
		internal static void RestoreWindow()
		{
			Run(form =>
			{
				if (form.WindowState == FormWindowState.Minimized)
					form.WindowState = FormWindowState.Normal;
				form.Activate();
			});
		}

		/// <summary>Minimizes the login window while the launcher is away.</summary>
		internal static void MinimizePreLogon()
		{
			Run(form => form.WindowState = FormWindowState.Minimized);
		}

		private static void Run(Action<Login> action)
		{
			Login form = window;
			if (form == null || form.IsDisposed)
				return;
			if (form.InvokeRequired)
				form.Invoke((MethodInvoker)(() => action(form)));
			else
				action(form);
		}
	}
}
