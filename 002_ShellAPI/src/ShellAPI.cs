/*
 * Lets a user or an unattended run pick a deployment from the service zone and install it.
 * ServiceClient holds one shared service root that the calls in this file go through. RunAutoStart
 * first resumes a configured deployment. When the session is interactive, it then opens the
 * Deployments dialog on its own STA thread; otherwise it matches the configured auto-start
 * deployment and installs it. The dialog keeps one static instance, can count down to an automatic
 * install, and refuses user closes unless cancel is allowed.
 */
using Galdezo.API.Agent.V3;
using Galdezo.Agent.Config;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class BuildInfo
{
	internal static int MajorVersion;

	internal static int MinorVersion;

	internal static int BuildNumber;

	internal static int Revision;

	internal static string Channel;

	internal static string ChannelLabel;

	static BuildInfo()
	{
		MajorVersion = 3;
		MinorVersion = 10;
		BuildNumber = 3573;
		Revision = 5871;
		// An empty channel, or one matching any of three resolved values, collapses to one default
		// label; any other channel is shown as is.
		Channel = StringResolver.GetString("", 58687);
		if (string.IsNullOrWhiteSpace(Channel)
			|| Channel.Equals(StringResolver.GetString("", 61888), StringComparison.OrdinalIgnoreCase)
			|| Channel.Equals(StringResolver.GetString("", 62363), StringComparison.OrdinalIgnoreCase)
			|| Channel.StartsWith(StringResolver.GetString("", 60370), StringComparison.OrdinalIgnoreCase))
		{
			ChannelLabel = StringResolver.GetString("", 58977);
		}
		else
		{
			ChannelLabel = Channel;
		}
	}

	internal static string FormatVersion()
	{
		// The four numbers are joined with one shared separator, and the label is appended between
		// two delimiters unless it equals a resolved value.
		return MajorVersion.ToString() + StringResolver.GetString("", 60006) + MinorVersion.ToString() + StringResolver.GetString("", 60006) + BuildNumber.ToString() + StringResolver.GetString("", 60006) + Revision.ToString() + (ChannelLabel.Equals(StringResolver.GetString("", 62722)) ? "" : (StringResolver.GetString("", 63503) + ChannelLabel + StringResolver.GetString("", 63319)));
	}
}
internal static class ServiceClient
{
	/// <summary>
	/// Created once on first use of the class and shared by every service call here.
	/// </summary>
	private static readonly ServiceRoot serviceRoot = new ServiceRoot(new Uri(StringResolver.GetString("", 60694)));

	internal static ServiceRoot Service
	{
		get
		{
			return serviceRoot;
		}
	}

	internal static void RefreshZone(string reason = "Refresh", bool wait = true)
	{
		// Only the returned task's ID is waited on, so with wait false the refresh continues in
		// the background.
		Task task = Service.Zone.Refresh(StringResolver.GetString("", 60678), reason, false, false, true);
		if (wait)
		{
			TaskWaiter.WaitForTask(task.ID);
		}
	}

	internal static void ForceRefreshZone(string refreshType = "ForceFullRefresh", string reason = "Refresh", bool wait = true)
	{
		// Unlike RefreshZone, wait goes straight to the service call rather than through
		// TaskWaiter.
		Service.Zone.Refresh(refreshType, reason, wait, false, false);
	}
}
namespace Galdezo.ShellAPI
{
	public class Deployments : Form
	{
		/// <summary>
		/// Set while a dialog is open so a second request reactivates it instead of opening
		/// another; FormClosed clears it.
		/// </summary>
		private static Deployments instance;

		private int elapsedSeconds;

		/// <summary>
		/// Lets FormClosing allow the close after an install even when cancel is disabled.
		/// </summary>
		private bool installStarted;

		private IContainer components;

		private ListBox deploymentsListBox;

		private Button installButton;

		private Button cancelButton;

		private Label titleLabel;

		private Button refreshButton;

		private System.Windows.Forms.Timer autoStartTimer = new System.Windows.Forms.Timer
		{
			Interval = 1000
		};

