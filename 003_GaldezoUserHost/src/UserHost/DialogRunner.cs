using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Thread a dialog up to run on it's own thread.
/// </summary>
internal class DialogRunner
{
    #region Variables

    #region Private

    /* A common dialog that needs its own thread. */
    private readonly CommonDialog _commonDialog;

    /* The thread that is being used. */
    private readonly Thread _dialogThread;

    /* The dialog result. */
    private DialogResult _dialogResult;

    #endregion

    #endregion

    #region Constructor

    /// <summary>
    /// Create a new instance of the DialogRunner class.
    /// </summary>
    /// <param name="commonDialog">The CommonDialog to thread.</param>
    internal DialogRunner(CommonDialog commonDialog)
    {
        _commonDialog = commonDialog;
        _dialogThread = new Thread(CommonDialogThread);
        _dialogThread.SetApartmentState(ApartmentState.STA);
    }

    #endregion

    #region Functions

    #region Internal

    /// <summary>
    /// Show a common dialog.
    /// </summary>
    /// <returns>The dialog result.</returns>
    internal DialogResult Run()
    {
        _dialogThread.Start();
        _dialogThread.Join();

        return _dialogResult;
    }

    #endregion

    #region Private

    /// <summary>
    /// Is ran on a single thread.
    /// </summary>
    private void CommonDialogThread()
    {
        _dialogResult = _commonDialog.ShowDialog(new OwnerWindow());
    }

    #endregion

    #endregion
}
