/*
 * Tracks when each user's workspace in one zone was last used and deletes workspaces left unused
 * too long. Touch upserts the row keyed by zone id and username with the current UTC time. Clean
 * scans the zone's rows and, for each stale one, deletes that user's items, teams, settings,
 * variables and refresh cache, then the row itself, inside a transaction per workspace.
 */
using System;
using Galdezo.Agent.BLL.JsonSchema;
using Galdezo.Json.Db;

namespace Galdezo.Agent
{
	/// <summary>
	/// The workspaces (the data of one user) of a zone in the database.
	/// </summary>
	public sealed class Workspaces
	{
		private readonly ZoneInfo zone;

		internal Workspaces(ZoneInfo zone)
		{
			this.zone = zone;
		}

		/// <summary>
		/// Matches the single workspace row of this zone and user; it is Touch's upsert key and the
		/// final delete in Clean.
		/// </summary>
		private JsonQuery Query(string username)
		{
			return JsonQuery.And(JsonQuery.Equal(nameof(AgentDb.WorkspaceEntry.zoneId), zone.ID), JsonQuery.Equal(nameof(AgentDb.WorkspaceEntry.username), username));
		}

		/// <summary>Notes that the workspace of a user is in use.</summary>
		internal void Touch(string username)
		{
			AgentDb.WorkspaceTable.Upsert(new AgentDb.WorkspaceEntry { zoneId = zone.ID, username = username, accessedAt = DateTime.UtcNow }, Query(username));
		}

		/// <summary>Removes the workspaces not used within <paramref name="expire"/> (items, teams, settings, variables).</summary>
		/// <returns>The number of workspaces removed.</returns>
		internal int Clean(ZoneContext context, TimeSpan expire)
		{
			// E.g. with expire of 30 days, a row last accessed 31 days ago is removed, while a row
			// accessed exactly at the limit is kept.
			DateTime limit = DateTime.UtcNow - expire;
			int count = 0;
			foreach (AgentDb.WorkspaceEntry entry in AgentDb.WorkspaceTable.Query(JsonQuery.Equal(nameof(AgentDb.WorkspaceEntry.zoneId), zone.ID)))
			{
				if (entry.accessedAt >= limit)
					continue;
				// Each stale workspace gets its own transaction; if any delete throws, that
				// workspace's deletes are rolled back and the exception leaves Clean without a
				// count.
				using (JsonTransaction transaction = AgentDb.BeginTransaction(true))
				{
					try
					{
						AgentDb.WorkspaceItemTable.Remove(JsonQuery.And(JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.ZoneId, zone.ID), JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.Username, entry.username)));
						AgentDb.WorkspaceTeamTable.Remove(JsonQuery.And(JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.ZoneId, zone.ID), JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.Username, entry.username)));
						AgentDb.WorkspaceSettingTable.Remove(JsonQuery.And(JsonQuery.Equal(nameof(AgentDb.WorkspaceSettingEntry.Zone), zone.ID), JsonQuery.Equal(nameof(AgentDb.WorkspaceSettingEntry.UserName), entry.username)));
						AgentDb.VariableTable.Remove(JsonQuery.And(JsonQuery.Equal(nameof(AgentDb.VariableEntry.workspace), zone.ID), JsonQuery.Equal(nameof(AgentDb.VariableEntry.user), entry.username)));
						AgentDb.RefreshCacheTable.Remove(JsonQuery.And(JsonQuery.Equal(nameof(AgentDb.RefreshCacheEntry.zoneId), zone.ID), JsonQuery.Equal(nameof(AgentDb.RefreshCacheEntry.username), entry.username)));
						// The workspace row goes last, so a rolled-back attempt leaves it in place
						// for a later Clean to find again.
						AgentDb.WorkspaceTable.Remove(Query(entry.username));
					}
					catch
					{
						transaction.Rollback();
						throw;
					}
				}
				count++;
			}
			return count;
		}
	}
}
