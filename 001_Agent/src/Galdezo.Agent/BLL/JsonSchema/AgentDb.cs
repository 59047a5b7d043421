using System;
using System.Collections.Generic;
using System.Reflection;
using Galdezo.API.Server.V2.Agent;
using Galdezo.Json.Db;

namespace Galdezo.Agent.BLL.JsonSchema
{
	/// <summary>
	/// The agent's JSON database (one folder under the data folder) and its tables.
	/// </summary>
	internal static class AgentDb
	{
		internal static readonly JsonDatabase Database = new JsonDatabase(null);

		internal static readonly JsonTable<ZoneEntry> ZoneTable = Database.Table<ZoneEntry>("zones");
		internal static readonly JsonTable<WorkspaceEntry> WorkspaceTable = Database.Table<WorkspaceEntry>("workspaces");
		internal static readonly JsonTable<WorkspaceItemEntry> WorkspaceItemTable = Database.Table<WorkspaceItemEntry>("workspaceItems");
		internal static readonly JsonTable<WorkspaceTeamEntry> WorkspaceTeamTable = Database.Table<WorkspaceTeamEntry>("workspaceTeams");
		internal static readonly JsonTable<WorkspaceSettingEntry> WorkspaceSettingTable = Database.Table<WorkspaceSettingEntry>("workspaceSettings");
		internal static readonly JsonTable<VariableEntry> VariableTable = Database.Table<VariableEntry>("variables");
		internal static readonly JsonTable<ContentEntry> ContentTable = Database.Table<ContentEntry>("contents");
		internal static readonly JsonTable<DeploymentEntry> DeploymentTable = Database.Table<DeploymentEntry>("deployments");
		internal static readonly JsonTable<PackageEntry> PackageTable = Database.Table<PackageEntry>("packages");
		internal static readonly JsonTable<RefreshCacheEntry> RefreshCacheTable = Database.Table<RefreshCacheEntry>("refreshCache");

		internal static JsonTable<T> Table<T>(string name) where T : class
		{
			return Database.Table<T>(name);
		}

		internal static JsonTransaction BeginTransaction(bool exclusive)
		{
			return Database.BeginTransaction(exclusive);
		}

		/// <summary>Copies the public fields and settable properties of <typeparamref name="T"/> from one object to another.</summary>
		private static void Copy<T>(T source, T target)
		{
			if (source == null)
				return;
			foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
				field.SetValue(target, field.GetValue(source));
			foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
				if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
					property.SetValue(target, property.GetValue(source));
		}

		/// <summary>A workspace (the data of one user in one zone) and when it was last used.</summary>
		internal class WorkspaceEntry
		{
			public Guid zoneId;
			public string username;
			public DateTime accessedAt;
		}

		/// <summary>A workspace item of a user, as the zone last sent it.</summary>
		internal class WorkspaceItemEntry : RefreshWorkspaceItemResponse
		{
			internal static class Column
			{
				internal const string Username = nameof(username);
				internal const string ZoneId = nameof(zoneId);
				internal const string WorkspaceItemID = nameof(id);
				internal const string ShortcutID = nameof(shortcutId);
			}

			public Guid zoneId;
			public string username;

			public WorkspaceItemEntry()
			{
			}

			internal WorkspaceItemEntry(Guid zoneId, string username, RefreshWorkspaceItemResponse item)
			{
				Copy(item, this);
				this.zoneId = zoneId;
				this.username = username;
			}
		}

		/// <summary>A team of a user, as the zone last sent it.</summary>
		internal class WorkspaceTeamEntry : ResponseUserTeam
		{
			internal static class Column
			{
				internal const string Username = nameof(username);
				internal const string ZoneId = nameof(zoneId);
				internal const string TeamId = nameof(id);
			}

			public Guid zoneId;
			public string username;

			public WorkspaceTeamEntry()
			{
			}

			internal WorkspaceTeamEntry(Guid zoneId, string username, ResponseUserTeam team)
			{
				Copy(team, this);
				this.zoneId = zoneId;
				this.username = username;
			}
		}

		/// <summary>A workspace setting of a user, as the zone last sent it.</summary>
		internal class WorkspaceSettingEntry : RefreshSetting
		{
			public Guid Zone;
			public string UserName;
			public string Identifier;

			public WorkspaceSettingEntry()
			{
			}

			internal WorkspaceSettingEntry(Guid zone, string userName, RefreshSetting setting)
			{
				Copy(setting, this);
				Zone = zone;
				UserName = userName;
				Identifier = setting.id;
			}
		}

		/// <summary>A variable of a user's workspace.</summary>
		internal class VariableEntry
		{
			public Guid workspace;
			public string user;
			public string id;
			public string value;
			public bool sensitive;
			public bool path;
			public Guid? link;

			public VariableEntry()
			{
			}

			internal VariableEntry(Guid workspace, string user, string id, string value, bool sensitive, bool path, Guid? link)
			{
				this.workspace = workspace;
				this.user = user;
				this.id = id;
				this.value = value;
				this.sensitive = sensitive;
				this.path = path;
				this.link = link;
			}
		}

		/// <summary>A package of a zone, as the zone last sent it.</summary>
		internal class PackageEntry : API.Server.V2.Common.Package3
		{
			public Guid zoneId;

			public PackageEntry()
			{
			}

			internal PackageEntry(Guid zoneId, API.Server.V2.Common.Package3 package)
			{
				Copy(package, this);
				this.zoneId = zoneId;
			}
		}

		/// <summary>A deployment of a zone, as the zone last sent it.</summary>
		internal class DeploymentEntry : RefreshDeploymentResponse
		{
			public Guid zoneId;

			public DeploymentEntry()
			{
			}

			internal DeploymentEntry(Guid zoneId, RefreshDeploymentResponse deployment)
			{
				Copy(deployment, this);
				this.zoneId = zoneId;
			}
		}

		/// <summary>The contexts and credentials the zone last sent for a user's workspace, for a start while the zone is offline.</summary>
		internal class RefreshCacheEntry
		{
			public Guid zoneId;
			public string username;
			public List<RefreshContextResponse> contexts;
			public Guid? context;
			public List<RefreshCredentialResponse> credentials;
		}

		/// <summary>A content file of a zone in the cache: when it was cached and last used.</summary>
		internal class ContentEntry
		{
			public Guid zoneId;
			public Guid contentId;
			public int type;
			public DateTime cachedAt;
			public DateTime accessedAt;
		}
	}
}
