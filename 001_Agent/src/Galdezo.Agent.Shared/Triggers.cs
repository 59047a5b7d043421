/*
 * Logs each event. For a session open or a logon, it starts the auto-launch workspace items of the
 * context's user, or of every user context of the zone when the event is global and the context
 * has a zone.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.BLL;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent.Shared
{
	// Runs what an event starts: when a user's session opens (logon), the workspace items marked auto-launch start.
	public static class Triggers
	{
		public static void Trigger(ZoneContext context, EventType @event, bool isGlobal, bool suppressLog)
		{
			LogManager.Write(suppressLog ? LogLevel.Debug : LogLevel.Information, "Trigger " + @event + (isGlobal ? " (all sessions)" : string.Empty));

			if (@event != EventType.SessionOpenComplete && @event != EventType.LogOn)
			{
				return;
			}

			IEnumerable<ZoneContext> contexts = isGlobal && context.ZoneInfo != null ? context.ZoneInfo.UserContexts : new[] { context };

			foreach (ZoneContext ctx in contexts)
			{
				// Contexts without a user are skipped, and a failed launch is only logged so the
				// remaining items still start.
				if (ctx.User == null)
				{
					continue;
				}

				foreach (WorkspaceItem item in ctx.WorkspaceItems.List(ctx))
				{
					if (!item.AutoLaunch)
					{
						continue;
					}

					try
					{
						ctx.WorkspaceItems.LaunchPackage(item.Package.ID, automatic: true);
					}
					catch (Exception e)
					{
						LogManager.Write(LogLevel.Error, "Failed to auto-launch workspace item " + item.Name + ".", e);
					}
				}
			}
		}
	}
}
