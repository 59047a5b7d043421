using System;
using System.Collections.Generic;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent.TaskHandlers
{
	/// <summary>
	/// Hands the user host the native icons (desktop, start menu, taskbar) of the user's workspace items: each
	/// launches its item through the ShellAPI (<c>execute doLaunch &lt;id&gt;</c>) and shows the item's icon as .ico.
	/// </summary>
	public class PackageIcons : TaskHandler
	{
		internal PackageIcons(ZoneContext context, Progress progress = null) : base(context, progress)
		{
		}

		internal override void TaskExecute()
		{
			IUserHost host = Context.UserHost;
			if (host == null)
				return;

			List<PackageIcon> icons = new List<PackageIcon>();

			foreach (WorkspaceItem item in Context.WorkspaceItems.List(Context))
			{
				WorkspaceItemIcons places = item.Icons;
				if (places == null || !item.Enabled || !(places.Desktop || places.StartMenu || places.Taskbar))
					continue;

				string icon = null;
				try
				{
					icon = item.Icon?.ToIcon(Context);
				}
				catch (Exception e)
				{
					LogManager.Write(LogLevel.Warning, "No icon for workspace item {0}: {1}", item.ID, e.Message);
				}

				icons.Add(new PackageIcon
				{
					ID = item.ID,
					Name = item.Name,
					Target = Configuration.ShellAPIPath,
					Arguments = "execute doLaunch \"" + item.ID + "\"",
					Icon = icon,
					Desktop = places.Desktop,
					StartMenu = places.StartMenu,
					Taskbar = places.Taskbar
				});
			}

			host.UpdateIcons(icons);
		}
	}
}
