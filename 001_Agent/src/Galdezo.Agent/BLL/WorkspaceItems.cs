/*
 * Holds the current user's workspace items for one zone and starts package tasks for them. Items
 * come either from the local agent database (Load) or from a server response passed to Refresh,
 * which can also write them back to the database. Each refresh builds two new lookup tables, one
 * by item ID and one by package ID, sets each item's Installed, Repairable and Enabled flags
 * through Initialize, and only then swaps the tables in. The Distribute, Install, Launch, Repair
 * and Uninstall methods all queue a task handler on TaskManager and hand it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.API.Server.V2.Agent;
using Galdezo.Deploy;
using Galdezo.Json.Db;
using Galdezo.Logger;
using Galdezo.Rest;

using AgentDb = Galdezo.Agent.BLL.JsonSchema.AgentDb;

namespace Galdezo.Agent.BLL
{
	/// <summary>
	/// Represents a collection of workspace items.
	/// </summary>
	public class WorkspaceItems : EntityCollection<string, WorkspaceItem>
	{
		private readonly ZoneContext context;

		/// <summary>
		/// Both tables are never changed in place after publishing; Refresh replaces the whole
		/// dictionary, so a reader sees either the old set or the new set.
		/// </summary>
		private volatile Dictionary<string, WorkspaceItem> byId = new Dictionary<string, WorkspaceItem>();
		/// <summary>
		/// Keyed by the package GUID as a string; when several items share one package, the last
		/// one refreshed wins.
		/// </summary>
		private volatile Dictionary<string, WorkspaceItem> byPackage = new Dictionary<string, WorkspaceItem>();

		private bool hasRetrieved;
		/// <summary>
		/// Once true, Load recomputes the flags on the cached items instead of querying the
		/// database again.
		/// </summary>
		internal bool HasRetrieved { get { return hasRetrieved; } private set { hasRetrieved = value; } }

		internal WorkspaceItems(ZoneContext context)
		{
			this.context = context;
		}

		/// <summary>
		/// Retrieves a workspace item by its ID.
		/// </summary>
		/// <param name="id">An ID.</param>
		/// <returns>The associated workspace item if it exists; <code>null</code> otherwise.</returns>
		public WorkspaceItem Get(string id)
		{
			WorkspaceItem ret;
			// The ID is tried as an item ID first and then as a package ID, so a package GUID
			// string also finds an item.
			if (byId.TryGetValue(id, out ret)) return ret;
			if (byPackage.TryGetValue(id, out ret)) return ret;
			return null;
		}

		/// <summary>
		/// Retrieves a workspace item by its ID.
		/// </summary>
		/// <param name="context">The current context.</param>
		/// <param name="id">An ID.</param>
		/// <returns>The associated workspace item if it exists; <code>null</code> otherwise.</returns>
		public override WorkspaceItem Get(ZoneContext context, string id)
		{
			return Get(id);
		}

		/// <summary>
		/// Retrieves all available workspace items.
		/// </summary>
		/// <returns>A list of workspace items.</returns>
		public IEnumerable<WorkspaceItem> List()
		{
			return byId.Values;
		}

		/// <summary>
		/// Retrieves all available workspace items.
		/// </summary>
		/// <param name="context">The current context.</param>
		/// <returns>A list of workspace items.</returns>
		public override IEnumerable<WorkspaceItem> List(ZoneContext context)
		{
			return List();
		}

		internal void Load()
		{
			// With no signed-in user there is nothing to load, and HasRetrieved stays false.
			if (context.User == null) return;
			if (HasRetrieved)
			{
				Initialize(byId);
			}
			else
			{
				// First load reads this user's rows for this zone from the local database, without
				// saving them back and without fetching icons.
				Refresh(AgentDb.WorkspaceItemTable.Query(JsonQuery.And(
					JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.Username, context.User.UserName),
					JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.ZoneId, context.ZoneInfo.ID)
				)), false, false);
			}
		}

		/// <summary>
		/// The parameter hides the field, so Refresh can fill in flags on its new table before that
		/// table becomes visible.
		/// </summary>
		private void Initialize(Dictionary<string, WorkspaceItem> byId)
		{
			var packageLookup = new Dictionary<Guid, Package>(32);
			// Writing by package ID keeps one entry per package even when several items point at
			// the same one.
			foreach (var item in context.ZoneInfo.Packages.List(byId.Values))
			{
				packageLookup[item.ID] = item;
			}

			var taskHandlers = new Dictionary<Guid, TaskHandler>(packageLookup.Count);
			foreach (var pair in packageLookup)
			{
				// Only filterable packages get a PackageFilter; the rest keep Enabled true further
				// down.
				if (!pair.Value.Filterable) continue;

				taskHandlers.Add(pair.Value.ID, new TaskHandlers.PackageFilter(context, pair.Value));
			}
			TaskManager.Enqueue(taskHandlers.Values, false, true);

			foreach (var pair in byId)
			{
				Package package;
				if (packageLookup.TryGetValue(pair.Value.Package.ID, out package))
				{
					// Items whose package is not in the lookup keep their previous Installed and
					// Repairable values.
					pair.Value.Installed = package.MatchInstall(context);
					pair.Value.Repairable = package.IsRepairable(context);
				}
			}

			TaskManager.Dispose(taskHandlers.Values);

			foreach (var pair in byId)
			{
				TaskHandler taskHandler;
				// Enabled comes from the package's filter result when one was created, otherwise
				// true.
				pair.Value.Enabled = taskHandlers.TryGetValue(pair.Value.Package.ID, out taskHandler) ? ((TaskHandlers.PackageFilter)taskHandler).Allow : true;
			}
		}

		internal void NotifyPackageChange(Package package)
		{
			foreach (var pair in byId)
			{
				// A package can back several items (one per shortcut), so every match is updated,
				// not just the first.
				if (!pair.Value.Package.ID.Equals(package.ID)) continue;

				pair.Value.Installed = package.MatchInstall(context);
				pair.Value.Repairable = package.IsRepairable(context);
			}
		}

		internal void Refresh(IEnumerable<RefreshWorkspaceItemResponse> items, bool save, bool loadIcons)
		{
			var byId = new Dictionary<string, WorkspaceItem>();
			var byPackage = new Dictionary<string, WorkspaceItem>();
			// If two responses share an ID, the later one replaces the earlier one in both tables.
			foreach (var item in items)
			{
				var workspaceItem = new WorkspaceItem(context, item);
				byId[workspaceItem.ID] = workspaceItem;
				byPackage[workspaceItem.Package.ID.ToString()] = workspaceItem;

				// Icon fetches are only started here and not awaited; a missing icon ID or unknown
				// content is skipped.
				if (!loadIcons || item.icon == null) continue;

				var icon = context.ZoneInfo.Contents.Get(context, item.icon.Value);
				if (icon == null) continue;
				icon.FetchAsync(context);
			}

			if (save)
			{
                using (var tx = AgentDb.BeginTransaction(true))
                {
                    try
                    {
                        var username = context.User.UserName;
                        var zoneid = context.ZoneInfo.ID;

                        // add and update items
                        var addedPackages = new Dictionary<Guid, List<string>>();
                        foreach (var item in items)
                        {
                            // Rows are matched on user, item ID, shortcut ID and zone, so each
                            // shortcut of an item has its own row.
                            AgentDb.WorkspaceItemTable.Upsert(new AgentDb.WorkspaceItemEntry(zoneid, username, item), JsonQuery.And(
                                JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.Username, username),
                                JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.WorkspaceItemID, item.id),
                                JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.ShortcutID, item.shortcutId),
                                JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.ZoneId, zoneid)
                            ));
                            // Collects every shortcut ID per item ID so that shortcut rows no
                            // longer sent can be deleted next.
                            if (!addedPackages.ContainsKey(item.id)) addedPackages[item.id] = new List<string>(1);
                            addedPackages[item.id].Add(item.shortcutId);
                        }

                        // remove old items and package shortcuts
                        AgentDb.WorkspaceItemTable.Remove(JsonQuery.And(
                            JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.Username, username),
                            JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.ZoneId, zoneid),
                            JsonQuery.NotContains(AgentDb.WorkspaceItemEntry.Column.WorkspaceItemID, byPackage.Keys.ToList())
                        ));

                        // For example, if item P now has shortcut "a" only, a stored row for P
                        // with shortcut "b" is deleted here.
                        foreach (var pair in addedPackages)
                        {
                            AgentDb.WorkspaceItemTable.Remove(JsonQuery.And(
                                JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.Username, username),
                                JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.ZoneId, zoneid),
                                JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.WorkspaceItemID, pair.Key),
                                JsonQuery.NotContains(AgentDb.WorkspaceItemEntry.Column.ShortcutID, pair.Value)
                            ));
                        }
                    }
                    catch (Exception)
                    {
                        // The exception is not rethrown, so the in-memory tables are still
                        // replaced even when the database write fails.
                        tx.Rollback();
                    }
                }
			}

			// Flags are computed before the swap so Get and List never return items with stale or
			// unset flags.
			Initialize(byId);

			this.byId = byId;
			this.byPackage = byPackage;

			if (Config.Configuration.NativeIcons.Enabled && context.User != null)
			{
				TaskManager.Enqueue(new TaskHandlers.PackageIcons(context, null), false, true);
			}

			// Set even when the database write failed.
			HasRetrieved = true;
		}


		internal TaskHandlers.PackageDistribute DistributePackage(Guid id, PackageStage stage = PackageStage.Production, VariableSet variables = null, Progress progress = null, bool wait = false, ExecuteContext executeContext = null, bool force = false)
		{
			var task = new TaskHandlers.PackageDistribute(context, id, stage, progress)
			{
				Variables = variables,
				ExecuteContext = executeContext ?? new ExecuteContext(),
				Force = force,
			};

			// When wait is true the call blocks in TaskManager until the task has run, so
			// Exception can be checked straight after.
			TaskManager.Enqueue(task, wait, false);

			if (wait)
			{
				// The task's own exception is rethrown to the caller; without wait, the caller
				// must check the returned task.
				if (task.Exception != null) throw task.Exception;
			}

			return task;
		}

		internal TaskHandlers.PackageInstall InstallPackage(Guid id, PackageStage stage = PackageStage.Production, VariableSet variables = null, Progress progress = null, bool wait = false, bool reverseConfirms = false, ExecuteContext executeContext = null, bool force = false)
		{
			var task = new TaskHandlers.PackageInstall(context, id, stage, progress)
			{
				Variables = variables,
				ExecuteContext = executeContext ?? new ExecuteContext(),
				Force = force,
			};

			TaskManager.Enqueue(task, wait, false);

			if (wait)
			{
				if (task.Exception != null) throw task.Exception;
			}

			return task;
		}

		internal TaskHandlers.PackageLaunch LaunchPackage(Guid id, PackageStage stage = PackageStage.Production, VariableSet variables = null, Progress progress = null, bool wait = false, bool automatic = false, string prerequisiteGroupId = null, ExecuteContext executeContext = null, bool force = false)
		{
			var task = new TaskHandlers.PackageLaunch(context, id, stage, progress)
			{
				Variables = variables,
				Command = prerequisiteGroupId,
				ExecuteContext = executeContext ?? new ExecuteContext(),
				Force = force,
			};

			TaskManager.Enqueue(task, wait, false);

			if (wait)
			{
				if (task.Exception != null) throw task.Exception;
			}

			return task;
		}

		internal void PostLaunchPackage(Guid id, Guid? zoneid = null, string shortcutId = null)
		{
			// For example, shortcut "x" gives "{id}/x"; with no shortcut the key is the bare GUID.
			var packageId = string.IsNullOrEmpty(shortcutId) ? $"{id}" : $"{id}/{shortcutId}";

			if (context.User == null) return;

			// update database
			var filter = JsonQuery.And(
				JsonQuery.Contains(AgentDb.WorkspaceItemEntry.Column.ZoneId, context.ZoneInfo.ID, null),
				JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.Username, context.User.UserName),
				JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.WorkspaceItemID, packageId)
			);
			// Only the first row that matches is updated; the filter accepts the current zone ID
			// or a null zone.
			var itemEntry = AgentDb.WorkspaceItemTable.FirstOrDefault(filter);
			if (itemEntry != null)
			{
				itemEntry.lastLaunch = DateTime.UtcNow;
				itemEntry.launchCount++;
				if (itemEntry.@new) itemEntry.@new = false;
				AgentDb.WorkspaceItemTable.Update(itemEntry, filter);
			}

			// Update cache
			WorkspaceItem item;
			// The cached item is changed in place because its table is not rebuilt here.
			if (byId.TryGetValue(packageId, out item))
			{
				item.LastLaunch = DateTime.UtcNow;
				item.LaunchCount++;
				item.New = false;
			}
		}

		internal TaskHandlers.PackageRepair RepairPackage(Guid id, PackageStage stage = PackageStage.Production, VariableSet variables = null, Progress progress = null, bool wait = false, string message = null, ExecuteContext executeContext = null, bool force = false)
		{
			var task = new TaskHandlers.PackageRepair(context, id, stage, progress)
			{
				Reason = message,
				Variables = variables,
				ExecuteContext = executeContext ?? new ExecuteContext(),
				Force = force,
			};

			TaskManager.Enqueue(task, wait, false);

			if (wait)
			{
				if (task.Exception != null) throw task.Exception;
			}

			return task;
		}

		internal TaskHandlers.PackageUninstall UninstallPackage(Guid id, PackageStage stage = PackageStage.Production, VariableSet variables = null, Progress progress = null, bool wait = false, ExecuteContext executeContext = null, bool force = false)
		{
			var task = new TaskHandlers.PackageUninstall(context, id, stage, progress)
			{
				Variables = variables,
				ExecuteContext = executeContext ?? new ExecuteContext(),
				Force = force,
			};

			TaskManager.Enqueue(task, wait, false);

			if (wait)
			{
				if (task.Exception != null) throw task.Exception;
			}

			return task;
		}
	}
}
