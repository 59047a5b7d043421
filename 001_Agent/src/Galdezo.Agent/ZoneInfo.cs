using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Agent.BLL;
using Galdezo.Agent.BLL.JsonSchema;
using Galdezo.Agent.TaskHandlers;
using Galdezo.Deploy;
using Galdezo.Json.Db;

namespace Galdezo.Agent
{
	/// <summary>
	/// The zone model: one zone server the agent is registered at, its packages, deployments, content and
	/// the contexts of its users. <see cref="BLL.Zone"/> is the REST entity over it.
	/// </summary>
	public partial class ZoneInfo
	{
		/// <summary>
		/// User contexts are keyed by user name, ignoring case. A user with a null name is kept
		/// under the empty key.
		/// </summary>
		private readonly Dictionary<string, ZoneContext> contexts = new Dictionary<string, ZoneContext>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The entry also serves as the lock around the server client.
		/// </summary>
		private readonly ZoneEntry entry;

		/// <summary>The zone ID.</summary>
		public Guid ID { get { return entry.ID; } }

		/// <summary>The address of the zone server.</summary>
		public Uri Uri { get { return entry.Uri; } }

		/// <summary>Whether the zone server answered the last refresh.</summary>
		public bool IsOnline { get; internal set; }

		/// <summary>Whether the agent holds a valid authentication at the zone server.</summary>
		public bool AgentAuthenticated { get { return !string.IsNullOrEmpty(entry.Token); } }

		/// <summary>When the zone server was last contacted (<see cref="DateTime.MinValue"/> when never since start).</summary>
		public DateTime ContactedAt { get; internal set; } = DateTime.MinValue;

		/// <summary>The device this agent is registered as.</summary>
		public ZoneDevice Device { get { return entry.DeviceId == Guid.Empty ? null : new ZoneDevice(entry.DeviceId); } }

		/// <summary>The key id and key the agent encrypts credentials with.</summary>
		internal string DeviceKeyId { get { return entry.DeviceKeyId; } }
		internal string DeviceKey { get { return entry.DeviceKey; } }

		/// <summary>The zone's packages (those the zone last sent, from the database until the first refresh).</summary>
		public Packages Packages
		{
			get
			{
				// The volatile flag lets later reads skip the lock. It is set even when the table
				// returns no rows, so an empty result is not queried again. If the query throws,
				// the flag stays unset and the next read tries again.
				if (!packagesLoaded)
				{
					lock (packages)
					{
						if (!packagesLoaded)
							packages.Update(null, AgentDb.PackageTable.Query(JsonQuery.Equal(nameof(AgentDb.PackageEntry.zoneId), ID)));
						packagesLoaded = true;
					}
				}
				return packages;
			}
		}

		private readonly Packages packages = new Packages();
		private volatile bool packagesLoaded;
		public Contents Contents { get; }
		public Deployments Deployments { get; }
		public Tasks Tasks { get; } = new Tasks();
		public Sessions Sessions { get; } = new Sessions();
		public Workspaces Workspaces { get; }
		public Contexts Contexts { get; } = new Contexts();

		private API.Server.V2.Session server;

		/// <summary>The client of this zone's server, authorized with the agent's token.</summary>
		internal API.Server.V2.Session Server
		{
			get
			{
				lock (entry)
				{
					// The client is created once and then reused. The token is copied on every
					// access, so a renewed token in the entry reaches the existing client.
					if (server == null)
						server = new API.Server.V2.Session(entry.Uri, entry.Token);
					server.Token = entry.Token;
					return server;
				}
			}
		}

		/// <summary>The zone's context for the service itself (no user).</summary>
		public ZoneContext SystemContext { get; }

		/// <summary>Looks up the context a user host has registered for a user.</summary>
		public HostPoll PollForHost { get; }

		static ZoneInfo()
		{
			// This handler is registered once per process and applies to every zone. A response
			// without a package list leaves the stored packages as they are.
			Refreshed += (zone, response) =>
			{
				if (response.packages != null)
					zone.StorePackages(response.packages);
			};
		}

		/// <summary>Keeps the packages the zone sent in the database, for a start while the zone is offline.</summary>
		private void StorePackages(IEnumerable<API.Server.V2.Common.Package3> items)
		{
			// All packages go into one transaction. If any upsert throws, the batch is rolled back
			// and the exception is not rethrown. Rows are matched on zone, id and stage, so one
			// package in two stages is kept twice, and a package sent again replaces its row.
			using (JsonTransaction transaction = AgentDb.BeginTransaction(true))
			{
				try
				{
					foreach (API.Server.V2.Common.Package3 item in items)
						AgentDb.PackageTable.Upsert(new AgentDb.PackageEntry(ID, item), JsonQuery.And(JsonQuery.Equal(nameof(AgentDb.PackageEntry.zoneId), ID), JsonQuery.Equal(nameof(AgentDb.PackageEntry.id), item.id), JsonQuery.Equal(nameof(AgentDb.PackageEntry.stage), item.stage)));
				}
				catch (Exception)
				{
					transaction.Rollback();
				}
			}
		}

		internal ZoneInfo(ZoneEntry entry)
		{
			this.entry = entry;
			Contents = new Contents(this);
			Deployments = new Deployments(this);
			Workspaces = new Workspaces(this);
			PollForHost = new HostPoll(this);
			SystemContext = new ZoneContext(this, null);
		}

