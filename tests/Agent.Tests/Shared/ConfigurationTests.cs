/*
 * Checks that the static Configuration reads its settings from files under a chosen BasePath,
 * writes local and user files there, and reloads them. Because the settings are process-wide, the
 * test records the values it touches and puts them back in finally. The Configuration collection
 * keeps it from running alongside other tests in that collection.
 */
using System;
using System.IO;
using Galdezo.Agent.Config;
using Galdezo.Logger;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests.Shared
{
	[Collection("Configuration")]
	public class ConfigurationTests
	{
		[Fact]
		public void LoadAndSaveSettingsUnderOneBaseFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "galdezo-cfg-" + Guid.NewGuid().ToString("N"));

			Directory.CreateDirectory(dir);

			Uri server = Configuration.Server;
			LogLevel level = Configuration.Agent.Log.Level;
			int rotateCount = Configuration.Agent.Log.RotateCount, interval = Configuration.Refresh.Interval;
			bool enabled = Configuration.Deployment.Enabled;
			string autoStart = Configuration.Deployment.AutoStart.Deployment;
			int? x = Configuration.Launcher.X;

			try
			{
				Configuration.BasePath = dir;

				// The agent file nests Deployment under Agent but AutoStart under Zone.Deployment;
				// both land in the one object, as the Assert.Same lines show.
				File.WriteAllText(Path.Combine(dir, "agent.settings.json"),
					"{\"Server\":\"http://127.0.0.1:5999/\",\"Agent\":{\"Log\":{\"Level\":\"Debug\",\"RotateCount\":3},\"Deployment\":{\"Enabled\":true}}," +
					"\"Zone\":{\"Deployment\":{\"AutoStart\":{\"Deployment\":\"First\"}},\"Refresh\":{\"Interval\":120}}}");

				Configuration.Load(ConfigurationType.Agent);

				Assert.Equal(Path.Combine(dir, "agent.settings.json"), Configuration.AgentConfigPath);
				Assert.StartsWith(dir, Configuration.DataPath);
				Assert.StartsWith(dir, Configuration.Agent.Log.AgentPath);
				Assert.Equal(new Uri("http://127.0.0.1:5999/"), Configuration.Server);
				Assert.Equal(LogLevel.Debug, Configuration.Agent.Log.Level);
				Assert.Equal(3, Configuration.Agent.Log.RotateCount);
				Assert.True(Configuration.Deployment.Enabled);
				Assert.Same(Configuration.Deployment, Configuration.Zone.Deployment);
				Assert.Same(Configuration.Deployment, Configuration.Agent.Deployment);
				Assert.Equal("First", Configuration.Deployment.AutoStart.Deployment);
				Assert.Equal(120, Configuration.Refresh.Interval);

				// Resume is written only to the local file. After both values change in memory,
				// Load(Agent) brings Resume back from that file and Enabled back to true.
				Configuration.Deployment.Resume = Guid.Empty.ToString();
				Configuration.Save(ConfigurationType.Local);
				Configuration.Deployment.Resume = null;
				Configuration.Deployment.Enabled = false;
				Configuration.Load(ConfigurationType.Agent);

				Assert.Equal(Guid.Empty.ToString(), Configuration.Deployment.Resume);
				Assert.True(Configuration.Deployment.Enabled);

				// Save() with no type writes the user file: it gets the launcher position and
				// trusted server but not Server, which came from the agent file.
				Configuration.Launcher.X = 42;
				Configuration.AddTrustedServer("127.0.0.1:8443");
				Configuration.Save();

				JObject user = JObject.Parse(File.ReadAllText(Configuration.UserConfigPath));

				Assert.Equal(42, (int)user["Launcher"]["X"]);
				Assert.Equal("127.0.0.1:8443", (string)user["TrustedServers"][0]);
				Assert.Null(user["Server"]);
			}
			finally
			{
				Configuration.BasePath = null;
				Configuration.Server = server;
				Configuration.Agent.Log.Level = level;
				Configuration.Agent.Log.RotateCount = rotateCount;
				Configuration.Refresh.Interval = interval;
				Configuration.Deployment.Enabled = enabled;
				// Resume was not recorded beforehand, so it is simply cleared.
				Configuration.Deployment.Resume = null;
				Configuration.Deployment.AutoStart.Deployment = autoStart;
				Configuration.Launcher.X = x;
				Configuration.TrustedServers.Remove("127.0.0.1:8443");
			}
		}
	}
}
