using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.UserHost
{
	/// <summary>
	/// Represents a COM visible class that connects the workspace with the GaldeZo User Host.
	/// </summary>
	[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
	[ComVisible(true)]
	public class ExternalJS
	{
		#region Variables

		#region Private

		/* Store the form. */
        private readonly Form _form;

        /* Check if we are in login mode. */
        private readonly bool _isLogin;

		#endregion

		#endregion

		#region Constructor

		/// <summary>
		/// Create a new instance of the ExternalJS class.
		/// </summary>
		/// <param name="form">The form to close when operation is complete.</param>
		/// <param name="login">Determines if this process is run during the login.</param>
		public ExternalJS(Form form = null, bool login = false)
        {
            _form = form;
            _isLogin = login;
        }

		#endregion

		#region Functions

		#region Public

		/// <summary>
		/// Close the current window.
		/// </summary>
		public void Close()
        {
            _form.Close();
        }

		/// <summary>
		/// Raised when something is logged on.
		/// </summary>
		/// <param name="session">The session GUID.</param>
		/// <param name="identity">The identity.</param>
		/// <param name="workspace">Load the workspace.</param>
		public void LoggedOn(string session, string identity = null, bool workspace = true)
        {
            try
            {
                if (Guid.TryParse(session, out var sessionGuid))
                {
                    AgentService.ApplySession(new SessionContext(sessionGuid, identity));
                }
            }
            catch(Exception ex)
            {
                LogManager.Write(LogLevel.Error, @"An error occured while calling or casting to Guid\Identity", ex);
            }

            if (!workspace || _isLogin) _form.Close();
            if(!workspace) AgentHost.ActiveTray.ShowLogin();
        }

        #endregion

        #endregion
    }
}
