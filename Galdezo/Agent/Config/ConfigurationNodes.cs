using Galdezo.Logger;
using N = Newtonsoft.Json;

namespace Galdezo.Agent.Config
{
	public static partial class Configuration
	{
		public sealed class ConfigBranding
		{
			/// <summary>Product name shown to users (null: the built-in name).</summary>
			public string Name { get; set; }

			/// <summary>Icon file, relative to AgentPath.</summary>
			public string Icon { get; set; }
		}

		public sealed class ConfigLauncher
		{
			public bool Enabled { get; set; } = true;
			public bool Start { get; set; }
			public bool StartConnected { get; set; }
			public bool Close { get; set; } = true;
			public bool Minimal { get; set; }
			public bool ContextMenu { get; set; } = true;
			public bool Tiles { get; set; } = true;
			public string SideMenu { get; set; }

			/// <summary>Window state: 0 normal, 1 minimized, 2 maximized.</summary>
			public int State { get; set; }
			public int? Height { get; set; }
			public int? Width { get; set; }
			public int? X { get; set; }
			public int? Y { get; set; }
		}

		public sealed class ConfigLogin
		{
			public bool Enabled { get; set; }
			public bool SSO { get; set; }
			public string IdentitySource { get; set; }
		}

		public sealed class ConfigRefresh
		{
			public bool Manual { get; set; } = true;

			/// <summary>Seconds between zone refreshes (0: none).</summary>
			public int Interval { get; set; } = 3600;
		}

		public sealed class ConfigIcon
		{
			public bool Enabled { get; set; } = true;
			public bool Exit { get; set; } = true;
		}

		public sealed class ConfigCache
		{
			/// <summary>Packages may run from the cache while the zone is offline.</summary>
			public bool Offline { get; set; } = true;

			/// <summary>Days after which cached content is dropped (0: never).</summary>
			public int ExpireContent { get; set; } = 90;

			/// <summary>Days after which content no package uses is dropped.</summary>
			public int ExpireUnusedContent { get; set; } = 30;

			public bool AutoClean { get; set; } = true;
		}

		public sealed class ConfigTriggers
		{
			public bool Enabled { get; set; } = true;
		}

		public sealed class ConfigContent
		{
			/// <summary>Check the hash of downloaded content.</summary>
			public bool Hash { get; set; } = true;
		}

		public sealed class ConfigNativeIcons
		{
			public bool Enabled { get; set; }
		}

		public sealed class ConfigAutoStart
		{
			public bool Enabled { get; set; }

			/// <summary>Id or name of the deployment started automatically.</summary>
			public string Deployment { get; set; }

			/// <summary>Seconds the user may cancel before it starts.</summary>
			public int Timer { get; set; }
		}

		/// <summary>The deployment settings.</summary>
		public sealed class ConfigDeploymentZone
		{
			public bool Enabled { get; set; }
			public bool Start { get; set; }
			public DeploymentContext Context { get; set; } = DeploymentContext.Service;

			/// <summary>Id of the deployment to resume after a restart (null: none).</summary>
			public string Resume { get; set; }

			/// <summary>The user may cancel a deployment.</summary>
			public bool Cancel { get; set; } = true;

			public ConfigAutoStart AutoStart { get; } = new ConfigAutoStart();
		}

		public sealed class ConfigLog
		{
			private string _path = System.IO.Path.Combine("logs", "agent.log");

			public LogLevel Level { get; set; } = LogLevel.Information;

			/// <summary>The log file as written in the settings (relative: to the folder its reader combines it with).</summary>
			public string Path { get => _path; set => _path = value; }

			/// <summary>The agent's log file: <see cref="Path"/> under DataPath.</summary>
			[N.JsonIgnore]
			public string AgentPath => System.IO.Path.Combine(DataPath, _path);

			public int RotateCount { get; set; } = 5;

			public long RotateSize { get; set; } = 10 * 1024 * 1024;
		}

		public sealed class ConfigDatabase
		{
			private string _path = "db";

			/// <summary>The database folder (relative: under DataPath).</summary>
			public string Path { get => System.IO.Path.Combine(DataPath, _path); set => _path = value; }

			/// <summary>Days after which zones not contacted are removed (0: never).</summary>
			public int ExpireZones { get; set; } = 90;

			/// <summary>Days after which unused workspaces are removed (0: never).</summary>
			public int ExpireWorkspaces { get; set; } = 90;
		}

		public sealed class ConfigRegistration
		{
			public RegistrationType Type { get; set; } = RegistrationType.None;
		}

		public sealed class ConfigAgent
		{
			public ConfigLog Log { get; } = new ConfigLog();
			public ConfigDatabase Database { get; } = new ConfigDatabase();
			public ConfigRegistration Registration { get; } = new ConfigRegistration();

			/// <summary>The one deployment node.</summary>
			public ConfigDeploymentZone Deployment => Configuration.Deployment;

			public bool ShouldSerializeDeployment() => false;
		}

		public sealed class ConfigZone
		{
			public ConfigDeploymentZone Deployment => Configuration.Deployment;
			public ConfigRefresh Refresh => Configuration.Refresh;
			public ConfigCache Cache => Configuration.Cache;
			public ConfigTriggers Triggers => Configuration.Triggers;
		}
	}
}