		/// <summary>
		/// Returns the context of a user in this zone (the system context when <paramref name="user"/> is <code>null</code>);
		/// a new context is filled from the database.
		/// </summary>
		public ZoneContext GetContext(UserContext user)
		{
			if (user == null)
				return SystemContext;
			ZoneContext context;
			bool created = false;
			// The lock covers only the lookup and the touch. Two callers asking for a new user get
			// the same context, and only the caller that created it reloads it, outside the lock.
			lock (contexts)
			{
				if (!contexts.TryGetValue(user.UserName ?? "", out context))
				{
					contexts[user.UserName ?? ""] = context = new ZoneContext(this, user);
					created = true;
				}
				// A new context starts at DateTime.MinValue, so its workspace is touched at once.
				// After that it is touched at most once an hour.
				if (context.TouchedAt < DateTime.UtcNow.AddHours(-1))
				{
					context.TouchedAt = DateTime.UtcNow;
					Workspaces.Touch(user.UserName);
				}
			}
			// a new context starts with what the database holds of its workspace, until its first refresh
			if (created)
				Reload(context, API.Server.V2.Agent.RefreshFlags.RELOAD_STATUS);
			return context;
		}

		/// <summary>The user contexts of this zone.</summary>
		internal IEnumerable<ZoneContext> UserContexts
		{
			// Returns a copy, so callers can enumerate it while contexts are added or removed.
			get { lock (contexts) return new List<ZoneContext>(contexts.Values); }
		}

		/// <summary>Forgets the context of a user (at logoff).</summary>
		internal void RemoveContext(UserContext user)
		{
			if (user == null)
				return;
			ZoneContext context;
			lock (contexts)
				if (contexts.TryGetValue(user.UserName ?? "", out context))
					contexts.Remove(user.UserName ?? "");
			// Also drops the context's pending refresh, so the refresh table holds no reference to
			// a removed context.
			if (context != null)
				lock (refreshes)
					refreshes.Remove(context);
		}

		/// <summary>Writes the zone's entry (registration, token, keys, last contact) to the database.</summary>
		internal void Save()
		{
			Database.Zones.Save(entry);
		}

		/// <summary>Uploads a file to the zone server.</summary>
		/// <returns>The id of the new content.</returns>
		internal Guid UploadContent(ZoneContext context, string name, Stream stream, int? size)
		{
			return Server.Upload(name, stream).id;
		}

		/// <summary>
		/// Refreshes the zone for a context by running an <see cref="AgentRefresh"/> task. A refresh of the context
		/// that has not dispatched its events yet takes the event instead of a new task being started.
		/// </summary>
		/// <returns>The refresh task (finished when <paramref name="wait"/> is set).</returns>
		public TaskHandler Refresh(ZoneContext context, ZoneRefreshType type, EventType @event, bool wait = false, bool immediate = false)
		{
			AgentRefresh handler = null;
			lock (refreshes)
			{
				// An event joins a pending refresh only when the call is not immediate, the
				// refresh type is the same, and that refresh has not completed. In every other
				// case a new task replaces the table entry.
				if (!immediate && refreshes.TryGetValue(context, out AgentRefresh pending) && pending.RefreshType == type)
				{
					lock (pending.Events)
					{
						if (!pending.Completed)
						{
							pending.Events.Add(@event);
							handler = pending;
						}
					}
				}
				if (handler == null)
				{
					// The delay is 0 for an immediate refresh. The last argument is true while the
					// zone has not been contacted since start, that is while ContactedAt is still
					// MinValue.
					handler = new AgentRefresh(context, type, immediate ? 0 : RefreshDelay, ContactedAt == DateTime.MinValue);
					handler.Events.Add(@event);
					// The refresh is forced when the type includes the
					// ConditionalForciblyExecuteJobs flag.
					handler.Forced = (type & ZoneRefreshType.ConditionalForciblyExecuteJobs) != 0;
					refreshes[context] = handler;
					TaskManager.Enqueue(handler, false, false);
				}
			}
			// The wait happens outside the refreshes lock, so other contexts can queue refreshes
			// in the meantime.
			if (wait)
				handler.TaskWait();
			return handler;
		}

		/// <summary>The delay (ms) before a refresh that is not immediate, so that events close together share one refresh.</summary>
		private const int RefreshDelay = 1000;

		/// <summary>
		/// Holds at most one refresh per context; a newer refresh replaces the entry.
		/// </summary>
		private readonly Dictionary<ZoneContext, AgentRefresh> refreshes = new Dictionary<ZoneContext, AgentRefresh>();
	}

	/// <summary>The device this agent is registered as in a zone.</summary>
	public sealed class ZoneDevice
	{
		public Guid Id { get; }

		internal ZoneDevice(Guid id)
		{
			Id = id;
		}
	}

	/// <summary>Finds the context of a user as the user's host has last set it up (with the host's zone session).</summary>
	public sealed class HostPoll
	{
		private readonly ZoneInfo zone;

		internal HostPoll(ZoneInfo zone)
		{
			this.zone = zone;
		}

		public ZoneContext Retrieve(ZoneContext context)
		{
			// A context without a user is returned as it is. Otherwise the user session's context
			// is used, falling back to this zone's context for that user.
			return context.User == null ? context : UserSessions.Find(context.User)?.GetContext() ?? zone.GetContext(context.User);
		}
	}
}
