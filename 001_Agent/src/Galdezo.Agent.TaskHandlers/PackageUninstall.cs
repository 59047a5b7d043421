/*
 * Task handler that uninstalls one package for a zone. It resolves the package by ID and stage,
 * builds a variable set holding the package ID, version and a fresh working path, and runs the
 * package's uninstall. Outcomes are logged, and a DeployException either ends the task quietly or
 * is rethrown, depending on its resume action and the Standalone flag. Variables, ExecuteContext,
 * Standalone and Force are read when the task executes, so they must be set before it runs.
 */
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.Agent.TaskHandlers
{
    public class PackageUninstall : TaskHandler
    {
        private Package m_package;
        private Guid m_id;

        /// <summary>
        /// The package is looked up lazily and cached; a null result is not cached, so the lookup
        /// repeats on the next read.
        /// </summary>
        internal Package Package => this.m_package ?? (this.m_package = this.Context.ZoneInfo.Packages.Get(this.ID, this.Stage));

        internal Guid ID
        {
            get => this.m_id;
            private set => this.m_id = value;
        }

        internal PackageStage Stage { get; private set; }

        internal VariableSet Variables { get; set; }

        internal ExecuteContext ExecuteContext { get; set; }

        internal bool Standalone { get; set; }

        internal bool Force { get; set; }

        internal PackageUninstall(ZoneContext context, Guid id, PackageStage stage, Progress progress = null) : base(context, progress)
        {
            this.ID = id;
            this.Stage = stage;
        }

        internal override void TaskExecute()
        {
            LogManager.Write(LogLevel.Info, StringTable.Get(60356), new object[]
            {
                this.ID,
                this.Stage
            });
            Package package = this.Package;
            // An unknown package ID ends the task with only a warning, and no exception reaches
            // the caller.
            if (package == null)
            {
                LogManager.Write(LogLevel.Warning, StringTable.Get(59992), this.ID);
                return;
            }
            LogManager.Write(LogLevel.Info, StringTable.Get(61321), new object[]
            {
                this.ID,
                package.Stage
            });
            // progress is optional, so its display name is set only when a progress object was
            // supplied.
            if (base.progress != null)
            {
                base.progress.Name = StringTable.Get(61667) + package.Name;
            }
            // Built from the caller's Variables, then given the package ID, version and a working
            // path for this uninstall.
            VariableSet variableSet = new VariableSet(new VariableSet[]
            {
                this.Variables
            });
            variableSet.Set(StringTable.Get(58311), package.ID.ToString());
            variableSet.Set(StringTable.Get(61722), package.Version.ToString());
            // The path joins a context path with a new GUID, so each run gets a different
            // directory name.
            variableSet.Set(StringTable.Get(59761), Path.Combine(this.Context.Path.Get(StringTable.Get(60894)), Guid.NewGuid().ToString()));
            LogManager.Write(LogLevel.Info, StringTable.Get(63066), new object[]
            {
                package.Name,
                package.ID,
                package.Version
            });
            // Variables are listed only when Debug logging is enabled, so the set is not walked
            // otherwise.
            if (LogManager.HasLogLevel(LogLevel.Debug))
            {
                foreach (KeyValuePair<string, string> current in variableSet.List())
                {
                    LogManager.Write(LogLevel.Debug, StringTable.Get(59565), new object[]
                    {
                        current.Key,
                        current.Value
                    });
                }
            }
            try
            {
                package.PerformUninstall(this.Context, base.progress, variableSet, this.ExecuteContext, this.Force);
            }
            catch (DeployException ex)
            {
                // Cancel ends the task without a further log entry and without rethrowing.
                if (ex.ResumeAction == ResumeAction.Cancel)
                {
                    return;
                }
                if (ex.ResumeAction == ResumeAction.Reboot)
                {
                    LogManager.Write(LogLevel.Info, StringTable.Get(60136), new object[]
                    {
                        package.Name,
                        package.ID,
                        package.Version
                    });
                    // Reboot and Logoff are logged, then swallowed when Standalone is false; a
                    // Standalone task falls through to the rethrow.
                    if (!this.Standalone)
                    {
                        return;
                    }
                }
                else if (ex.ResumeAction == ResumeAction.Logoff)
                {
                    LogManager.Write(LogLevel.Info, StringTable.Get(58226), new object[]
                    {
                        package.Name,
                        package.ID,
                        package.Version
                    });
                    if (!this.Standalone)
                    {
                        return;
                    }
                }
                else
                {
                    // Any other resume action is logged and then rethrown.
                    LogManager.Write(LogLevel.Info, StringTable.Get(58458), new object[]
                    {
                        package.Name,
                        package.ID,
                        package.Version
                    });
                }
                throw;
            }
            // Reached only when PerformUninstall returns normally.
            LogManager.Write(LogLevel.Info, StringTable.Get(60796), new object[]
            {
                package.Name,
                package.ID,
                package.Version
            });
        }
    }
}
