using System;
using System.Windows.Forms;

/// <summary>
/// Represents the materialized version of the IWin32Window interface.
/// </summary>
internal class OwnerWindow : IWin32Window
{
    #region Variables

    #region Private

    /* Holds the window handle. */
    private readonly IntPtr _handle;

    #endregion

    #endregion

    #region Constructor

    /// <summary>
    /// Create a new instance of the OwnerWindow class.
    /// </summary>
    internal OwnerWindow()
    {
        _handle = NativeMethods.GetConsoleWindow();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Represents the window handle.
    /// </summary>
    public IntPtr Handle
    {
        get { return _handle; }
    }

    #endregion
}
