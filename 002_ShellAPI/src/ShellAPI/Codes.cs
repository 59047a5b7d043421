namespace Galdezo.ShellAPI.Enums
{
    // The error codes the agent sends (Task.Result "code", REST error "code") for the failures ShellAPI tells apart.
    public sealed class Codes
    {
        public const string API_V3_OperationFailedException = "GENERAL_EXCEPTION";
        public const string API_V3_BindingNotFoundException = "NotFound";
        public const string API_V3_UninstallationFailedException = "PACKAGE_UNINSTALL_FAULT";
        public const string API_V3_RepairFailedException = "PACKAGE_UNPACK_FAULT";
        public const string API_V3_InstallationFailedException = "PACKAGE_INSTALLER_FAULT";
        public const string API_V3_LaunchFailedException = "PACKAGE_EXECUTE_FAULT";
        public const string API_V3_SessionNotFoundOrExpiredException = "SessionNotFoundOrExpired";
    }
}
