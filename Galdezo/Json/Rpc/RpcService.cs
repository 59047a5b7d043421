/*
 * Finds the [RpcMethod] methods of the concrete service type by reflection, caching them per type,
 * and calls one with arguments bound from a JSON params token. FindMethod tries an exact name
 * first and then a case-insensitive one. Invoke converts each JSON value with
 * RpcClient.Serializer, reports conversion failures as InvalidParams and rethrows whatever the
 * called method throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Galdezo.Json.Rpc
{
	/// <summary>
	/// The object one end serves: its [RpcMethod]s are called by the remote end; <see cref="Remote"/> is the connection
	/// through which this end calls the other one.
	/// </summary>
	public class RpcService
	{
		/// <summary>
		/// Shared by all instances and guarded by locking on itself, so each concrete type is
		/// scanned once.
		/// </summary>
		private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> _methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

		public RpcClient Remote { get; internal set; }

		public RpcService()
		{
		}

		public RpcService(RpcClient client)
		{
			Remote = client;
		}

		private static Dictionary<string, MethodInfo> GetMethods(Type type)
		{
			lock (_methods)
			{
				if (!_methods.TryGetValue(type, out var methods))
				{
					methods = new Dictionary<string, MethodInfo>();
					foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
					{
						var attribute = method.GetCustomAttribute<RpcMethodAttribute>(true);
						if (attribute != null)
							methods[attribute.Name ?? method.Name] = method;
					}
					_methods[type] = methods;
				}
				return methods;
			}
		}

		internal MethodInfo FindMethod(string name)
		{
			var methods = GetMethods(GetType());
			if (methods.TryGetValue(name, out var method))
				return method;
			// With no case-insensitive match, FirstOrDefault gives the default pair, whose Value
			// is null.
			return methods.FirstOrDefault(m => string.Equals(m.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
		}

		/// <summary>Binds the parameters (by position, or by name when an object is sent) and calls the method.</summary>
		internal object Invoke(MethodInfo method, JToken parameters)
		{
			var infos = method.GetParameters();
			var args = new object[infos.Length];
			for (int i = 0; i < infos.Length; i++)
			{
				JToken value = null;
				// An index past the array's end, or a name absent from the object, falls through
				// to the parameter's default value when it has one.
				if (parameters is JArray array && i < array.Count)
					value = array[i];
				else if (parameters is JObject obj && obj[infos[i].Name] != null)
					value = obj[infos[i].Name];
				else if (infos[i].HasDefaultValue)
				{
					args[i] = infos[i].DefaultValue;
					continue;
				}
				try
				{
					// A missing or null value becomes default for non-nullable value types (an int
					// gets 0) and null for everything else.
					args[i] = value == null || value.Type == JTokenType.Null
						? (infos[i].ParameterType.IsValueType && Nullable.GetUnderlyingType(infos[i].ParameterType) == null ? Activator.CreateInstance(infos[i].ParameterType) : null)
						: value.ToObject(infos[i].ParameterType, RpcClient.Serializer);
				}
				catch (Exception e)
				{
					throw new RpcException(RpcException.InvalidParams, string.Format("Invalid parameter '{0}' of '{1}': {2}", infos[i].Name, method.Name, e.Message));
				}
			}
			try
			{
				return method.Invoke(method.IsStatic ? null : this, args);
			}
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				// Rethrows the method's own exception with its original stack trace rather than
				// the reflection wrapper; the throw below is not reached.
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}
	}
}
