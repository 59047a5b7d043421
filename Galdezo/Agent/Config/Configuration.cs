using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Galdezo.Logger;
using Newtonsoft.Json.Linq;
using N = Newtonsoft.Json;

namespace Galdezo.Agent.Config
{
	/// <summary>
	/// Every setting of the agent, ShellAPI and UserHost. All paths derive from <see cref="BasePath"/>: the environment
	/// variable GALDEZO_BASE, else the folder of the running program. Settings files are JSON objects whose members are
	/// the names below (e.g. <c>{"Server": "http://127.0.0.1:5810/", "Agent": {"Log": {"Level": "Debug"}}}</c>).
	/// </summary>
	public static partial class Configuration
	{
		public const string BaseEnvironmentVariable = "GALDEZO_BASE";
		private static string _basePath;

		#region Paths

		[N.JsonIgnore]
		public static string BasePath
		{
			get => _basePath ?? Path.GetFullPath(Environment.GetEnvironmentVariable(BaseEnvironmentVariable) is string env && env.Length > 0 ? env : AppContext.BaseDirectory);
			set => _basePath = value == null ? null : Path.GetFullPath(value);
		}

		/// <summary>The folder of the running program's binaries.</summary>
		public static string BinPath => AppContext.BaseDirectory;

		/// <summary>The agent's install folder, where user programs find its tools, plugins and branding.</summary>
		public static string AgentPath => BasePath;

		public static string DataPath => Path.Combine(BasePath, "data");

		public static string CachePath => Path.Combine(BasePath, "cache");

		public static string TempPath => Path.Combine(BasePath, "temp");

		public static string ResourcesPath => Path.Combine(BasePath, "resources");

		public static string UIPath => Path.Combine(BasePath, "ui");

		public static string OfflineUIPath => Path.Combine(BasePath, "offline");

		public static string UserPath => Path.Combine(BasePath, "users", Environment.UserName);

		public static string ShellAPIPath => Path.Combine(BasePath, "Galdezo.ShellAPI.exe");

		public static string AgentConfigPath => Path.Combine(BasePath, "agent.settings.json");

		public static string LocalConfigPath => Path.Combine(DataPath, "local.settings.json");

		public static string UserConfigPath => Path.Combine(UserPath, "user.settings.json");

		#endregion

		#region Settings

		/// <summary>The zone server.</summary>
		public static Uri Server { get; set; } = new Uri("http://127.0.0.1:5810/");

		/// <summary>Validate the TLS certificates of servers.</summary>
		public static bool ServerValidation { get; set; } = true;

		public static bool ResolveDNS { get; set; } = true;

		/// <summary>Browser program for popups (null: the system's).</summary>
		public static string Browser { get; set; }

		/// <summary>Servers (host or host:port) the user agreed to trust.</summary>
		public static List<string> TrustedServers { get; set; } = new List<string>();

		public static bool WaitForWorkspaceSession { get; set; }

		public static ConfigBranding Branding { get; } = new ConfigBranding();

		public static ConfigLauncher Launcher { get; } = new ConfigLauncher();

		public static ConfigLogin Login { get; } = new ConfigLogin();

		public static ConfigRefresh Refresh { get; } = new ConfigRefresh();

		public static ConfigIcon Icon { get; } = new ConfigIcon();

		public static ConfigCache Cache { get; } = new ConfigCache();

		public static ConfigTriggers Triggers { get; } = new ConfigTriggers();

		public static ConfigContent Content { get; } = new ConfigContent();

		public static ConfigNativeIcons NativeIcons { get; } = new ConfigNativeIcons();

		/// <summary>The one deployment node (also reached as Agent.Deployment and Zone.Deployment).</summary>
		public static ConfigDeploymentZone Deployment { get; } = new ConfigDeploymentZone();

		public static ConfigLog UserLog { get; } = new ConfigLog { Path = "galdezo.log" };

		public static ConfigAgent Agent { get; } = new ConfigAgent();

		/// <summary>The zone's settings: the same nodes as the top-level Deployment, Refresh, Cache and Triggers.</summary>
		[N.JsonIgnore]
		public static ConfigZone Zone { get; } = new ConfigZone();

