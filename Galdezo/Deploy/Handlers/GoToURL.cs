/*
 * Expands the action's URL with the variable set, checks that it is absolute, then either hands it
 * to the caller as a web action or opens it with the operating system's default handler. Execute
 * reads the URL and target from Data. It only starts a process when the execute context has no web
 * action list or that list does not take GoToURL actions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Galdezo.Logger;

namespace Galdezo.Deploy.Handlers
{
	/// <summary>
	/// ActionType.GoToURL: opens a URL in the browser of the context the action names (the user's through the user
	/// host); when the caller (the workspace page) performs GoToURL web actions itself, the URL is handed to it instead.
	/// </summary>
	public class GoToURL : ActionHandler
	{
		public class Data
		{
			public string url;
			public string target;
		}

		public override ActionType Type
		{
			get { return ActionType.GoToURL; }
		}

		public override Type DataType
		{
			get { return typeof(Data); }
		}

		public override void Execute(DeployContext context, Action action, object data, object actionContext, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
		{
			Data settings = data as Data;
			// With no settings or no url, url stays null and the check below throws. Without
			// variables, the raw text is used unexpanded.
			string url = settings?.url == null || variables == null ? settings?.url : variables.Parse(settings.url);

			Uri uri;
			// A relative value such as "docs/page" fails the absolute parse and throws, naming the
			// action.
			if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
				throw new ArgumentException("Action " + action?.name + " names no valid URL: " + url);

			if (executeContext?.WebActions != null && executeContext.WebActions.Supports(ActionType.GoToURL.ToString()))
			{
				// settings is non-null here, because a null url already threw. AbsoluteUri passes
				// on the normalized form of the parsed address.
				executeContext.WebActions.Add(new WebAction(ActionType.GoToURL.ToString(), new Dictionary<string, object>
				{
					{ "url", uri.AbsoluteUri },
					{ "target", settings.target }
				}));
				return;
			}

			LogManager.Write(LogLevel.Debug, "Opening {0} for {1}", uri.AbsoluteUri, action?.name);

			ProcessStartInfo start;

			// On Windows, shell execution opens the URI itself. On macOS and other systems, it is
			// passed quoted to open or xdg-open, and inner quotes become %22 so it stays one
			// argument.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				start = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
				start = new ProcessStartInfo("open", "\"" + uri.AbsoluteUri.Replace("\"", "%22") + "\"") { UseShellExecute = false };
			else
				start = new ProcessStartInfo("xdg-open", "\"" + uri.AbsoluteUri.Replace("\"", "%22") + "\"") { UseShellExecute = false };

			// Disposing only releases the handle right away; the browser is not waited for.
			using (Process.Start(start))
			{
			}
		}
	}
}
