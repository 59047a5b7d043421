/*
 * Builds the Launcher's browser control, filled to its parent, with ExternalJS as the page's
 * script bridge.
 */
using System.Windows.Forms;

namespace Galdezo.UserHost
{
	public partial class Launcher
	{
		private WebControl CreateWebControl()
		{
			WebControl control = new WebControl
			{
				Name = "_webControl",
				Dock = DockStyle.Fill,
				AllowWebBrowserDrop = false,
				IsWebBrowserContextMenuEnabled = false,
				WebBrowserShortcutsEnabled = true,
				ScriptErrorsSuppressed = true,
				ObjectForScripting = new ExternalJS(this)
			};
			// Wired before returning, so the caller gets a control whose events already reach the
			// Launcher.
			control.NavigateError += WebControlNavigateError;
			control.ExecuteAction += WebControlExecuteAction;
			control.DocumentCompleted += WebControlDocumentComplete;
			return control;
		}
	}
}
