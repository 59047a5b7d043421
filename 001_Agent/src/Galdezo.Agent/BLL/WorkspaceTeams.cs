/*
 * Holds the teams the current user belongs to in one zone, read either from the local agent
 * database or from a server response. Load reads the database only once, and only when a user is
 * signed in. Refresh builds a new table keyed by team ID and, when asked, writes the teams to the
 * database inside a transaction. It then replaces the published table and marks the teams as
 * retrieved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.API.Server.V2.Agent;
using Galdezo.Json.Db;

using AgentDb = Galdezo.Agent.BLL.JsonSchema.AgentDb;

namespace Galdezo.Agent.BLL
{
	/// <summary>
	/// Represents a collection of workspace teams.
	/// </summary>
	public class WorkspaceTeams : EntityCollection<Guid, WorkspaceTeam>
	{
		private readonly ZoneContext context;

		/// <summary>
		/// Replaced whole by Refresh rather than changed in place, so readers see one complete set.
		/// </summary>
		private volatile Dictionary<Guid, WorkspaceTeam> data = new Dictionary<Guid, WorkspaceTeam>();

		private bool hasRetrieved;
		internal bool HasRetrieved { get { return hasRetrieved; } private set { hasRetrieved = value; } }

		internal WorkspaceTeams(ZoneContext context)
		{
			this.context = context;
		}

		/// <summary>
		/// Retrieves a workspace team by its ID.
		/// </summary>
		/// <param name="context">The current context.</param>
		/// <param name="id">An ID.</param>
		/// <returns>The associated workspace team if it exists; <code>null</code> otherwise.</returns>
		public override WorkspaceTeam Get(ZoneContext context, Guid id)
		{
			WorkspaceTeam ret;
			if (data.TryGetValue(id, out ret)) return ret;
			return null;
		}

		/// <summary>
		/// Retrieves all available workspace teams.
		/// </summary>
		/// <param name="context">The current context.</param>
		/// <returns>A list of workspace teams.</returns>
		public override IEnumerable<WorkspaceTeam> List(ZoneContext context)
		{
			return data.Values;
		}

		internal void Load()
		{
			// After the first successful Refresh, later calls do nothing, so newer database rows
			// are only picked up through a Refresh call.
			if (context.User != null && !HasRetrieved)
			{
				Refresh(AgentDb.WorkspaceTeamTable.Query(JsonQuery.And(
					JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.Username, context.User.UserName),
					JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.ZoneId, context.ZoneInfo.ID)
				)), false);
			}
		}

		internal void Refresh(IEnumerable<ResponseUserTeam> items, bool save)
		{
			var data = new Dictionary<Guid, WorkspaceTeam>();
			foreach (var item in items)
			{
				// A repeated team ID keeps the last response.
				data[item.id] = new WorkspaceTeam(item);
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
                        foreach (var item in items)
						{
							// One row per user, team and zone; an existing row is overwritten.
							AgentDb.WorkspaceTeamTable.Upsert(new AgentDb.WorkspaceTeamEntry(zoneid, username, item), JsonQuery.And(
								JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.Username, username),
								JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.TeamId, item.id),
								JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.ZoneId, zoneid)
							));
						}

                        // remove old items
                        AgentDb.WorkspaceTeamTable.Remove(JsonQuery.And(
                            JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.Username, username),
                            JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.ZoneId, zoneid),
                            JsonQuery.NotContains(AgentDb.WorkspaceTeamEntry.Column.TeamId, data.Keys.ToList())
                        ));
					}
					catch
					{
						// The error is swallowed, so the new team list is still published below.
						tx.Rollback();
					}
				}
			}

			this.data = data;

			HasRetrieved = true;
		}
	}
}
