/*
 * Exposes agent tasks as REST entities: each Task reads every property live from the TaskHandler
 * it wraps, so nothing is cached and repeated reads can differ while the handler runs. Tasks is
 * the collection the REST layer queries; Get, List and GetByIds look handlers up in TaskManager
 * and build a fresh Task wrapper around each one on every call. Settings and Result choose their
 * shape by testing the handler's concrete type in a fixed order, and return null for handler types
 * not listed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galdezo.API.Server.V2;
using Galdezo.Rest;
using Galdezo.Rest.Internal;
using Galdezo.Rest.Annotations;
using Galdezo.Agent.TaskHandlers;

namespace Galdezo.Agent.BLL
{
	public class Task : Entity<Guid>
	{
		//this task object is just a wrapper around a TaskHandler.
		readonly TaskHandler taskHandler;

		[RestProperty]
		public override Guid ID
		{
			get { return taskHandler.TaskId; }
		}

		[RestProperty]
		public string Name
		{
			get { return taskHandler.ProgressName; }
		}

		[RestProperty]
		public bool Hidden
		{
			get { return taskHandler.ProgressHide; }
		}

		[RestProperty]
		public string Title
		{
			get { return taskHandler.ProgressTitle; }
		}

		[RestProperty]
		public string Action
		{
			get { return taskHandler.ProgressAction; }
		}

		[RestProperty]
		public string Type
		{
			get { return taskHandler.Name; }
		}

		//the task state is determined by the task handler.
		[RestProperty]
		public TaskState State
		{
			get
			{
				// Completed is checked first, so a handler that has an Exception but is not yet
				// Completed is still InProgress; once Completed, a non-null Exception means
				// Failed, otherwise Success.
				if(taskHandler.Completed)
				{
					if(taskHandler.Exception != null)
						return TaskState.Failed;
					return TaskState.Success;
				}
				return TaskState.InProgress;
			}
		}

		[RestProperty]
		public IdentityRef CreatedBy
		{
			get
			{
				// A missing Context, Session or Identity each yields null here instead of
				// throwing.
				var identity = taskHandler.Context?.Session?.Identity;
				if (identity == null)
					return null;
				return new IdentityRef(identity);
			}
		}

		[RestProperty]
		public DateTime CreatedAt
		{
			get { return taskHandler.TaskStartTimeUtc; }
		}

		[RestProperty]
		public EntityRef StartedBy
		{
			get
			{
				// StartedBy, Source and Target all build the same reference: the context device's
				// Id, with the name taken from Inventory.Get(false) rather than from the device.
				var device = taskHandler.Context?.Device;
				if (device == null)
					return null;
				return new EntityRef(device.Id, EntityType.Device, Inventory.Get(false).Name);
			}
		}

		[RestProperty]
		public EntityRef Source
		{
			get
			{
				var device = taskHandler.Context?.Device;
				if (device == null)
					return null;
				return new EntityRef(device.Id, EntityType.Device, Inventory.Get(false).Name);
			}
		}

		[RestProperty]
		public EntityRef Target
		{
			get
			{
				var device = taskHandler.Context?.Device;
				if (device == null)
					return null;
				return new EntityRef(device.Id, EntityType.Device, Inventory.Get(false).Name);
			}
		}

		[RestProperty]
		public DateTime StartedAt
		{
			// StartedAt and CreatedAt both read TaskStartTimeUtc, so they always match.
			get { return taskHandler.TaskStartTimeUtc; }
		}

		[RestProperty]
		public DateTime? CompletedAt
		{
			get
			{
				// The end time is reported only after completion; until then CompletedAt is null.
				if (taskHandler.Completed == false)
					return null;
				return taskHandler.TaskEndTimeUtc;
			}
		}

		[RestProperty]
		public byte Progress
		{
			get { return (byte)taskHandler.ProgressPercentage; }
		}

		[RestProperty]
		public Dictionary<string, object> Settings
		{
			get
			{
				//each task has settings (parameters) that were passed in when the task was started.
				if (taskHandler is PackageDistribute)
				{
					// Each of the five package handlers returns the same nested shape under
					// "_parameter": packageName (null when Package is null), "_packageSignature",
					// and "_webActions", which falls back to an empty Guid-keyed dictionary when
					// ExecuteContext or WebActions is null.
					var handler = (PackageDistribute)taskHandler;
					return new Dictionary<string, object>
					{
						{"_parameter", new Dictionary<string, object>
							{
								{"packageName", handler.Package?.Name},
								{"_packageSignature", null},
								{"_webActions", handler.ExecuteContext?.WebActions?.List() ?? new Dictionary<Guid, Galdezo.Deploy.WebAction>()}
							}
						}
					};
				}
				if (taskHandler is PackageInstall)
				{
					var handler = (PackageInstall)taskHandler;
					return new Dictionary<string, object>
					{
						{"_parameter", new Dictionary<string, object>
							{
								{"packageName", handler.Package?.Name},
								{"_packageSignature", null },
								{"_webActions", handler.ExecuteContext?.WebActions?.List() ?? new Dictionary<Guid, Galdezo.Deploy.WebAction>()}
							}
						}
					};
				}
				if (taskHandler is PackageLaunch)
				{
					// For a launch, "_packageSignature" carries the handler's Command instead of
					// null.
					var handler = (PackageLaunch)taskHandler;
					return new Dictionary<string, object>
					{
						{"_parameter", new Dictionary<string, object>
							{
								{"packageName", handler.Package?.Name},
								{"_packageSignature", handler.Command},
								{"_webActions", handler.ExecuteContext?.WebActions?.List() ?? new Dictionary<Guid, Galdezo.Deploy.WebAction>()}
							}
						}
					};
				}
				if (taskHandler is PackageUninstall)
				{
					var handler = (PackageUninstall)taskHandler;
					return new Dictionary<string, object>
					{
						{"_parameter", new Dictionary<string, object>
							{
								{"packageName", handler.Package?.Name },
								{"_packageSignature", null},
								{"_webActions", handler.ExecuteContext?.WebActions?.List() ?? new Dictionary<Guid, Galdezo.Deploy.WebAction>()}
							}
						}
					};
				}
				if (taskHandler is PackageRepair)
				{
					// For a repair, "_packageSignature" carries the handler's Reason.
					var handler = (PackageRepair)taskHandler;
					return new Dictionary<string, object>
					{
						{"_parameter", new Dictionary<string, object>
							{
								{"packageName", handler.Package?.Name},
								{"_packageSignature", handler.Reason },
								{"_webActions", handler.ExecuteContext?.WebActions?.List() ?? new Dictionary<Guid, Galdezo.Deploy.WebAction>()}
							}
						}
					};
				}
				// Any other handler type, UploadPath included, has no settings.
				return null;
			}
		}

		[RestProperty]
		public Dictionary<string, object> Result
		{
			get
			{
				//state of the task. Some state has result and some may have no result.
				var error = taskHandler.Exception;
				// State is derived again here, so an Exception on a handler that has not completed
				// is ignored; that task is InProgress and falls through to null.
				if (error != null && State == TaskState.Failed)
				{
					// FaultException and RestException keep their own Code; any other exception is
					// reported under the code "Error" with its message.
					var fault = taskHandler.Exception as FaultException;
					if(fault != null)
						return new Dictionary<string, object>{{"code", fault.Code}, {"message", fault.Message}};
					var restException = taskHandler.Exception as RestException;
					if (restException != null)
						return new Dictionary<string, object> { { "code", restException.Code }, { "message", restException.Message } };
					return new Dictionary<string, object>{{"code", "Error"}, {"message", taskHandler.Exception.Message}};
				}
				if (State == TaskState.Success)
				{
					// UploadPath is tested before the package types; its result is only its ID
					// under "path".
					if (taskHandler is UploadPath)
					{
						var handler = (UploadPath)taskHandler;
						return new Dictionary<string, object>
						{
							{"path", handler.ID}
						};
					}
					if (taskHandler is PackageDistribute)
					{
						var handler = (PackageDistribute)taskHandler;
						// Package results hold whatever the package's MatchInstall and
						// MatchUninstall return for the handler's Context; both are null when
						// Package is null.
						return new Dictionary<string, object>
						{
							{"installation", handler.Package?.MatchInstall(taskHandler.Context)},
							{"uninstallation", handler.Package?.MatchUninstall(taskHandler.Context) }
						};
					}
					if (taskHandler is PackageInstall)
					{
						var handler = (PackageInstall)taskHandler;
						return new Dictionary<string, object>
						{
							{"installation", handler.Package?.MatchInstall(taskHandler.Context)},
							{"uninstallation", handler.Package?.MatchUninstall(taskHandler.Context) }
						};
					}
					if (taskHandler is PackageLaunch)
					{
						var handler = (PackageLaunch)taskHandler;
						return new Dictionary<string, object>
						{
							{"installation", handler.Package?.MatchInstall(taskHandler.Context)},
							{"uninstallation", handler.Package?.MatchUninstall(taskHandler.Context) }
						};
					}
					if (taskHandler is PackageUninstall)
					{
						var handler = (PackageUninstall)taskHandler;
						return new Dictionary<string, object>
						{
							{"installation", handler.Package?.MatchInstall(taskHandler.Context)},
							{"uninstallation", handler.Package?.MatchUninstall(taskHandler.Context) }
						};
					}
					if (taskHandler is PackageRepair)
					{
						var handler = (PackageRepair)taskHandler;
						return new Dictionary<string, object>
						{
							{"installation", handler.Package?.MatchInstall(taskHandler.Context)},
							{"uninstallation", handler.Package?.MatchUninstall(taskHandler.Context) }
						};
					}
				}
				// InProgress tasks, Failed tasks without an Exception, and successful tasks of
				// other handler types have no result.
				return null;
			}
		}

		/// <summary>
		/// Internal, so only code in this assembly, such as Tasks, can wrap a handler.
		/// </summary>
		internal Task(TaskHandler taskHandler)
		{
			this.taskHandler = taskHandler;
		}

		//annotations (visit attributes)
		protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
		{
			// Annotations are emitted only at full OData metadata, with Computed and Immutable
			// both false; every other level gets an empty array.
			if (request.Metadata == ODataMetadataLevel.Full)
			{
				return new IRestAnnotation[] {
					new RestBooleanAnnotation("Org.OData.Core.V1.Computed", false),
					new RestBooleanAnnotation("Org.OData.Core.V1.Immutable", false)
				};
			}
			return new IRestAnnotation[0];
		}
	}

	public class Tasks : EntityCollection<Guid, Task>
	{
		internal Tasks()
		{ }

		internal void Clean()
		{
			// Clean and WaitAll only forward to TaskManager; WaitAll returns whatever TaskManager
			// reports for the given timeout.
			TaskManager.Clean();
		}

		internal static bool WaitAll(int timeout)
		{
			return TaskManager.WaitAll(timeout);
		}

		public override Task Get(ZoneContext context, Guid id)
		{
			// An unknown id yields null rather than an exception.
			var taskHandler = TaskManager.GetByID(id);
			if (taskHandler == null)
				return null;
			return new Task(taskHandler);
		}

		public override IEnumerable<Task> List(ZoneContext context)
		{
			// Enumeration is lazy: TaskManager.GetAll is called only when the caller starts
			// iterating, and each handler gets a new wrapper.
			foreach (var task in TaskManager.GetAll())
			{
				yield return new Task(task);
			}
		}

		[RestOperation(Type = RestOperationKind.Function)]
		public IEnumerable<Task> GetByIds(params Guid[]ids)
		{
			foreach (var task in TaskManager.GetAll())
			{
				// Each handler is looked up in ids by linear search, so duplicate ids never
				// duplicate a result, ids matching no handler are skipped, an empty ids gives
				// nothing, and output order follows TaskManager rather than ids.
				if (Array.IndexOf(ids, task.TaskId) == -1)
					continue;
				yield return new Task(task);
			}
		}
	}
}
