/*
 * Runs the install of one package at a given stage. It looks the package up in the zone, stops if
 * Match reports the package removed, builds the package variables and calls PerformInstall. When
 * deployment is enabled in configuration, the package ID is saved to the local configuration as
 * Resume before the install, and both Resume and Enabled are cleared afterwards. A DeployException
 * is handled by its ResumeAction: Reset returns and leaves the configuration as saved, Done clears
 * it and returns, and any other action clears it and rethrows.
 */
using System;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent.TaskHandlers
{
    public class DeploymentStart : TaskHandler
    {
        internal Guid ID { get; private set; }
        internal PackageStage Stage { get; private set; }
        /// <summary>
        /// Single is true for a fresh start and false for a resumed one. It picks the log wording,
        /// and its negation is passed to PerformInstall.
        /// </summary>
        internal bool Single { get; private set; }

        internal DeploymentStart(ZoneContext zoneContext, Guid id, PackageStage stage, Progress progress, bool single)
            : base(zoneContext, progress)
        {
            ID = id;
            Stage = stage;
            Single = single;
        }

        internal override void TaskExecute()
        {
            LogManager.Write(LogLevel.Info, "Starting package {0}:{1}", ID, Stage);

            // A package that is not found is logged, and the task ends without an exception.
            var package = Context.ZoneInfo.Packages.Get(ID, Stage);
            if (package == null)
            {
                LogManager.Write(LogLevel.Error, "Unable to start package {0}. Package was not found", ID);
                return;
            }

            LogManager.Write(LogLevel.Info, "Downloading package {0}:{1}", ID, package.Stage);

            var executeContext = new ExecuteContext();
            if (progress != null)
                progress.Name = $"Preparing {package.Name}";

            // A true result from Match means the package was removed, so nothing is installed.
            if (package.Match(Context, executeContext))
            {
                LogManager.Write(LogLevel.Info, "Package {0} : {1} was removed", package.Name, package.ID);
                return;
            }

            if (Single)
            {
                LogManager.Write(LogLevel.Info, "Starting package {0} : {1} by {2}", package.Name, package.ID,
                    Context.User == null ? "Service" : "User");
            }
            else
            {
                LogManager.Write(LogLevel.Info, "Resuming package {0}:{1} by {2}", package.Name, package.ID,
                    Context.User == null ? "Service" : "User");
            }

            var variables = new VariableSet();
            variables.Set("GALDEZO.PACKAGE.ID", package.ID.ToString());
            variables.Set("GALDEZO.PACKAGE.VERSION", package.Version.ToString());
            // Each run gets its own folder under the package cache, named by a new GUID, so
            // separate runs do not share a path.
            variables.Set("GALDEZO.PACKAGE.PATH", System.IO.Path.Combine(Context.Path.Get("Paths:PackageCache"), Guid.NewGuid().ToString()));

            try
            {
                if (Configuration.Deployment.Enabled)
                {
                    // This is saved before installing, so the local configuration names this
                    // package while the install is under way.
                    Configuration.Deployment.Resume = package.ID.ToString();
                    Configuration.Save(ConfigurationType.Local);
                }

                package.PerformInstall(Context, new Progress(2, progress), variables, !Single, executeContext);

                if (Configuration.Deployment.Enabled)
                {
                    Configuration.Deployment.Enabled = false;
                    Configuration.Deployment.Resume = null;
                    Configuration.Save(ConfigurationType.Local);
                }
            }
            catch (DeployException ex)
            {
                // Reset returns before the cleanup below, so Enabled and Resume stay as they were
                // saved.
                if (ex.ResumeAction == ResumeAction.Reset)
                {
                    LogManager.Write(LogLevel.Info, "Deployment of package {0}:{1} by {2} was reset.",
                        package.Name, package.ID, Context.User == null ? "Service" : "User");
                    return;
                }

                // Errors during cleanup are swallowed so that handling of the original
                // DeployException can carry on.
                try
                {
                    if (Configuration.Deployment.Enabled)
                    {
                        Configuration.Deployment.Enabled = false;
                        Configuration.Deployment.Resume = null;
                        Configuration.Save(ConfigurationType.Local);
                    }
                }
                catch
                {
                }

                if (ex.ResumeAction == ResumeAction.Done)
                {
                    LogManager.Write(LogLevel.Info, "Deployment of package {0}:{1} by {2} has ended", package.Name,
                        package.ID, Context.User == null ? "Service" : "User");
                    return;
                }

                LogManager.Write(LogLevel.Info, "Deployment of package {0}:{1} by {2} failed", package.Name,
                    package.ID, Context.User == null ? "Service" : "User");
                // Any other ResumeAction counts as a failure, and the exception is rethrown with
                // its stack trace intact.
                throw;
            }
            
            // This line is reached only when PerformInstall returns normally.
            LogManager.Write(LogLevel.Info, "Deployment of package {0}:{1} by {2} succeeded", package.Name,
                package.ID, Context.User == null ? "Service" : "User");
        }
    }
}
