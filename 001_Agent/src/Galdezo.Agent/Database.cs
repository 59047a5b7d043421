using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galdezo.Agent.BLL.JsonSchema;
using Galdezo.Agent.Config;
using Galdezo.Cache;
using Galdezo.Json.Db;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	/// <summary>
	/// The agent's database: the JSON tables under <c>Configuration.Agent.Database.Path</c> and the zone store.
	/// </summary>
	internal static class Database
	{
		/// <summary>The zones the agent knows.</summary>
		internal static readonly ZoneStore Zones = new ZoneStore();

		/// <summary>Opens the database folder and loads its tables.</summary>
		internal static void Initialize()
		{
			AgentDb.Database.SetPath(Configuration.Agent.Database.Path);
			AgentDb.Database.Initialize();
		}

		/// <summary>Writes the tables and empties the journal.</summary>
		internal static void TruncateJournal()
		{
			AgentDb.Database.TruncateJournal();
		}
	}

	/// <summary>A zone the agent is (or was) registered at, as the database keeps it.</summary>
	internal class ZoneEntry
	{
		public Guid ID;
		public Uri Uri;
		public Guid DeviceId;
		public string DeviceSecret;
		public string DeviceKeyId;
		public string DeviceKey;
		public string Token;
		public DateTime ContactedAt;
	}

	/// <summary>The zones the agent knows: loaded from the database, one <see cref="ZoneInfo"/> per zone server.</summary>
	internal sealed class ZoneStore
	{
		private readonly Dictionary<Guid, ZoneInfo> zones = new Dictionary<Guid, ZoneInfo>();

		/// <summary>Returns the zone of a zone server, creating its database entry at first use.</summary>
		internal ZoneInfo Get(Uri uri)
		{
			lock (zones)
			{
				foreach (ZoneInfo zone in zones.Values)
					if (zone.Uri == uri)
						return zone;

				ZoneEntry entry = AgentDb.ZoneTable.Query().FirstOrDefault(e => e.Uri == uri);
				if (entry == null)
				{
					entry = new ZoneEntry { ID = Guid.NewGuid(), Uri = uri, ContactedAt = DateTime.UtcNow };
					AgentDb.ZoneTable.Insert(entry);
				}
				ZoneInfo result = new ZoneInfo(entry);
				zones[entry.ID] = result;
				return result;
			}
		}

		/// <summary>Writes a zone's entry back to the database.</summary>
		internal void Save(ZoneEntry entry)
		{
			AgentDb.ZoneTable.Upsert(entry, JsonQuery.Equal(nameof(ZoneEntry.ID), entry.ID));
		}

		/// <summary>The zones visible to a context: its own zone, or every zone for the device wide context.</summary>
		internal IEnumerable<ZoneInfo> List(ZoneContext context, CacheBehavior behavior, CacheAccess access)
		{
			if (context?.ZoneInfo != null)
				return new[] { context.ZoneInfo };
			return List(behavior, access);
		}

		/// <summary>Every zone: from memory with <see cref="CacheBehavior.UseCache"/>, else (also) from the database.</summary>
		internal IEnumerable<ZoneInfo> List(CacheBehavior behavior, CacheAccess access)
		{
			lock (zones)
			{
				if (behavior == CacheBehavior.UseCache && (access & CacheAccess.Read) != 0)
					return zones.Values.ToList();

				List<ZoneInfo> result = new List<ZoneInfo>();
				foreach (ZoneEntry entry in AgentDb.ZoneTable.Query())
				{
					if (!zones.TryGetValue(entry.ID, out ZoneInfo zone))
					{
						zone = new ZoneInfo(entry);
						if ((access & CacheAccess.Write) != 0)
							zones[entry.ID] = zone;
					}
					result.Add(zone);
				}
				return result;
			}
		}

		/// <summary>Removes the zones not contacted within <paramref name="expire"/> with their data and cache folder.</summary>
		/// <returns>The number of zones removed.</returns>
		internal int Clean(ZoneContext context, TimeSpan expire)
		{
			DateTime limit = DateTime.UtcNow - expire;
			int count = 0;
			foreach (ZoneEntry entry in AgentDb.ZoneTable.Query())
			{
				if (entry.ContactedAt >= limit)
					continue;
				lock (zones)
				{
					// the configured zone and a zone in contact stay
					if (entry.Uri == Configuration.Server || (zones.TryGetValue(entry.ID, out ZoneInfo zone) && zone.ContactedAt != DateTime.MinValue))
						continue;
					zones.Remove(entry.ID);
				}

				using (JsonTransaction transaction = AgentDb.BeginTransaction(true))
				{
					try
					{
						AgentDb.ZoneTable.Remove(JsonQuery.Equal(nameof(ZoneEntry.ID), entry.ID));
						AgentDb.WorkspaceTable.Remove(JsonQuery.Equal(nameof(AgentDb.WorkspaceEntry.zoneId), entry.ID));
						AgentDb.WorkspaceItemTable.Remove(JsonQuery.Equal(AgentDb.WorkspaceItemEntry.Column.ZoneId, entry.ID));
						AgentDb.WorkspaceTeamTable.Remove(JsonQuery.Equal(AgentDb.WorkspaceTeamEntry.Column.ZoneId, entry.ID));
						AgentDb.WorkspaceSettingTable.Remove(JsonQuery.Equal(nameof(AgentDb.WorkspaceSettingEntry.Zone), entry.ID));
						AgentDb.VariableTable.Remove(JsonQuery.Equal(nameof(AgentDb.VariableEntry.workspace), entry.ID));
						AgentDb.ContentTable.Remove(JsonQuery.Equal(nameof(AgentDb.ContentEntry.zoneId), entry.ID));
						AgentDb.RefreshCacheTable.Remove(JsonQuery.Equal(nameof(AgentDb.RefreshCacheEntry.zoneId), entry.ID));
						AgentDb.PackageTable.Remove(JsonQuery.Equal(nameof(AgentDb.PackageEntry.zoneId), entry.ID));
						AgentDb.DeploymentTable.Remove(JsonQuery.Equal(nameof(AgentDb.DeploymentEntry.zoneId), entry.ID));
					}
					catch
					{
						transaction.Rollback();
						throw;
					}
				}

				string cache = Path.Combine(Configuration.CachePath, entry.ID.ToString());
				try
				{
					if (Directory.Exists(cache))
						Directory.Delete(cache, true);
				}
				catch (Exception e)
				{
					LogManager.Write(LogLevel.Warning, "Failed to remove the cache of zone \"" + entry.Uri + "\".", e);
				}
				count++;
			}
			return count;
		}
	}
}
