/*
 * Runs a command of a package as an agent task. The constructor fixes the package id and stage,
 * Command selects what to run, and the Package property looks the package up on first use.
 * TaskExecute resolves the package and returns early when it is missing or when Match is true.
 * Otherwise it builds a variable set holding the package id, version and a fresh cache path, calls
 * PerformLaunch, and then reports the launch to the workspace items. A DeployException either ends
 * the task quietly or is rethrown, depending on its ResumeAction and the Recursive flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent.TaskHandlers
{
	public class PackageLaunch : TaskHandler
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

		internal string Command
		{
			get;
			set;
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

		internal PackageLaunch(ZoneContext zoneContext, Guid packageId, Galdezo.Agent.BLL.PackageStage stage, Galdezo.Deploy.Progress parentProgress = null) : base(zoneContext, parentProgress)
		{
			this.PackageID = packageId;
			this.PackageStage = stage;
		}

		internal override void TaskExecute()
		{
			LogManager.Write(LogLevel.Info, "Starting PackageLaunch Task with arguments: Package={0}, State={1}", this.PackageID, this.PackageStage);

			Galdezo.Agent.BLL.Package package = this.Package;
			if (package == null)
			{
				LogManager.Write(LogLevel.Warning, "Requested package with id {0} not found", this.PackageID);
				return;
			}
			LogManager.Write(LogLevel.Info, "Preparing launch of package {0} with current state {1}", this.PackageID, package.Stage);
					
			if (progress != null)
				progress.Name = "Launch package " + package.Name;

			// When Match is true the whole launch is skipped, not just an install step, and
			// PostLaunchPackage is not called either.
			if (package.Match(Context, ExecuteContext))
			{
				LogManager.Write(LogLevel.Info, "Package {0} {1} {2} is already installed exec plan skipped", package.Name, package.ID, package.Version, this.Command);
				return;
			}
			// The GALDEZO.PACKAGE entries go into this new set built from Variables, not into the
			// Variables property.
			VariableSet variables = new VariableSet(this.Variables);
			variables.Set("GALDEZO.PACKAGE.ID", package.ID.ToString());
			variables.Set("GALDEZO.PACKAGE.VERSION", package.Version.ToString());
			// A new GUID on each run gives every launch its own folder path under the package
			// cache, such as PackageCache\<new guid>.
			variables.Set("GALDEZO.PACKAGE.PATH", System.IO.Path.Combine(Context.Path.Get("Paths:PackageCache"), Guid.NewGuid().ToString()));

			LogManager.Write(LogLevel.Info, "Starting execution of package: {0} {1} {2} for command {3}", package.Name, package.ID, package.Version, this.Command);
			if (LogManager.HasLogLevel(LogLevel.Verbose))
			{
				foreach (KeyValuePair<string, string> v in variables.List())
					LogManager.Write(LogLevel.Verbose, "{0} = {1}", v.Key, v.Value);
			}
			try
			{
				package.PerformLaunch(Context, new Progress(3, progress), variables, Force, Command, ExecuteContext);
				try
				{
					// Reporting the launch is best effort. Every exception from this call is
					// swallowed, so a failed report never makes a finished launch fail or reach
					// the DeployException handler below.
					Context.WorkspaceItems.PostLaunchPackage(package.ID, Context.ZoneInfo.ID, Command);
				}
				catch { }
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
					LogManager.Write(LogLevel.Info, "Forced to mark as done package execution {0} ({1} {2}) for command: {3}", package.Name, package.ID, package.Version, this.Command);
					if (!Recursive) return;
				}
				else if (ex.ResumeAction == ResumeAction.Ignore)
				{
					LogManager.Write(LogLevel.Info, "Forced to ignore package execution failure {0} ({1} {2}) for command: {3}", package.Name, package.ID, package.Version, this.Command);
					if (!Recursive) return;
				}
				else
				{
					LogManager.Write(LogLevel.Info, "Package execution failed {0} ({1} {2}) for command: {3}", package.Name, package.ID, package.Version, this.Command);
				}
				// A bare throw keeps the original stack trace and ResumeAction for the caller.
				throw;
			}
			LogManager.Write(LogLevel.Info, "Done execution of package {0} ({1} {2}) for command: {3}", package.Name, package.ID, package.Version, this.Command);
		}
	}
}