		public static void AddTrustedServer(string server)
		{
			if (!TrustedServers.Contains(server, StringComparer.OrdinalIgnoreCase))
			{
				TrustedServers.Add(server);
			}
		}

		#endregion

		#region Load and save

		private static readonly N.JsonSerializer Serializer = N.JsonSerializer.Create(new N.JsonSerializerSettings
		{
			Converters = { new Galdezo.Json.CanonicalEnumConverter() },
			ObjectCreationHandling = N.ObjectCreationHandling.Auto,
			Formatting = N.Formatting.Indented,
			NullValueHandling = N.NullValueHandling.Ignore
		});

		private static string[] Files(ConfigurationType type)
		{
			switch (type)
			{
				case ConfigurationType.Local:
					return new[] { LocalConfigPath };
				case ConfigurationType.User:
					return new[] { AgentConfigPath, LocalConfigPath, UserConfigPath };
				default:
					return new[] { AgentConfigPath, LocalConfigPath };
			}
		}

		/// <summary>The top-level settings a file of this type holds when saved (null: all).</summary>
		private static string[] Saved(ConfigurationType type)
		{
			switch (type)
			{
				case ConfigurationType.Local:
					return new string[0];
				case ConfigurationType.User:
					return new[] { nameof(Launcher), nameof(TrustedServers) };
				default:
					return null;
			}
		}

		private static IEnumerable<PropertyInfo> Settings()
		{
			return typeof(Configuration).GetProperties(BindingFlags.Public | BindingFlags.Static)
				.Where(p => !p.IsDefined(typeof(N.JsonIgnoreAttribute)) && (p.CanWrite || !IsValue(p.PropertyType)));
		}

		private static bool IsValue(Type type) => type.IsValueType || type == typeof(string) || type == typeof(Uri);

		/// <summary>Reads the settings files of <paramref name="type"/>; a missing file leaves the settings as they are.</summary>
		public static void Load(ConfigurationType type)
		{
			foreach (string file in Files(type))
			{
				if (File.Exists(file))
				{
					Apply(JObject.Parse(File.ReadAllText(file)));
				}
			}
		}

		/// <summary>Applies the members of a settings object (unknown members are ignored).</summary>
		public static void Apply(JObject settings)
		{
			foreach (JProperty member in settings.Properties())
			{
				PropertyInfo property = typeof(Configuration).GetProperty(member.Name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);

				if (property == null || property.Name == nameof(BasePath))
				{
					LogManager.Write(LogLevel.Debug, "Unknown setting: " + member.Name);
				}
				else if (property.CanWrite)
				{
					property.SetValue(null, member.Value.ToObject(property.PropertyType, Serializer));
				}
				else if (member.Value is JObject node && !IsValue(property.PropertyType))
				{
					Populate(property.GetValue(null), node);
				}
			}
		}

		internal static void Populate(object node, JObject values)
		{
			using (N.JsonReader reader = values.CreateReader())
			{
				Serializer.Populate(reader, node);
			}
		}

		/// <summary>Writes the settings that a file of <paramref name="type"/> holds, keeping the file's other members.</summary>
		public static void Save(ConfigurationType type)
		{
			string file = type == ConfigurationType.Local ? LocalConfigPath : type == ConfigurationType.User ? UserConfigPath : AgentConfigPath;
			string[] saved = Saved(type);
			JObject settings = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();

			foreach (PropertyInfo property in Settings())
			{
				if (saved == null || saved.Contains(property.Name))
				{
					object value = property.GetValue(null);

					settings[property.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
				}
			}

			if (type == ConfigurationType.Local)
			{
				// The agent's run-time deployment state.
				settings[nameof(Deployment)] = new JObject
				{
					[nameof(ConfigDeploymentZone.Enabled)] = Deployment.Enabled,
					[nameof(ConfigDeploymentZone.Resume)] = Deployment.Resume
				};
			}

			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, settings.ToString(N.Formatting.Indented));
		}

		/// <summary>Saves the current user's settings.</summary>
		public static void Save()
		{
			Save(ConfigurationType.User);
		}

		#endregion
	}
}
