/*
 * Asks the user on its own STA thread whether to trust a server. On Yes it adds the server as
 * trusted and saves the configuration. Run blocks until the dialog closes, and Result reads None
 * until then.
 */
using System.Threading;
using System.Windows.Forms;

internal class TrustPrompt
{
	private Thread thread;

	private readonly string server;

	private DialogResult result;

	public DialogResult Result
	{
		get
		{
			return result;
		}
		private set
		{
			result = value;
		}
	}

	private readonly OwnerWindow owner = new OwnerWindow();

	internal TrustPrompt(string server)
	{
		this.server = server;
		thread = new Thread(ShowPrompt);
		thread.SetApartmentState(ApartmentState.STA);
	}

	private void ShowPrompt()
	{
		string text = string.Format(Strings.Get("", 63273), server, Galdezo.Agent.Config.Configuration.Branding.Name ?? Strings.Get("", 57371));
		// Button2 is the default, so pressing Enter answers No.
		Result = MessageBox.Show(owner, text, Galdezo.Agent.Config.Configuration.Branding.Name ?? Strings.Get("", 57371), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
		thread = null;
		if (Result == DialogResult.Yes)
		{
			Galdezo.Agent.Config.Configuration.AddTrustedServer(server);
			Galdezo.Agent.Config.Configuration.Save();
		}
	}

	internal void Run()
	{
		// ShowPrompt clears the field, so the local copy keeps Join working. After one run the
		// field is null and later calls do nothing.
		Thread promptThread = thread;
		promptThread?.Start();
		promptThread?.Join();
	}
}
