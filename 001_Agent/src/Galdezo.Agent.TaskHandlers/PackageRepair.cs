/*
 * Repairs one package of a zone at a given stage. The package is looked up by ID and stage. It is
 * skipped if it is missing or if it already matches the execute context. Otherwise it is run
 * through PerformOnDemandFile with a variable set built from Variables plus the package ID,
 * version and a freshly generated path. A DeployException is handled by its ResumeAction: Cancel
 * returns quietly, the two Continue actions return unless ThrowOnContinue is set, and any other
 * action is logged and rethrown. Reason, Variables, ExecuteContext and ThrowOnContinue are read
 * during TaskExecute, so they must be set before it runs.
 */
namespace Galdezo.Agent.TaskHandlers
{
	using System;
	using System.IO;
	using System.Resources;
	using Galdezo;
	using Galdezo.API.Server.V2.Agent;
	using Galdezo.Cache;
	using Galdezo.Common;
	using Galdezo.Deploy;
	using Galdezo.Json.Db;
	using Galdezo.Logger;
	using Galdezo.Rest;
	using Galdezo.Common.Restorted;
	using Galdezo.WebServer;


	public class PackageRepair : TaskHandler
	{
		BLL.Package package;

		internal BLL.Package Package
		{
			get
			{
				// The lookup result is cached only when it is non-null; a missing package is
				// looked up again on every access.
				return this.package ?? (this.package = this.Context.ZoneInfo.Packages.Get(this.PackageId, this.Stage));
			}
		}

		Guid packageId;

		internal Guid PackageId
		{
			get
			{
				return this.packageId;
			}

			private set
			{
				this.packageId = value;
			}
		}

		BLL.PackageStage stage;

		internal BLL.PackageStage Stage
		{
			get
			{
				return this.stage;
			}

			private set
			{
				this.stage = value;
			}
		}

		internal PackageRepair(ZoneContext zoneContext, Guid packageId, BLL.PackageStage stage, Progress progress = null)
			: base(zoneContext,  progress)
		{
			this.PackageId = packageId;
			this.Stage = stage;
		}

		string reason;

		internal string Reason
		{
			get
			{
				return this.reason;
			}

			set
			{
				this.reason = value;
			}
		}

		bool force;

		internal bool Force
		{
			get
			{
				return this.force;
			}

			set
			{
				this.force = value;
			}
		}

		VariableSet variables;

		internal VariableSet Variables
		{
			get
			{
				return this.variables;
			}

			set
			{
				this.variables = value;
			}
		}

		ExecuteContext executeContext;

		internal ExecuteContext ExecuteContext
		{
			get
			{
				return this.executeContext;
			}

			set
			{
				this.executeContext = value;
			}
		}

		bool throwOnContinue;

		internal bool ThrowOnContinue
		{
			get
			{
				return this.throwOnContinue;
			}

			set
			{
				this.throwOnContinue = value;
			}
		}

		override internal void TaskExecute()
		{
			LogManager.Write(
				LogLevel.Debug,
					ResourceCode.Get("n1513")
,
				this.PackageId,
				this.Stage
			);

			var pkg = this.Package;

			// A missing package is logged as a warning and the task ends without an exception.
			if (pkg == null)
			{
				LogManager.Write(
					LogLevel.Warn,
						ResourceCode.Get("n6402")
,
					this.PackageId
				);

				return;
			}

			LogManager.Write(
				LogLevel.Debug,
					ResourceCode.Get("n7013")
,
				this.PackageId,
				pkg.Stage
			);

			if (this.progress != null) this.progress.Name = "Repairing package: " + pkg.Name;

			// A match means there is nothing to repair, so the method logs and returns before any
			// variables or paths are built.
			if (pkg.Match(this.Context, this.ExecuteContext))
			{
				LogManager.Write(
					LogLevel.Debug,
						ResourceCode.Get("n1231")
,
					pkg.Name,
					pkg.ID,
					pkg.Version,
					this.Reason
				);

				return;
			}

			// The ID, version and path set below go on this new set, and it is this set that is
			// passed to the package.
			var packageVariables = new VariableSet(this.Variables);

			packageVariables.Set(ResourceCode.Get("n3803"), pkg.ID.ToString());
			packageVariables.Set(ResourceCode.Get("n355"), pkg.Version.ToString());
			// A new GUID is appended to the base path, so each repair run gets a distinct subpath.
			packageVariables.Set(ResourceCode.Get("n6803"), Path.Combine(
				Context.Path.Get(ResourceCode.Get("n723d4")), Guid.NewGuid().ToString()));

			LogManager.Write(
				LogLevel.Debug,
					ResourceCode.Get("n7396")
,
				pkg.Name,
				pkg.ID,
				pkg.Version,
				this.Reason
			);

			// The level check skips listing the variables at all when trace logging is off.
			if (LogManager.HasLogLevel(LogLevel.Trace))
				foreach (var variable in packageVariables.List())
				{
					LogManager.Write(
						LogLevel.Trace,
							ResourceCode.Get("n5513")
,
						variable.Key,
						variable.Value
					);
				}

			try
			{
				 pkg.PerformOnDemandFile(this.Context, new Progress(2L, this.progress), packageVariables, this.Reason, this.ExecuteContext); 
			}
			catch (DeployException de)
			{
				// Cancel ends the task silently, with no log entry and no rethrow.
				if (de.ResumeAction == ResumeAction.Cancel)
				{
					return;
				}
				else if (de.ResumeAction == ResumeAction.Continue_Exit)
				{
					LogManager.Write(
						LogLevel.Debug,
							ResourceCode.Get("n1512")
,
					pkg.Name,
					pkg.ID,
					pkg.Version,
					this.Reason	
					);
					// With ThrowOnContinue set, control falls through to the rethrow below, so the
					// caller sees the failure.
					if (!this.ThrowOnContinue)
					{
						return;
					}
				}
				else if (de.ResumeAction == ResumeAction.Continue_Fail)
				{
					LogManager.Write(
						LogLevel.Debug,
							ResourceCode.Get("n5333")
,
					pkg.Name,
					pkg.ID,
					pkg.Version,
					this.Reason				
					);

					if (!this.ThrowOnContinue)
					{
						return;
					}
				}
				else
				{
					LogManager.Write(
						LogLevel.Debug,
							ResourceCode.Get("n5441")
,
					pkg.Name,
					pkg.ID,
					pkg.Version,
					this.Reason				
					);
				}

				// Reached for unrecognised actions, and for either Continue action when
				// ThrowOnContinue is set.
				throw;
			}

			// Logged only when PerformOnDemandFile returns without throwing.
			LogManager.Write(
				LogLevel.Debug,
					ResourceCode.Get("n5334")
,
					pkg.Name,
					pkg.ID,
					pkg.Version,
					this.Reason
					);
		}
	}
}
