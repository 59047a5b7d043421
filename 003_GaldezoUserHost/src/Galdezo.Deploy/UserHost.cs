using System.Windows.Forms;

namespace Galdezo.Deploy
{
	/// <summary>The user host's own state that deploy code running in it reaches.</summary>
	public static class UserHost
	{
		/// <summary>The host's main (tray) form: the UI thread's window.</summary>
		public static Form mainForm { get; set; }
	}
}
