using System;
using System.Collections.Generic;

namespace Galdezo.Deploy
{
	/// <summary>
	/// Runs the actions of one <see cref="ActionType"/>. Handlers are found by type in the loaded modules (<see cref="PluginSystem"/>).
	/// </summary>
	public abstract class ActionHandler
	{
		/// <summary>The context type of handlers that keep no state between PreExecute, Execute and PostExecute.</summary>
		public abstract class NoContext
		{
		}

		/// <summary>The action type this handler runs.</summary>
		public abstract ActionType Type { get; }

		/// <summary>The type the action's data (JSON) is read into.</summary>
		public virtual Type DataType
		{
			get { return typeof(object); }
		}

		/// <summary>The type of the state object given to PreExecute, Execute and PostExecute (abstract: none).</summary>
		public virtual Type ContextType
		{
			get { return typeof(NoContext); }
		}

		/// <summary>Whether runs of this action exclude each other, and the key (id) they exclude on.</summary>
		public virtual ActionConcurrency Concurrency(DeployContext context, Action action, out string id)
		{
			id = null;
			return ActionConcurrency.None;
		}

		/// <summary>The context the handler runs an action in that asks for <paramref name="context"/>.</summary>
		public virtual ActionContext Context(ActionContext context)
		{
			return context;
		}

		public virtual void PreExecute(DeployContext context, Action action, object data, object actionContext, Credential credential, VariableSet variables)
		{
		}

		public abstract void Execute(DeployContext context, Action action, object data, object actionContext, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext);

		public virtual void PostExecute(DeployContext context, Action action, object data, object actionContext, Credential credential, VariableSet variables)
		{
		}
	}

	/// <summary>
	/// The action handlers of the loaded modules, by action type.
	/// </summary>
	public static class ActionHandlers
	{
		private static readonly object sync = new object();
		private static Dictionary<ActionType, ActionHandler> handlers;
		private static int modules = -1;

		/// <summary>The handler of <paramref name="action"/>'s type (its name or number).</summary>
		public static ActionHandler Get(Action action)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));

			ActionType type;
			if (string.IsNullOrWhiteSpace(action.type) || !Enum.TryParse(action.type.Trim(), true, out type))
				throw new DeployException("Unknown action type: " + action.type);

			ActionHandler handler;
			if (!Handlers().TryGetValue(type, out handler))
				throw new DeployException("No handler for action type: " + action.type);

			return handler;
		}

		private static Dictionary<ActionType, ActionHandler> Handlers()
		{
			lock (sync)
			{
				if (handlers == null || modules != PluginSystem.ModuleCount)
				{
					Dictionary<ActionType, ActionHandler> found = new Dictionary<ActionType, ActionHandler>();

					foreach (Type type in PluginSystem.GetClasses(typeof(ActionHandler)))
					{
						if (type.GetConstructor(Type.EmptyTypes) == null)
							continue;

						try
						{
							ActionHandler handler = (ActionHandler)Activator.CreateInstance(type);
							found[handler.Type] = handler;
						}
						catch (Exception)
						{
							// a handler of a module that does not run on this runtime
						}
					}

					handlers = found;
					modules = PluginSystem.ModuleCount;
				}

				return handlers;
			}
		}
	}
}
