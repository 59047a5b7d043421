/*
 * Runs a hidden form that owns the agent's notification-area icon and context menu, and ties the
 * form's lifetime to the agent host. The constructor reads Configuration once to set which menu
 * items are visible or enabled and whether the icon shows at all. Double-clicking the icon and
 * choosing the open item both go through OnOpenClick, which starts the launcher only when the
 * named menu item exists and is enabled. The exit item closes the form, and FormClosing shuts down
 * AgentHost, so any route that closes the form ends the host.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.UserHost
{
	public class TrayIcon : Form
	{
		private readonly NotifyIcon notifyIcon;

		private readonly ContextMenu contextMenu;

		private IContainer components;

		public TrayIcon()
		{
			InitializeComponent();
			contextMenu = new ContextMenu();
			// The open item and the item after it share one visibility rule: a configured server,
			// launcher and login both enabled, and deployment off. StartLauncher checks the same
			// rule again.
			contextMenu.MenuItems.Add(new MenuItem(Strings.Get("", 61150), new EventHandler(OnOpenClick))
			{
				Name = Strings.Get("", 63230),
				Visible = (Configuration.Server != null && Configuration.Launcher.Enabled && Configuration.Login.Enabled && !Configuration.Deployment.Enabled)
			});
			contextMenu.MenuItems.Add(new MenuItem(Strings.Get("", 60296))
			{
				Visible = (Configuration.Server != null && Configuration.Launcher.Enabled && Configuration.Login.Enabled && !Configuration.Deployment.Enabled)
			});
			contextMenu.MenuItems.Add(new MenuItem(Strings.Get("", 61071), new EventHandler(OnRefreshClick))
			{
				Name = Strings.Get("", 62374),
				Visible = (Configuration.Server != null && Configuration.Refresh.Manual)
			});
			contextMenu.MenuItems.Add(new MenuItem(Strings.Get("", 60296))
			{
				Visible = (Configuration.Server != null && Configuration.Refresh.Manual)
			});
			// When login and launcher are both enabled, Exit also needs Launcher.Close. For
			// example, Close false and Icon.Exit true leaves Exit disabled. Otherwise Icon.Exit
			// alone decides.
			contextMenu.MenuItems.Add(new MenuItem(Strings.Get("", 63522), new EventHandler(OnExitClick))
			{
				Enabled = ((!Configuration.Login.Enabled || !Configuration.Launcher.Enabled) ? Configuration.Icon.Exit : (Configuration.Launcher.Close && Configuration.Icon.Exit)),
				Name = Strings.Get("", 62694)
			});
			// The icon shows only on Win32NT platforms, outside offline-installer mode, and when
			// Icon.Enabled is set.
			notifyIcon = new NotifyIcon
			{
				Text = Configuration.Branding.Name,
				Icon = AgentHost.TrayIconImage,
				ContextMenu = contextMenu,
				Visible = (UserHostService.Mode != OperatingMode.OfflineInstaller && Configuration.Icon.Enabled && Environment.OSVersion.Platform == PlatformID.Win32NT)
			};
			notifyIcon.DoubleClick += OnNotifyIconDoubleClick;
		}

		internal void DisableItem()
		{
			if (contextMenu.MenuItems.ContainsKey(Strings.Get("", 61589)))
			{
				contextMenu.MenuItems[Strings.Get("", 61589)].Enabled = false;
			}
		}

		internal static void StartLauncher(bool? offline = null)
		{
			if (!Configuration.Launcher.Enabled || !Configuration.Login.Enabled || Configuration.Deployment.Enabled)
			{
				return;
			}
			if (Configuration.Server == null)
			{
				return;
			}
			LogManager.Write(LogLevel.Information, Strings.Get("", 60620));
			Launcher.ApplyOfflineState(offline);
		}

		internal void ShowLogin()
		{
			Login.ShowUi();
		}

		private void OnNotifyIconDoubleClick(object sender, EventArgs e)
		{
			OnOpenClick(sender, e);
		}

		private void OnOpenClick(object sender, EventArgs e)
		{
			// The item is looked up by name, so a missing or disabled item makes a double-click do
			// nothing.
			if (contextMenu.MenuItems.ContainsKey(Strings.Get("", 59485)) && contextMenu.MenuItems[Strings.Get("", 59485)].Enabled)
			{
				StartLauncher();
			}
		}

		private void OnRefreshClick(object sender, EventArgs e)
		{
			AgentService.RefreshZone(ZoneRefreshType.UserRequestedToRefreshZones, EventType.Informational, false, true);
		}

		private void OnExitClick(object sender, EventArgs e)
		{
			Close();
		}

		private void TrayIcon_Load(object sender, EventArgs e)
		{
			base.Visible = false;
			base.ShowInTaskbar = false;
		}

		private void TrayIcon_FormClosing(object sender, FormClosingEventArgs e)
		{
			AgentHost.Shutdown();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				components?.Dispose();
				// Disposing the NotifyIcon takes it out of the notification area.
				notifyIcon?.Dispose();
				contextMenu?.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Hides the form again whenever something makes it visible, so only the tray icon stays on
		/// screen.
		/// </summary>
		private void TrayIcon_VisibleChanged(object sender, EventArgs e)
		{
			if (base.Visible)
			{
				base.Visible = false;
			}
		}

		private void InitializeComponent()
		{
			SuspendLayout();
			base.AutoScaleDimensions = new SizeF(6f, 13f);
			base.AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(800, 450);
			base.ShowInTaskbar = false; // before the handle exists: changing it later recreates the window, and Mono's X11 backend maps the new one
			base.Name = Strings.Get("", 58025);
			base.Text = Strings.Get("", 58025);
			FormClosing += TrayIcon_FormClosing;
			Load += TrayIcon_Load;
			base.VisibleChanged += TrayIcon_VisibleChanged;
			ResumeLayout(false);
		}
	}
}
