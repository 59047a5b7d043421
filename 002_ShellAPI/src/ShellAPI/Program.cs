/*
 * Command-line entry point that turns the verb in the first argument (inject, login, execute or
 * synchronize) into one call on the agent service. It retries the whole dispatch up to eight
 * times. Network failures are retried after a one-second pause. An expired session triggers at
 * most one logon through RestRecovery, and the finally block logs that session off again. Item
 * actions run through Progress, which blocks until its window closes. Errors from either path
 * reach ShowError, which formats them and sets exit code 1, except that a failed login is not
 * shown.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using Galdezo.Rest;
using Galdezo.ShellAPI;
using Galdezo.ShellAPI.Enums;
using Galdezo.Common;
using Galdezo.Agent.Config;
using Galdezo.API.Agent.V3;
using System.Collections.Generic;

static class Program
{
    /// <summary>
    /// Maps a RestException's Code to a per-operation template that carries only the reason.
    /// Unknown codes fall back to the generic template, which also shows the code, and any other
    /// exception uses the local-client template. Example: code API_V3_RepairFailedException with
    /// message "disk full" gives "Repairing has failed for unknown reasons." and then "Reason: disk
    /// full" on the next line.
    /// </summary>
    internal static void ShowError(Exception ex)
    {
        Environment.ExitCode = 1; // an error shown (also by the Progress window) ends the program with 1
        RestException rx = ex as RestException;
        string message;
        if (rx != null)
        {
            switch (rx.Code)
            {
                case Codes.API_V3_OperationFailedException:
                    message = string.Format(Messages.OperationFailed, ex.Message);
                    break;
                case Codes.API_V3_BindingNotFoundException:
                    message = string.Format(Messages.BindingNotFound, ex.Message);
                    break;
                case Codes.API_V3_UninstallationFailedException:
                    message = string.Format(Messages.UninstallFailed, ex.Message);
                    break;
                case Codes.API_V3_RepairFailedException:
                    message = string.Format(Messages.RepairFailed, ex.Message);
                    break;
                case Codes.API_V3_InstallationFailedException:
                    message = string.Format(Messages.InstallFailed, ex.Message);
                    break;
                case Codes.API_V3_LaunchFailedException:
                    message = string.Format(Messages.LaunchFailed, ex.Message);
                    break;
                default:
                    message = string.Format(Messages.GaldezoAPIException, rx.Code, ex.Message);
                    break;
            }
        }
        else
        {
            message = string.Format(Messages.GaldezoClientException, ex.Message);
        }

        // Interactive sessions get a message box on the default desktop; non-interactive ones only
        // write the text to the console.
        if (Environment.UserInteractive)
        {
            MessageBox.Show(message, Configuration.Branding.Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
        }
        else
        {
            Console.WriteLine(message);
        }
    }

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // GetCommandLineArgs puts the executable path at index 0, so the verb is args[1] and its
        // operands start at args[2].
        string[] args = Environment.GetCommandLineArgs();

        // variables
        bool doLogin = false;
        // User name passed to LogonUser. While it is null, a session-expired failure on the first
        // pass waits and retries instead of logging on.
        string username = null;

        bool silent = false;
        // Stays true unless login names a context other than offline or expired. Only then do
        // network errors stop retrying after the second attempt.
        bool stayConnected = true;
        // Suppresses the error dialog for the login verb, so a failed login only yields exit code
        // 1.
        bool loginRequested = false;
        bool error = false;

        // With no verb at all the process exits with 1 at once.
        if (args == null || args.Length <= 1)
        {
            Environment.Exit(1);
        }

        try
        {
            int maxRetries = 8;

            // The post-decrement allows at most eight passes, and inside the catch maxRetries
            // counts the passes still left: 7 after the first failure, 0 after the eighth. Each
            // successful branch returns out of Main, so finally still runs and the exit code is
            // whatever Environment.ExitCode holds, which is 1 if Progress showed an error.
            while (maxRetries-- > 0)
            {
                try
                {
                    // A break leaves only this switch, not the loop. Missing operands or an
                    // unknown verb or action therefore re-run the dispatch until the passes run
                    // out, and the program then exits with 0.
                    switch (args[1])
                    {
                        case "inject":
                            ServiceClient.ForceRefreshZone(Messages.InjectTitle, Messages.InjectDescription, true);
                            return;
                        case "login":
                            if (args.Length == 2)
                            {
                                break;
                            }

                            string context = args[2];

                            // offline and expired keep network retries going. offline also logs on
                            // silently with no user name, while every other context logs on as the
                            // current Windows user. These values matter only if RefreshZone
                            // throws.
                            stayConnected = string.Equals("offline", context, StringComparison.OrdinalIgnoreCase) || string.Equals("expired", context, StringComparison.OrdinalIgnoreCase);
                            silent = string.Equals("offline", context, StringComparison.OrdinalIgnoreCase);
                            username = string.Equals("offline", context, StringComparison.OrdinalIgnoreCase) ? null : Environment.UserName;
                            // Set before RefreshZone so that a failure there is not shown by
                            // ShowError.
                            loginRequested = true;

                            ServiceClient.RefreshZone(context, true);
                            return;
                        case "execute":
                            if (args.Length == 2)
                            {
                                break;
                            }

                            string action = args[2];

                            switch (action)
                            {
                                case "doDistribute":
                                    // doDistribute, doInstall and doUninstall need args[3] to
                                    // parse as a Guid and pass it re-formatted by Guid.ToString.
                                    // doRepair and doLaunch pass any non-blank args[3] as is. A
                                    // bad or missing ID returns quietly.
                                    if (args.Length <= 3)
                                    {
                                        return;
                                    }

                                    if (!Guid.TryParse(args[3], out Guid distributeItemID))
                                    {
                                        return;
                                    }

                                    {
                                        // An unknown ID yields a null item and, through ?., a null
                                        // task, which RunOnStaThread ignores.
                                        WorkspaceItem item = ServiceClient.Service.Zone.Workspace.Items.Get(distributeItemID.ToString());

                                        // An optional args[4] is forwarded as the single "ID"
                                        // entry; without it the action gets null.
                                        Task distributeTask = item?.Distribute(args.Length > 4 ? new Dictionary<string, string>()
                                        {
                                            { "ID", args[4] },
                                        } : null);

                                        // Blocks until the progress window closes. The window
                                        // stays hidden while the task reports itself hidden, and
                                        // the user may close it.
                                        Progress.RunOnStaThread(distributeTask, true, true);
                                    }

                                    return;
                                case "doInstall":
                                    if (args.Length <= 3)
                                    {
                                        return;
                                    }

                                    if (!Guid.TryParse(args[3], out Guid installItemID))
                                    {
                                        return;
                                    }

                                    {
                                        WorkspaceItem item = ServiceClient.Service.Zone.Workspace.Items.Get(installItemID.ToString());

                                        Task installTask = item?.Install(args.Length > 4 ? new Dictionary<string, string>()
                                        {
                                            { "ID", args[4] },
                                        } : null);

                                        Progress.RunOnStaThread(installTask, true, true);
                                    }

                                    return;
                                case "doRepair":
                                    if (args.Length <= 3)
                                    {
                                        return;
                                    }

                                    if (string.IsNullOrWhiteSpace(args[3]))
                                    {
                                        return;
                                    }

                                    {
                                        WorkspaceItem item = ServiceClient.Service.Zone.Workspace.Items.Get(args[3]);

                                        Task repairTask = item?.Repair(args.Length > 4 ? new Dictionary<string, string>()
                                        {
                                            { "ID", args[4] },
                                        } : null);

                                        Progress.RunOnStaThread(repairTask, true, true);
                                    }

                                    return;
                                case "doLaunch":
                                    if (args.Length <= 3)
                                    {
                                        return;
                                    }

                                    if (string.IsNullOrWhiteSpace(args[3]))
                                    {
                                        return;
                                    }

                                    {
                                        WorkspaceItem item = ServiceClient.Service.Zone.Workspace.Items.Get(args[3]);

                                        Task launchTask = item?.Launch(args.Length > 4 ? new Dictionary<string, string>()
                                        {
                                            { "ID", args[4] },
                                        } : null);

                                        Progress.RunOnStaThread(launchTask, true, true);
                                    }

                                    return;
                                case "doUninstall":
                                    if (args.Length <= 3)
                                    {
                                        return;
                                    }

                                    if (!Guid.TryParse(args[3], out Guid uninstallItemID))
                                    {
                                        return;
                                    }

                                    {
                                        WorkspaceItem item = ServiceClient.Service.Zone.Workspace.Items.Get(uninstallItemID.ToString());

                                        // Uninstall takes no parameters, so any args[4] is ignored
                                        // here.
                                        Task uninstallTask = item?.Uninstall();

                                        Progress.RunOnStaThread(uninstallTask, true, true);
                                    }

                                    return;
                            }
                            break;
                        case "synchronize":
                            if (args.Length == 2)
                            {
                                break;
                            }

                            // Synchronization never names a user. A session-expired failure on the
                            // first pass therefore waits, and later passes log on with a null
                            // name.
                            username = null;

                            string synchronize = args[2];

                            switch (synchronize)
                            {
                                case "doDeployments":
                                    Configuration.Load(ConfigurationType.User);
                                    Deployments.RunAutoStart();
                                    return;
                                case "doDeployment":
                                    if (args.Length <= 3)
                                    {
                                        return;
                                    }

                                    if (!Guid.TryParse(args[3], out Guid deploymentID))
                                    {
                                        return;
                                    }

                                    Deployments.InstallDeployment(deploymentID, false);
                                    return;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The eighth failure is rethrown whatever its type.
                    if (maxRetries == 0)
                    {
                        throw;
                    }

                    // offline stay connected
                    if (ex is WebException || ex is SocketException)
                    {
                        // With stayConnected false only the first network failure (maxRetries 7)
                        // is retried; the second is rethrown.
                        if (!stayConnected && maxRetries < 7)
                        {
                            throw;
                        }

                        Thread.Sleep(1000);
                    }
                    else if (ex is RestException rx)
                    {
                        // An expired session on the first pass with no user name just waits 2 s
                        // and retries. Otherwise it logs on once and retries immediately. Any
                        // later expiry only waits 2 s and uses up the remaining passes.
                        if (string.Equals(rx.Code, Codes.API_V3_SessionNotFoundOrExpiredException, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!doLogin)
                            {
                                if (username == null && maxRetries >= 7)
                                {
                                    Thread.Sleep(2000);
                                    continue;
                                }

                                // doLogin is set right after, so LogonUser runs at most once per
                                // run; doLogin also tells finally to log off.
                                RestRecovery.LogonUser(username, silent);

                                doLogin = true;

                                continue;
                            }

                            Thread.Sleep(2000);

                            continue;
                        }

                        // Any other REST error, and any exception that is neither network nor
                        // REST, ends the retries at once.
                        throw;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Login failures are not shown, but still exit with 1.
            if (!loginRequested)
            {
                ShowError(ex);
            }

            error = true;
        }
        finally
        {
            // logout.
            if (doLogin && RestRecovery.HasSession)
            {
                // Logs off only a session this run created through LogonUser, and only if it still
                // exists.
                RestRecovery.LogoffUser();
            }
        }

        // Reached only after an exception or when the passes run out without a return; every
        // successful branch returned earlier.
        Environment.Exit(error ? 1 : 0);
    }
}
