using System.Threading;

using Galdezo.Deploy;
using Galdezo.Logger;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
	/// <summary>
	/// Represents a zone.
	/// </summary>
	public class Zone : Entity<System.Guid>
	{
		private readonly ZoneInfo zoneInfo;

		/// <summary>
		/// The zone ID.
		/// </summary>
		[RestProperty]
		public override System.Guid ID { get { return zoneInfo.ID; } }

		/// <summary>
		/// Indicates whether this zone is offline.
		/// </summary>
		[RestProperty]
		public bool Offline { get { return !zoneInfo.IsOnline; } }

		/// <summary>
		/// Provides access to the available deployments.
		/// </summary>
		[RestProperty]
		public Deployments Deployments { get { return zoneInfo.Deployments; } }

		/// <summary>
		/// Provides access to the available content.
		/// </summary>
		[RestProperty]
		public Contents Contents { get { return zoneInfo.Contents; } }

		/// <summary>
		/// Provides access to the workspace.
		/// </summary>
		[RestProperty]
		public Workspace Workspace
		{
			get
			{
				var zoneContext = (ZoneContext)RestRequestContext.Current.Session;
				while (true)
				{
					if (Config.Configuration.WaitForWorkspaceSession)
					{
						if (zoneContext.ZoneInfo.IsOnline)
						{
							if (zoneContext.Session == null || zoneContext.Session.ID.Equals(System.Guid.Empty))
							{
								if (zoneContext.User != null && UserSessions.Get(zoneContext.User.SessionID) != null)
								{
									for (var attempt = 0; attempt < 10; ++attempt)
									{
										zoneContext = zoneContext.ZoneInfo.PollForHost.Retrieve(zoneContext);
										if (zoneContext.Session != null)
										{
											if (!zoneContext.Session.ID.Equals(System.Guid.Empty))
											{
												break;
											}
										}
										LogManager.Write(LogLevel.Message, "Waiting for zone session...");
										Thread.Sleep(1000);
									}
								}
							}

							if (!(zoneContext.Session?.HasRefreshed == false)) break;
							LogManager.Write(LogLevel.Message, "Workspace is unrefreshed");

							zoneContext.RefreshZone(ZoneRefreshType.Host, EventType.Zero, true, false);
						}
					}
					break;
				}
				return new Workspace(zoneContext);
			}
		}

		/// <summary>
		/// Provides access to the global variables.
		/// </summary>
		[RestProperty]
		public Variables Variables { get { return ((ZoneContext)RestRequestContext.Current.Session).AgentVariables; } }

		internal Zone(ZoneInfo zoneInfo)
		{
			this.zoneInfo = zoneInfo;
		}

		/// <summary>
		/// Refreshes the agent.
		/// </summary>
		/// <param name="request">The HTTP request context.</param>
		/// <param name="type">The type of refresh that is to be performed.</param>
		/// <param name="event">The event that indicates what has changed.</param>
		/// <param name="wait">Determines whether the operation should wait until this operation has completed.</param>
		/// <param name="ui">Determines whether the request was triggered by a UI session.</param>
		/// <returns>An asynchronous task.</returns>
		[RestOperation(Type = RestOperationKind.Delete)]
		public Task Refresh(RestRequestContext request, ZoneRefreshType type = ZoneRefreshType.Request, EventType @event = EventType.Zero, bool wait = true, bool ui = false, bool immediate = false)
		{
			var zoneContext = (ZoneContext)request.Session;
			if (ui && zoneContext.UserHost != null)
			{
				var userHost = zoneContext.UserHost;
				if (userHost != null)
				{
					userHost.Refresh(type, @event, false);
					return null;
				}
			}
			return new Task(zoneContext.RefreshZone(type, @event, wait, immediate));
		}
	}
}
