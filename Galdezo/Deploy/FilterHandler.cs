using System;
using System.Collections;
using System.Collections.Generic;

namespace Galdezo.Deploy
{
	/// <summary>
	/// Evaluates the filters of one type (the handler's class name). <see cref="Match"/> compares what the handler
	/// returns with the filter's value under its operator: a string ("True"/"False" or any text) by equality
	/// (ignoring case), a list by membership of the value; a null result matches nothing.
	/// </summary>
	public abstract class FilterHandler
	{
		/// <summary>The type the filter's data (JSON) is read into.</summary>
		public abstract Type DataType { get; }

		/// <summary>Where the handler runs.</summary>
		public abstract FilterContext Context { get; }

		protected internal abstract object ExecuteData(DeployContext context, Filter filter, object data, VariableSet variables, ExecuteContext executeContext);

		public bool Match(DeployContext context, Filter filter, object data, VariableSet variables, ExecuteContext executeContext)
		{
			return Compare(ExecuteData(context, filter, data, variables, executeContext), filter);
		}

		/// <summary>Whether <paramref name="result"/> matches the filter's value under its operator.</summary>
		public static bool Compare(object result, Filter filter)
		{
			if (result == null)
				return false;

			string value = filter.value ?? string.Empty;
			bool equal;

			if (result is string text)
			{
				equal = string.Equals(text, value, StringComparison.OrdinalIgnoreCase);
			}
			else if (result is IEnumerable list)
			{
				equal = false;
				foreach (object item in list)
					if (item != null && string.Equals(item.ToString(), value, StringComparison.OrdinalIgnoreCase))
					{
						equal = true;
						break;
					}
			}
			else
			{
				equal = string.Equals(result.ToString(), value, StringComparison.OrdinalIgnoreCase);
			}

			return filter.@operator == FilterOperator.NotEqual ? !equal : equal;
		}
	}

	/// <summary>
	/// A filter handler whose data is read into <typeparamref name="TData"/> (a new one when the filter has no data).
	/// </summary>
	public abstract class FilterHandler<TData> : FilterHandler
	{
		public override Type DataType
		{
			get { return typeof(TData); }
		}

		public abstract object Execute(DeployContext context, Filter filter, TData data, VariableSet variables, ExecuteContext executeContext);

		protected internal override object ExecuteData(DeployContext context, Filter filter, object data, VariableSet variables, ExecuteContext executeContext)
		{
			if (data == null && typeof(TData).IsClass && typeof(TData).GetConstructor(Type.EmptyTypes) != null)
				data = Activator.CreateInstance(typeof(TData));

			return Execute(context, filter, data == null ? default(TData) : (TData)data, variables, executeContext);
		}
	}

	/// <summary>
	/// The filter handlers of the loaded modules, keyed by class name (as the zone data names filter types).
	/// </summary>
	public static class FilterHandlers
	{
		private static readonly object sync = new object();
		private static Dictionary<string, FilterHandler> handlers;
		private static int modules = -1;

		public static FilterHandler Get(Filter filter)
		{
			if (filter == null)
				throw new ArgumentNullException(nameof(filter));

			FilterHandler handler;
			if (filter.type == null || !Handlers().TryGetValue(filter.type.Trim(), out handler))
				throw new DeployException("No handler for filter type: " + filter.type);

			return handler;
		}

		private static Dictionary<string, FilterHandler> Handlers()
		{
			lock (sync)
			{
				if (handlers == null || modules != PluginSystem.ModuleCount)
				{
					Dictionary<string, FilterHandler> found = new Dictionary<string, FilterHandler>(StringComparer.OrdinalIgnoreCase);

					foreach (Type type in PluginSystem.GetClasses(typeof(FilterHandler)))
					{
						if (type.GetConstructor(Type.EmptyTypes) == null)
							continue;

						try
						{
							FilterHandler handler = (FilterHandler)Activator.CreateInstance(type);
							found[type.Name] = handler;
							found[type.FullName] = handler;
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
