using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Galdezo.Deploy
{
	/// <summary>
	/// The modules (assemblies) of the program: the program itself, this library and the plugin assemblies
	/// loaded from a folder. Handlers (request, action, filter handlers) are found by type in them.
	/// </summary>
	public static class PluginSystem
	{
		private static readonly object sync = new object();
		private static readonly List<Assembly> modules = new List<Assembly>();
		private static bool initialized;

		/// <summary>The loaded modules.</summary>
		public static IEnumerable<Assembly> Modules
		{
			get
			{
				lock (sync)
				{
					EnsureInitialized();
					return modules.ToArray();
				}
			}
		}

		/// <summary>How many modules are loaded (changes when plugins are loaded).</summary>
		public static int ModuleCount
		{
			get
			{
				lock (sync)
				{
					EnsureInitialized();
					return modules.Count;
				}
			}
		}

		/// <summary>Registers the program and this library, then loads the plugins next to the program.</summary>
		public static void Initialize()
		{
			lock (sync)
			{
				EnsureInitialized();
			}

			LoadPlugins(AppDomain.CurrentDomain.BaseDirectory);
		}

		/// <summary>
		/// Loads the plugin assemblies of <paramref name="path"/>: the .dll files there that build on this library.
		/// </summary>
		public static void LoadPlugins(string path)
		{
			if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
				return;

			string library = typeof(PluginSystem).Assembly.GetName().Name;

			foreach (string file in Directory.GetFiles(path, "*.dll"))
			{
				try
				{
					AssemblyName name = AssemblyName.GetAssemblyName(file);

					lock (sync)
					{
						EnsureInitialized();
						if (modules.Any(m => AssemblyName.ReferenceMatchesDefinition(m.GetName(), name) && string.Equals(m.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase)))
							continue;
					}

					Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.FullName, name.FullName, StringComparison.OrdinalIgnoreCase)) ?? Assembly.LoadFrom(file);

					if (!assembly.GetReferencedAssemblies().Any(r => string.Equals(r.Name, library, StringComparison.OrdinalIgnoreCase)))
						continue;

					Add(assembly);
				}
				catch (Exception)
				{
					// not a loadable assembly for this runtime: not a plugin
				}
			}
		}

		/// <summary>The concrete classes of the loaded modules that are (or derive from) <paramref name="type"/>.</summary>
		public static IEnumerable<Type> GetClasses(Type type)
		{
			List<Type> result = new List<Type>();

			foreach (Assembly module in Modules)
			{
				Type[] types;

				try
				{
					types = module.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					types = e.Types.Where(t => t != null).ToArray();
				}
				catch (Exception)
				{
					continue;
				}

				foreach (Type candidate in types)
					try
					{
						if (candidate.IsClass && !candidate.IsAbstract && !candidate.ContainsGenericParameters && type.IsAssignableFrom(candidate))
							result.Add(candidate);
					}
					catch (Exception)
					{
						// a type whose base types do not load on this runtime
					}
			}

			return result;
		}

		private static void Add(Assembly assembly)
		{
			lock (sync)
				if (assembly != null && !modules.Contains(assembly))
					modules.Add(assembly);
		}

		private static void EnsureInitialized()
		{
			if (initialized)
				return;

			initialized = true;
			Add(Assembly.GetEntryAssembly());
			Add(typeof(PluginSystem).Assembly);
		}
	}
}
