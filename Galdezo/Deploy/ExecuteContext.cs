using System;
using System.Collections.Generic;

namespace Galdezo.Deploy
{
	/// <summary>
	/// State shared by one run of packages: the web actions the caller (the workspace page) performs itself,
	/// and the depth of nested package checks (a package filter that evaluates another package).
	/// </summary>
	public class ExecuteContext
	{
		private readonly Dictionary<Guid, int> depth = new Dictionary<Guid, int>();

		/// <summary>How deep one package may be evaluated inside itself before the check stops.</summary>
		public const int MaximumExecuteDepth = 1;

		public WebActions WebActions { get; set; }

		public ExecuteContext()
		{
			WebActions = new WebActions();
		}

		public ExecuteContext(List<string> webActions)
		{
			WebActions = new WebActions(webActions);
		}

		/// <summary>
		/// Enters the evaluation of <paramref name="id"/>; false (and nothing entered) when it is already being evaluated.
		/// </summary>
		public bool IncreaseExecuteDepth(Guid id)
		{
			lock (depth)
			{
				depth.TryGetValue(id, out int current);
				if (current >= MaximumExecuteDepth)
					return false;

				depth[id] = current + 1;
				return true;
			}
		}

		public void DecreaseExecuteDepth(Guid id)
		{
			lock (depth)
			{
				if (depth.TryGetValue(id, out int current))
				{
					if (current <= 1)
						depth.Remove(id);
					else
						depth[id] = current - 1;
				}
			}
		}
	}

	/// <summary>
	/// The web actions of a run: which kinds the caller performs itself, and those the actions handed to it.
	/// </summary>
	public class WebActions
	{
		public List<string> Supported { get; set; }

		public Dictionary<Guid, WebAction> Actions { get; set; }

		public WebActions()
		{
			Supported = new List<string>();
			Actions = new Dictionary<Guid, WebAction>();
		}

		public WebActions(List<string> supported)
		{
			Supported = supported ?? new List<string>();
			Actions = new Dictionary<Guid, WebAction>();
		}

		/// <summary>Whether the caller performs web actions of this type (e.g. "GoToURL").</summary>
		public bool Supports(string type)
		{
			return Supported != null && Supported.Exists(s => string.Equals(s, type, StringComparison.OrdinalIgnoreCase));
		}

		public Guid Add(WebAction action)
		{
			Guid id = Guid.NewGuid();
			lock (Actions)
				Actions[id] = action;
			return id;
		}

		public Dictionary<Guid, WebAction> List()
		{
			lock (Actions)
				return new Dictionary<Guid, WebAction>(Actions);
		}
	}

	/// <summary>
	/// An action handed to the web caller to perform (e.g. open a URL in the page's browser).
	/// </summary>
	public class WebAction
	{
		public string type { get; set; }

		public Dictionary<string, object> data { get; set; }

		public WebAction()
		{
		}

		public WebAction(string type, Dictionary<string, object> data)
		{
			this.type = type;
			this.data = data;
		}
	}

	/// <summary>
	/// What the user host answers after running an action in the user's context.
	/// </summary>
	public class ExecuteActionResult
	{
		public WebActions WebActions { get; set; }

		public Dictionary<string, object> Result { get; set; }
	}
}
