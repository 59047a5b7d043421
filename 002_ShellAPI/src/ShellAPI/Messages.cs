/*
 * Holds the user-facing text used by Program.ShowError and Progress. The per-operation failure
 * templates put the server's reason at {0}. The generic API template puts the error code at {0}
 * and the reason at {1}. Code and Message are the keys read from a failed task's result.
 */
namespace Galdezo.ShellAPI.Enums
{
    public sealed class Messages
    {
        public const string RepairFailed = "Repairing has failed for unknown reasons. \nReason: {0}";
        public const string LaunchFailed = "Launching has failed for unknown reasons. \nReason: {0}";
        public const string InstallFailed = "Installation has failed for unknown reasons. \nReason: {0}";
        public const string OperationFailed = "Operation has failed for unknown reasons. \nReason: {0}";
        public const string UninstallFailed = "Uninstallation has failed for unknown reasons.\nReason: {0}";
        public const string BindingNotFound = "Cannot find binding. \nReason: {0}";
        public const string GaldezoAPIException = "Galdezo Error {0} occurred. Please contact your system administrator. \nReason: \n{1}";
        public const string GaldezoClientException = "Galdezo operating locally failed with an error occurred. Please contact your system administrator. \nReason: \n{0}";

        /// <summary>
        /// Title and description passed to ForceRefreshZone by the inject verb.
        /// </summary>
        public const string InjectTitle = "Injecting";
        public const string InjectDescription = "Injecting Galdezo into your start menu, desktop, startup and connected drives.";

        public const string Code = "Code";

        public const string Message = "Message";
    }
}
