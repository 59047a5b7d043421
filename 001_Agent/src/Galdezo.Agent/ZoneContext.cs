using System;
using System.Collections.Generic;
using Galdezo.Agent.BLL;
using Galdezo.Agent.TaskHandlers;
using Galdezo.Deploy;

namespace Galdezo.Agent
{
	/// <summary>
	/// The context a request or task runs in: one zone and, for a user session, one user.
	/// </summary>
	public partial class ZoneContext : DeployContext
	{
		/// <summary>
		/// The device wide context is built once, with no zone and no user, so it has no zone
		/// address and no session context.
		/// </summary>
		private static readonly ZoneContext system = new ZoneContext(null, null);

		/// <summary>The zone this context belongs to.</summary>
		public ZoneInfo ZoneInfo { get; }

		/// <summary>The variables the user host of this context's session sent (its user's folders and environment).</summary>
		public VariableSet UserVariables { get; } = new VariableSet();

		/// <summary>The variables of this context: the agent's environment, <see cref="UserVariables"/> and the zone's variables.</summary>
		public Variables AgentVariables { get; }

		/// <summary>The workspace items of this context's user.</summary>
		public WorkspaceItems WorkspaceItems { get; }

		/// <summary>The workspace settings of this context's user.</summary>
		public Settings Settings { get; }

		/// <summary>The workspace teams of this context's user.</summary>
		public WorkspaceTeams Teams { get; }

		/// <summary>The credentials known to this context.</summary>
		public CredentialCache Cache { get; } = new CredentialCache();

		/// <summary>The user host of this context's session (null when no user host is connected).</summary>
		public IUserHost UserHost { get; set; }

		/// <summary>The environment scope of the running request.</summary>
		public EnvironmentScope Scope { get; set; }

		/// <summary>When the workspace of this context was last noted as in use.</summary>
		internal DateTime TouchedAt { get; set; }

		/// <summary>The device this agent is registered as in the zone.</summary>
		public ZoneDevice Device { get { return ZoneInfo?.Device; } }

		/// <summary>Path lookups (named folders) and expansion of variables in paths.</summary>
		public ContextPaths Path { get; }

		/// <summary>The device wide context that belongs to no zone and no user.</summary>
		public static ZoneContext System { get { return system; } }

		/// <summary>
		/// zone and user may both be null. A session context is created only for a user, so the
		/// system context of a zone never has one.
		/// </summary>
		internal ZoneContext(ZoneInfo zone, UserContext user)
			: base(zone?.Uri?.ToString(), user, user == null ? null : new SessionContext())
		{
			ZoneInfo = zone;
			AgentVariables = new Variables(this);
			WorkspaceItems = new WorkspaceItems(this);
			Settings = new Settings(this);
			Teams = new WorkspaceTeams(this);
			Path = new ContextPaths(this);
		}

		/// <summary>
		/// Returns the system context of a zone (the device wide context when the zone is <code>null</code>).
		/// </summary>
		public static ZoneContext Get(ZoneInfo zone)
		{
			// Every zone builds its SystemContext in its constructor, so this never returns null.
			return zone == null ? system : zone.SystemContext;
		}

		/// <summary>
		/// Refreshes the zone of this context by running an <see cref="AgentRefresh"/> task.
		/// </summary>
		/// <param name="type">What is refreshed.</param>
		/// <param name="event">The event that caused the refresh.</param>
		/// <param name="wait">Waits until the refresh is done.</param>
		/// <param name="immediate">Skips the delay before the refresh.</param>
		/// <returns>The refresh task.</returns>
		public TaskHandler RefreshZone(ZoneRefreshType type, EventType @event, bool wait, bool immediate)
		{
			// On the device wide context ZoneInfo is null and this throws NullReferenceException.
			return ZoneInfo.Refresh(this, type, @event, wait, immediate);
		}
	}

	/// <summary>
	/// The credentials a context has received from the zone or from a prompt.
	/// </summary>
	public sealed class CredentialCache
	{
		/// <summary>
		/// Keyed by credential ID, so storing a credential whose ID is already present replaces the
		/// earlier one. Every access locks the dictionary, because Dictionary allows no concurrent
		/// writes.
		/// </summary>
		private readonly Dictionary<Guid, BLL.Credential> credentials = new Dictionary<Guid, BLL.Credential>();

		internal BLL.Credential GetCredential(Guid id)
		{
			// An unknown ID gives null rather than an exception.
			lock (credentials)
				return credentials.TryGetValue(id, out var credential) ? credential : null;
		}

		internal void SetCredential(BLL.Credential credential)
		{
			lock (credentials)
				credentials[credential.ID] = credential;
		}
	}

	/// <summary>
	/// The named folders of a context ("Paths:PackageCache", …) and the expansion of variables in paths.
	/// </summary>
	public sealed class ContextPaths
	{
		private const string Prefix = "Paths:";

		private readonly ZoneContext context;

		internal ContextPaths(ZoneContext context)
		{
			this.context = context;
		}

		/// <summary>Returns the folder a key names (created when missing), or <code>null</code> for an unknown key.</summary>
		public string Get(string key)
		{
			// The "Paths:" prefix is optional and matched ignoring case, so "Paths:Temp",
			// "paths:TEMP" and "temp" name the same folder. A null key gives null.
			string name = key != null && key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? key.Substring(Prefix.Length) : key;
			// With zone ID g the package cache is CachePath\g\Work. Outside a zone Path.Combine
			// skips the empty part, giving CachePath\Work.
			string zone = context.ZoneInfo?.ID.ToString() ?? "";
			string path;
			switch (name?.ToLowerInvariant())
			{
				case "packagecache": path = System.IO.Path.Combine(Config.Configuration.CachePath, zone, "Work"); break;
				case "cache": path = Config.Configuration.CachePath; break;
				case "data": path = Config.Configuration.DataPath; break;
				case "temp": path = Config.Configuration.TempPath; break;
				default: return null;
			}
			// CreateDirectory does nothing for a folder that exists, so every lookup makes sure
			// the folder exists. It throws when the folder cannot be created.
			System.IO.Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>Expands the variables of this context in a path.</summary>
		public string Parse(string path)
		{
			// Expansion uses the variable set inside AgentVariables, which holds the agent's, the
			// user's and the zone's variables.
			return context.AgentVariables.variables.Parse(path);
		}
	}
}
