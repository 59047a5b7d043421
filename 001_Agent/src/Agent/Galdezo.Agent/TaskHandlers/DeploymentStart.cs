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
            LogManager.Write(LogLevel.Info, "Starting package {ID}:{Stage}", ID, Stage);

            var package = ZoneContext.Zone.Database.Get(ID, Stage);
            if (package == null)
            {
                LogManager.Write(LogLevel.Error, "Unable to start package {ID}. Package was not found", ID);
                return;
            }

            LogManager.Write(LogLevel.Info, "Downloading package {ID}:{Stage}", ID, package.Stage);

            var context = new ExecuteContext();
            if (progress != null)
                progress.Name = $"Preparing {package.Name}";

            if (package.TryDownload(ZoneContext, context))
            {
                LogManager.Write(LogLevel.Info, "Package {Name} : {ID} was removed", package.Name, package.ID);
                return;
            }

            if (Single)
            {
                LogManager.Write(LogLevel.Info, "Starting package {Name} : {ID} by {Source}", package.Name, package.ID,
                    ZoneContext.User == null ? "Service" : "User");
            }
            else
            {
                LogManager.Write(LogLevel.Info, "Resuming package {Name}:{ID} by {Source}", package.Name, package.ID,
                    ZoneContext.User == null ? "Service" : "User");
            }

            try
            {
                if (Configuration.Deployment.Enabled)
                {
                    Configuration.Deployment.Resume = package.ID.ToString();
                    Configuration.Save(ConfigurationType.Local);
                }

                package.Execute(ZoneContext, new Progress(2, progress), null, !Single, context);

                if (Configuration.Deployment.Enabled)
                {
                    Configuration.Deployment.Enabled = false;
                    Configuration.Deployment.Resume = null;
                    Configuration.Save(ConfigurationType.Local);
                }
            }
            catch (DeployException ex)
            {
                if (ex.ResumeAction == ResumeAction.Reset)
                {
                    LogManager.Write(LogLevel.Info, "Deployment of package {Name}:{ID} by {Source} was reset.",
                        package.Name, package.ID, ZoneContext.User == null ? "Service" : "User");
                    return;
                }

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
                    LogManager.Write(LogLevel.Info, "Deployment of package {Name}:{ID} by {Source} has ended", package.Name,
                        package.ID, ZoneContext.User == null ? "Service" : "User");
                    return;
                }

                LogManager.Write(LogLevel.Info, "Deployment of package {Name}:{ID} by {Source} failed", package.Name,
                    package.ID, ZoneContext.User == null ? "Service" : "User");
                throw;
            }
            
            LogManager.Write(LogLevel.Info, "Deployment of package {Name}:{ID} by {Source} succeeded", package.Name,
                package.ID, ZoneContext.User == null ? "Service" : "User");
        }
    }
}
