/*
 * Runs a single package installation as an agent task. The constructor fixes the package id and
 * stage, and the Package property looks the package up on first use. TaskExecute resolves the
 * package and stops early when it is missing or when Match reports it already in place. Otherwise
 * it builds a variable set holding the package id, version and a fresh cache path, then calls
 * PerformInstall. A DeployException either ends the task quietly or is rethrown, depending on its
 * ResumeAction and the Recursive flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent.TaskHandlers
{
	public class PackageInstall : TaskHandler
	{
		Galdezo.Agent.BLL.Package package;

		internal Galdezo.Agent.BLL.Package Package
		{
			get
			{
				// Only a non-null result is cached, so when Get returns null the lookup runs again
				// on the next access.
				if (package == null)
					package = Context.ZoneInfo.Packages.Get(PackageID, PackageStage);
				return package;
			}
		}

		internal Guid PackageID
		{
			get;
			private set;
		}

		internal Galdezo.Agent.BLL.PackageStage PackageStage
		{
			get;
			private set;
		}

		internal bool Force
		{
			get;
			set;
		}

		internal Galdezo.Deploy.VariableSet Variables
		{
			get;
			set;
		}

		internal Galdezo.Deploy.ExecuteContext ExecuteContext
		{
			get;
			set;
		}

		internal bool Recursive
		{
			get;
			set;
		}

		internal PackageInstall(ZoneContext zoneContext, Guid packageId, Galdezo.Agent.BLL.PackageStage stage, Galdezo.Deploy.Progress parentProgress = null) : base(zoneContext, parentProgress)
		{
			this.PackageID = packageId;
			this.PackageStage = stage;
		}

		internal override void TaskExecute()
		{
			LogManager.Write(LogLevel.Info, "Starting PackageInstall Task with arguments: Package={0}, State={1}", this.PackageID, this.PackageStage);

			Galdezo.Agent.BLL.Package package = this.Package;
			// A missing package ends the task with a warning instead of an exception, so the
			// caller sees the task complete.
			if (package == null)
			{
				LogManager.Write(LogLevel.Warning, "Requested package with id {0} not found", this.PackageID);
				return;
			}
			LogManager.Write(LogLevel.Info, "Preparing installation of package {0} with current state {1}", this.PackageID, package.Stage);

			if (progress != null)
				progress.Name = "Install package " + package.Name;

			if (package.Match(Context, ExecuteContext))
			{
				LogManager.Write(LogLevel.Info, "Package {0} {1} is already installed", package.Name, package.ID, package.Version);
				return;
			}
			// The three GALDEZO.PACKAGE entries are set on this new set built from Variables, not
			// on the Variables property itself.
			VariableSet variables = new VariableSet(this.Variables);
			variables.Set("GALDEZO.PACKAGE.ID", package.ID.ToString());
			variables.Set("GALDEZO.PACKAGE.VERSION", package.Version.ToString());
			// A new GUID on each run gives every install attempt its own folder path under the
			// package cache, such as PackageCache\<new guid>.
			variables.Set("GALDEZO.PACKAGE.PATH", System.IO.Path.Combine(Context.Path.Get("Paths:PackageCache"), Guid.NewGuid().ToString()));

			LogManager.Write(LogLevel.Info, "Starting Installation of package: {0} {1} {2}", package.Name, package.ID, package.Version);
			if (LogManager.HasLogLevel(LogLevel.Verbose))
			{
				foreach (KeyValuePair<string, string> v in variables.List())
					LogManager.Write(LogLevel.Verbose, "{0} = {1}", v.Key, v.Value);				
			}
			try
			{
				package.PerformInstall(Context, new Progress(2, progress), variables, Force, ExecuteContext);
			}
			catch (DeployException ex)
			{
				// Cancel returns with no log entry. Done and Ignore are logged and end the task
				// normally unless Recursive is set, in which case they fall through to the rethrow
				// so an enclosing task sees them. Any other action is logged as a failure and
				// rethrown.
				if (ex.ResumeAction == ResumeAction.Cancel)
					return;

				if (ex.ResumeAction == ResumeAction.Done)
				{
					LogManager.Write(LogLevel.Info, "Forced to mark as done package installation {0} ({1} {2})", package.Name, package.ID, package.Version);
					if (!Recursive) return;
				}
				else if (ex.ResumeAction == ResumeAction.Ignore)
				{
					LogManager.Write(LogLevel.Info, "Forced to ignore package installation failure {0} ({1} {2})", package.Name, package.ID, package.Version);
					if (!Recursive) return;
				}
				else
				{
					LogManager.Write(LogLevel.Info, "Package installation failed {0} ({1} {2})", package.Name, package.ID, package.Version);
				}
				// A bare throw keeps the original stack trace and ResumeAction for the caller.
				throw;
			}

			LogManager.Write(LogLevel.Info, "Done Installation of package {0} ({1} {2})", package.Name, package.ID, package.Version);
		}
	}
}
