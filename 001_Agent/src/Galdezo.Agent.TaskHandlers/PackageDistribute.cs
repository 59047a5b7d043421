/*
 * Runs the distribution of one package at one stage as a zone task. The package is either handed
 * to the constructor or looked up by ID and stage on first access. TaskExecute resolves the
 * package and skips it when Match succeeds. Otherwise it builds a variable set with the package
 * ID, version and a fresh cache path and calls PerformDistribute. A DeployException is then either
 * swallowed or rethrown, depending on its ResumeAction and the Fallback flag. Callers set Force,
 * Variables, ExecuteContext and Fallback before TaskExecute runs.
 */
using System;
using Galdezo.Logger;
using Galdezo.Agent.BLL;
using Galdezo.Deploy;

namespace Galdezo.Agent.TaskHandlers
{
    public class PackageDistribute : TaskHandler
    {

        private Package package = null;
        /// <summary>
        /// Looks the package up by PackageID and Stage on first use. A null result is not stored,
        /// so a lookup that finds nothing is repeated on every access.
        /// </summary>
        internal Package Package
        {
            get
            {
                if (package == null)
                {
                    package = Context.ZoneInfo.Packages.Get(PackageID, Stage);
                }
                return package;
            }
        }

        private Guid packageID;
        internal Guid PackageID
        {
            get
            {
                return packageID;
            }
            private set
            {
                packageID = value;
            }
        }

        private PackageStage stage;
        internal BLL.PackageStage Stage
        {
            get
            {
                return stage;
            }
            private set
            {
                stage = value;
            }
        }

        private bool priority;
        /// <summary>
        /// Passed as the force argument of PerformDistribute; the value is kept in the field named
        /// priority.
        /// </summary>
        internal bool Force
        {
            get
            {
                return priority;
            }
            set
            {
                priority = value;
            }
        }
        private VariableSet @default;
        /// <summary>
        /// Used as the source of the new variable set built in TaskExecute, before the
        /// package-specific entries are added.
        /// </summary>
        internal VariableSet Variables
        {
            get
            {
                return @default;
            }
            set
            {
                @default = value;
            }
        }
        private ExecuteContext context = null;
        /// <summary>
        /// Null unless a caller sets it; handed unchanged to both Match and PerformDistribute.
        /// </summary>
        internal Deploy.ExecuteContext ExecuteContext
        {
            get
            {
                return context;
            }
            set
            {
                context = value;
            }
        }

        private bool fallback = false;
        /// <summary>
        /// Only matters for Recover and Fallback exceptions: false ends the task quietly, true
        /// rethrows.
        /// </summary>
        internal Boolean Fallback
        {
            get
            {
                return fallback;
            }
            set
            {
                fallback = value;
            }
        }

        /// <summary>
        /// ID and stage are copied from the given package, so the lazy getter returns it without a
        /// lookup; a null package fails here on package.ID.
        /// </summary>
        internal PackageDistribute(ZoneContext context, Package package, Deploy.Progress progress = null)
            : base(context, progress)
        {
            this.package = package;
            this.PackageID = package.ID;
            this.Stage = package.Stage;
        }

        /// <summary>
        /// The package field stays null, so the first read of Package performs the lookup.
        /// </summary>
        internal PackageDistribute(ZoneContext context, Guid packageID, PackageStage stage, Deploy.Progress progress = null)
            : base(context, progress)
        {
            this.PackageID = packageID;
            this.Stage = stage;
        }



        internal override void TaskExecute()
        {
            LogManager.Write(LogLevel.Info, "PackageDistribute id={0}, stage={1}", PackageID, Stage);

            if (Package == null)
            {
                LogManager.Write(LogLevel.Error, "package not found ID={0}", PackageID);
                return;
            }

            LogManager.Write(LogLevel.Info, "size {0} for stage {1}", PackageID, Package.Stage);

            if (progress != null) progress.Name = "Package - " + Package.Name;

            // A match means nothing needs distributing, so the task ends before any variables are
            // built.
            if (Package.Match(Context, ExecuteContext))
            {
                LogManager.Write(LogLevel.Info, "package {0} version {1}, {2} is installed", Package.Name, Package.ID, Package.Version);
                return;
            }

            VariableSet set = new VariableSet(this.Variables);
            set.Set("GALDEZO.PACKAGE.ID", Package.ID.ToString());
            set.Set("GALDEZO.PACKAGE.VERSION", Package.Version.ToString());
            // A new GUID folder under the PackageCache path is chosen on every run, so repeated
            // runs of the same package get different paths.
            set.Set("GALDEZO.PACKAGE.PATH", System.IO.Path.Combine(Context.Path.Get("Paths:PackageCache"), System.Guid.NewGuid().ToString()));

            LogManager.Write(LogLevel.Info, "do step {0}, id = {1}, version = {2}", Package.Name, Package.ID, Package.Version);

            if (LogManager.HasLogLevel(LogLevel.Debug))
            {
                foreach (var kv in set.List())
                {
                    LogManager.Write(LogLevel.Debug, "    {0} : {1}", kv.Key, kv.Value);
                }
            }

            try
            {
                Package.PerformDistribute(Context, progress, set, Force, true, ExecuteContext);
            }
            catch (DeployException ex)
            {
                // Break ends the task without rethrowing and without the finish log line.
                if (ex.ResumeAction == ResumeAction.Break)
                {
                    return;
                }
                else if (ex.ResumeAction == ResumeAction.Recover)
                {
                    LogManager.Write(LogLevel.Info, "recover do step {0}, id = {1}, version = {2}", Package.Name, Package.ID, Package.Version);
                    if (!this.fallback) return;
                }
                else if (ex.ResumeAction == ResumeAction.Fallback)
                {
                    LogManager.Write(LogLevel.Info, "fallback do step {0}, id = {1}, version = {2}", Package.Name, Package.ID, Package.Version);
                    if (!this.fallback) return;
                }
                else
                {
                    LogManager.Write(LogLevel.Info, "error do step {0}, id = {1}, version = {2}", Package.Name, Package.ID, Package.Version);
                }
                // Reached for Recover or Fallback when fallback is true, and for any other
                // ResumeAction; a bare throw keeps the original stack trace.
                throw;
            }

            LogManager.Write(LogLevel.Info, "finish do step {0}, id = {1}, version = {2}", Package.Name, Package.ID, Package.Version);
        }

    }
}
