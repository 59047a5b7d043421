/*
 * Runs one zone refresh. A restart or upgrade after the first run only reloads zone status; every
 * other non-None refresh synchronizes the zone with a combined flag set, and the initial run falls
 * back to a status reload if that fails. The session, if any, is then marked as refreshed. In
 * every outcome the finally block fires each event in Events under a lock on that set and sets
 * Completed inside the same lock, so code that locks the set can tell whether the triggers have
 * already run.
 */
namespace Galdezo.Agent.TaskHandlers {
	using System;
	using System.Collections.Generic;
	using Galdezo.API.Server.V2.Agent;
	using Galdezo.Deploy;
	using Galdezo.Logger;
	using Galdezo.Common.Restorted;

	public class AgentRefresh : TaskHandler {
		const RefreshFlags FullRefreshFlags = (RefreshFlags)0xD00C7;

		/// <summary>
		/// Added on top of FullRefreshFlags only when the zone context has a session.
		/// </summary>
		const RefreshFlags SessionRefreshFlags = (RefreshFlags)0x7B00;

		ZoneRefreshType refreshType;

		internal ZoneRefreshType RefreshType {
			get {
				return this.refreshType;
			}

			private set {
				this.refreshType = value;
			}
		}

		int delay;

		internal int Delay {
			get {
				return this.delay;
			}

			private set {
				this.delay = value;
			}
		}

		HashSet<EventType> events = new HashSet<EventType>();

		internal HashSet<EventType> Events {
			get {
				return this.events;
			}

			private set {
				this.events = value;
			}
		}

		bool forced;

		internal bool Forced
		{
			get {
				return this.forced;
			}

			set {
				this.forced = value;
			}
		}

		bool completed;

		internal bool Completed
		{
			get {
				return this.completed;
			}

			private set {
				this.completed = value;
			}
		}

		bool initial;

		internal bool Initial
		{
			get {
				return this.initial;
			}

			private set {
				this.initial = value;
			}
		}

		internal AgentRefresh(ZoneContext zoneContext, ZoneRefreshType refreshType, int delay, bool initial)
			: base(zoneContext, null) {
			this.RefreshType = refreshType;
			this.Delay = delay;
			this.Initial = initial;
		}

		internal override void TaskExecute() {
			var zc = this.Context;
			var zone = zc.ZoneInfo;

			try {
				if (this.RefreshType != ZoneRefreshType.None) {
					LogManager.Write(
						LogLevel.Trace,
							ResourceCode.Get("n2006")
						, this.RefreshType
					);

					// The initial run always takes the synchronize path, even for Restart or
					// Upgrade.
					if (!this.Initial && (this.RefreshType == ZoneRefreshType.Restart || this.RefreshType == ZoneRefreshType.Upgrade)) {
						zone.Reload(zc, RefreshFlags.RELOAD_STATUS);
					}
					else {
						var flags = FullRefreshFlags;

						if (zc.Session != null) {
							flags |= SessionRefreshFlags;
						}

						try {
							zone.Synchronize(zc, flags, this.Delay, this.Initial);
						}
						catch (Exception e) when (this.Initial) {
							LogManager.Write(LogLevel.Trace,
								ResourceCode.Get("n6839")
								, e
							);

							zone.Reload(zc, RefreshFlags.RELOAD_STATUS);
						}
					}

					LogManager.Write(
						LogLevel.Trace,
							ResourceCode.Get("n4058")
						, this.RefreshType
					);
				}

				// Runs even when RefreshType is None, so a refresh that does nothing still marks
				// the session.
				if (zc.Session != null)
					zc.Session.HasRefreshed = true;
			}
			catch (Exception e) {
				LogManager.Write(LogLevel.Warn,
					ResourceCode.Get("n3555")
						, this.RefreshType
						, e
					);

				// A bare rethrow keeps the original stack trace; the finally block still fires the
				// triggers.
				throw;
			}
			finally {
				LogManager.Write(LogLevel.Trace,
					ResourceCode.Get("n4134")
				);

				// Triggers fire whether the refresh succeeded or threw, and each receives the
				// Forced value.
				lock (this.Events) {
					foreach (var eventType in this.Events)
						Shared.Triggers.Trigger(zc, eventType, this.Forced, true);

					this.Completed = true;
				}

				LogManager.Write(LogLevel.Trace,
					ResourceCode.Get("n1887")
				);
			}
		}
	}
}