		private readonly BindingList<Deployment> deployments = new BindingList<Deployment>();

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams createParams = base.CreateParams;
				// When cancelling is not allowed an extra class style bit is set, and FormClosing
				// refuses user closes in the same case.
				if (!Configuration.Deployment.Cancel)
				{
					createParams.ClassStyle |= 512;
				}
				return createParams;
			}
		}

		public Deployments()
		{
			InitializeComponent();
		}

		private void Deployments_Load(object sender, EventArgs e)
		{
			cancelButton.Enabled = Configuration.Deployment.Cancel;
			// Load runs inside ShowDialog, after RunDeploymentsWindow has filled the list, so the
			// box already has items here.
			deploymentsListBox.DataSource = deployments;
			deploymentsListBox.DisplayMember = StringResolver.GetString("", 60755);
			deploymentsListBox.ValueMember = StringResolver.GetString("", 62910);
			deploymentsListBox.SelectedValue = Guid.Empty;
			if (Configuration.Deployment.AutoStart.Deployment != null)
			{
				Guid result;
				if (Guid.TryParse(Configuration.Deployment.AutoStart.Deployment, out result))
				{
					deploymentsListBox.SelectedValue = result;
				}
				else
				{
					// This loop does not stop at a match, so if several names match ignoring case,
					// the last one is selected.
					foreach (Deployment current in deployments)
					{
						if (string.Equals(current.Name, Configuration.Deployment.AutoStart.Deployment, StringComparison.OrdinalIgnoreCase))
						{
							deploymentsListBox.SelectedValue = current.ID;
						}
					}
				}
			}
			else if (deploymentsListBox.Items.Count > 0)
			{
				deploymentsListBox.SelectedIndex = 0;
			}
			// With nothing selected there is nothing to install, so the button stays disabled and
			// auto-start is skipped.
			if (deploymentsListBox.SelectedValue == null)
			{
				installButton.Enabled = false;
				return;
			}
			if (!Configuration.Deployment.AutoStart.Enabled)
			{
				return;
			}
			// A delay of zero or less installs at once; otherwise the one-second timer counts it
			// down in the title.
			if (Configuration.Deployment.AutoStart.Timer <= 0)
			{
				installButton.PerformClick();
				return;
			}
			this.Text = StringResolver.GetString("", 58730) + Configuration.Deployment.AutoStart.Timer.ToString() + StringResolver.GetString("", 62526);
			autoStartTimer.Tick += AutoStartTimer_Tick;
			autoStartTimer.Start();
		}

		internal static void InstallDeployment(Guid deploymentID, bool resume = false)
		{
			Deployment deployment = ServiceClient.Service.Zone.Deployments.Get(deploymentID);
			if (deployment == null)
			{
				return;
			}
			try
			{
				// Errors from the install are shown to the user rather than rethrown; an unknown
				// ID returns earlier without error.
				Progress.RunOnStaThread(deployment.Install(null, resume), false, Configuration.Deployment.Cancel);
			}
			catch (Exception ex)
			{
				Program.ShowError(ex);
			}
		}

		internal static void RunAutoStart()
		{
			// A resume value that does not parse is ignored, and after a resume the normal
			// auto-start still runs.
			if (!string.IsNullOrEmpty(Configuration.Deployment.Resume))
			{
				Guid resumeID;
				if (Guid.TryParse(Configuration.Deployment.Resume, out resumeID))
				{
					InstallDeployment(resumeID, resume: true);
				}
			}
			List<Deployment> list = FetchDeployments();
			if (Environment.UserInteractive)
			{
				ShowDeploymentsWindow(list);
				return;
			}
			// Non-interactive runs need a configured deployment; if none is set, or it matches no
			// enabled deployment, an exception is thrown.
			if (string.IsNullOrWhiteSpace(Configuration.Deployment.AutoStart.Deployment))
			{
				throw new Exception(StringResolver.GetString("", 60850));
			}
			Deployment deployment = null;
			Guid result;
			// The setting is tried as a GUID first and compared as a name, ignoring case, only if
			// it does not parse; the first enabled match wins.
			if (Guid.TryParse(Configuration.Deployment.AutoStart.Deployment, out result))
			{
				foreach (Deployment current in list)
				{
					if (current.Enabled && current.ID.Equals(result))
					{
						deployment = current;
						break;
					}
				}
			}
			else
			{
				foreach (Deployment current in list)
				{
					if (current.Enabled && string.Equals(current.Name, Configuration.Deployment.AutoStart.Deployment, StringComparison.OrdinalIgnoreCase))
					{
						deployment = current;
						break;
					}
				}
			}
			if (deployment == null)
			{
				throw new Exception(StringResolver.GetString("", 62284));
			}
			if (Configuration.Deployment.AutoStart.Timer > 0)
			{
				Console.WriteLine(StringResolver.GetString("", 58996), Configuration.Deployment.AutoStart.Timer);
				// Timer is in seconds, so 10 sleeps 10000 ms.
				Thread.Sleep(Configuration.Deployment.AutoStart.Timer * 1000);
			}
			Console.WriteLine(StringResolver.GetString("", 62502), deployment.Name, deployment.ID);
			InstallDeployment(deployment.ID);
			Console.WriteLine(StringResolver.GetString("", 58498));
		}

		internal static List<Deployment> FetchDeployments()
		{
			List<Deployment> result;
			try
			{
				result = ServiceClient.Service.Zone.Deployments.List().ToList();
			}
			catch (WebException ex)
			{
				// HTTP errors other than 500 are rethrown at once. A 500 or a non-protocol failure
				// waits 30 seconds and retries once, and a second failure propagates.
				if (ex.Status == WebExceptionStatus.ProtocolError && (ex.Response as HttpWebResponse).StatusCode != HttpStatusCode.InternalServerError)
				{
					throw;
				}
				Thread.Sleep(30000);
				result = ServiceClient.Service.Zone.Deployments.List().ToList();
			}
			catch (Exception ex) when (!(ex is Galdezo.Rest.RestException rest) || rest.StatusCode == HttpStatusCode.InternalServerError)
			{
				// Any other exception gets the same single retry, except a RestException whose
				// status is not 500.
				Thread.Sleep(30000);
				result = ServiceClient.Service.Zone.Deployments.List().ToList();
			}
			return result;
		}

		internal static void ShowDeploymentsWindow(List<Deployment> list = null)
		{
			if (list == null)
			{
				list = FetchDeployments();
			}
			// The form runs on an STA thread, and Join blocks the caller until the dialog closes.
			Thread thread = new Thread(RunDeploymentsWindow);
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start(list);
			thread.Join();
		}

		private static void RunDeploymentsWindow(object state)
		{
			// When a dialog is already open it is restored and brought forward, and the passed
			// list is ignored.
			Deployments form = instance;
			if (form != null)
			{
				if (form.WindowState == FormWindowState.Minimized)
				{
					form.WindowState = FormWindowState.Normal;
				}
				form.Activate();
				return;
			}
			form = instance = new Deployments();
			foreach (Deployment item in state as ICollection<Deployment>)
			{
				if (item.Enabled)
				{
					form.deployments.Add(item);
				}
			}
			form.FormClosed += (sender, e) => instance = null;
			form.ShowDialog();
			form.Dispose();
		}

		private void InstallButton_Click(object sender, EventArgs e)
		{
			autoStartTimer.Stop();
			Guid deploymentID = (Guid)deploymentsListBox.SelectedValue;
			// The install runs synchronously while the form is hidden; installStarted is set
			// before Close so FormClosing lets it through.
			this.Hide();
			InstallDeployment(deploymentID);
			installStarted = true;
			Close();
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void DeploymentsListBox_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				installButton.PerformClick();
			}
		}

		private void DeploymentsListBox_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			if (deploymentsListBox.IndexFromPoint(e.Location) != ListBox.NoMatches)
			{
				installButton.PerformClick();
			}
		}

		private void Deployments_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Application exit and Windows shutdown always pass; other closes are cancelled unless
			// an install ran or cancel is allowed.
			if (installStarted || Configuration.Deployment.Cancel || e.CloseReason == CloseReason.ApplicationExitCall || e.CloseReason == CloseReason.WindowsShutDown)
			{
				return;
			}
			e.Cancel = true;
		}

		private void AutoStartTimer_Tick(object sender, EventArgs e)
		{
			elapsedSeconds++;
			// With Timer 5, ticks one to four show 4 down to 1 seconds left, and the fifth tick
			// installs.
			if (elapsedSeconds >= Configuration.Deployment.AutoStart.Timer)
			{
				autoStartTimer.Stop();
				installButton.PerformClick();
				return;
			}
			this.Text = StringResolver.GetString("", 63623) + (Configuration.Deployment.AutoStart.Timer - elapsedSeconds).ToString() + StringResolver.GetString("", 58726);
		}

		/// <summary>
		/// A selection made by hand after Load stops the countdown and resets the title, which
		/// cancels the automatic install.
		/// </summary>
		private void DeploymentsListBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (deploymentsListBox.SelectedValue == null)
			{
				return;
			}
			installButton.Enabled = true;
			autoStartTimer.Stop();
			this.Text = StringResolver.GetString("", 59687);
		}

		private void RefreshButton_Click(object sender, EventArgs e)
		{
			// The form is disabled during the synchronous reload and re-enabled even if listing
			// throws; unlike FetchDeployments, this reload has no retry.
			this.Enabled = false;
			try
			{
				deployments.Clear();
				foreach (Deployment item in ServiceClient.Service.Zone.Deployments.List())
				{
					if (item.Enabled)
					{
						deployments.Add(item);
					}
				}
			}
			finally
			{
				this.Enabled = true;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.deploymentsListBox = new ListBox();
			this.installButton = new Button();
			this.cancelButton = new Button();
			this.titleLabel = new Label();
			this.refreshButton = new Button();
			this.SuspendLayout();
			this.deploymentsListBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.deploymentsListBox.BorderStyle = BorderStyle.FixedSingle;
			this.deploymentsListBox.Font = new Font(StringResolver.GetString("", 61326), 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.deploymentsListBox.FormattingEnabled = true;
			this.deploymentsListBox.ItemHeight = 16;
			this.deploymentsListBox.Location = new Point(12, 51);
			this.deploymentsListBox.Name = StringResolver.GetString("", 61537);
			this.deploymentsListBox.Size = new Size(500, 242);
			this.deploymentsListBox.TabIndex = 0;
			this.deploymentsListBox.SelectedIndexChanged += DeploymentsListBox_SelectedIndexChanged;
			this.deploymentsListBox.KeyUp += DeploymentsListBox_KeyUp;
			this.deploymentsListBox.MouseDoubleClick += DeploymentsListBox_MouseDoubleClick;
			this.installButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.installButton.Location = new Point(437, 304);
			this.installButton.Name = StringResolver.GetString("", 58094);
			this.installButton.Size = new Size(75, 23);
			this.installButton.TabIndex = 1;
			this.installButton.Text = StringResolver.GetString("", 62420);
			this.installButton.UseVisualStyleBackColor = true;
			this.installButton.Click += InstallButton_Click;
			this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.cancelButton.Location = new Point(356, 304);
			this.cancelButton.Name = StringResolver.GetString("", 57806);
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = StringResolver.GetString("", 57448);
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += CancelButton_Click;
			this.titleLabel.AutoSize = true;
			this.titleLabel.Font = new Font(StringResolver.GetString("", 61326), 11.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.titleLabel.ForeColor = SystemColors.ActiveCaption;
			this.titleLabel.Location = new Point(12, 16);
			this.titleLabel.Name = StringResolver.GetString("", 61592);
			this.titleLabel.Size = new Size(372, 18);
			this.titleLabel.TabIndex = 4;
			this.titleLabel.Text = StringResolver.GetString("", 60284);
			this.refreshButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.refreshButton.Location = new Point(12, 304);
			this.refreshButton.Name = StringResolver.GetString("", 57767);
			this.refreshButton.Size = new Size(75, 23);
			this.refreshButton.TabIndex = 5;
			this.refreshButton.Text = StringResolver.GetString("", 62734);
			this.refreshButton.UseVisualStyleBackColor = true;
			this.refreshButton.Click += RefreshButton_Click;
			this.AutoScaleDimensions = new SizeF(6f, 13f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.Window;
			this.ClientSize = new Size(524, 339);
			this.Controls.Add(this.refreshButton);
			this.Controls.Add(this.titleLabel);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.installButton);
			this.Controls.Add(this.deploymentsListBox);
			this.Icon = Resources.Resources.Icon;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new Size(540, 378);
			this.Name = StringResolver.GetString("", 62633);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = StringResolver.GetString("", 59557);
			this.TopMost = true;
			this.FormClosing += Deployments_FormClosing;
			this.Load += Deployments_Load;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
