using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Logger;

/// <summary>
/// Keeps the workspace items' native icons (Internet shortcut .url files on the desktop and in the start menu) as the
/// agent lists them, and the network traffic counted while a feature manager (AgentManagers.*.Agent) is active.
/// </summary>
internal static class IconUpdater
{
	private static readonly object sync = new object();
	private static readonly string[] managers = { "AgentManagers.AppManager.Agent", "AgentManagers.RegProfileManager.Agent", "AgentManagers.VirtualAppManager.Agent" };
	private static long? baseline;
	private static long counted;

	private static string IconsFile => Path.Combine(Configuration.UserPath, "icons.txt");

	private static string TrafficFile => Path.Combine(Configuration.UserPath, "traffic.txt");

	/// <summary>Writes the icons of the list and removes the ones written before that it no longer holds.</summary>
	internal static void Update(List<PackageIcon> icons)
	{
		lock (sync)
		{
			string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
			string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs, Environment.SpecialFolderOption.DoNotVerify);
			if (!string.IsNullOrEmpty(programs))
				programs = Path.Combine(programs, Configuration.Branding.Name ?? "Galdezo");
			// Case-insensitive, because Windows paths are. An icon whose write fails is not added,
			// so an earlier file at that path is deleted below.
			HashSet<string> written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// A null list counts as empty, which removes every icon written before.
			foreach (PackageIcon icon in icons ?? new List<PackageIcon>())
			{
				if (string.IsNullOrWhiteSpace(icon?.Name) || string.IsNullOrWhiteSpace(icon.Target))
					continue;
				try
				{
					if (icon.Desktop)
						Write(desktop, icon, written);
					if (icon.StartMenu)
						Write(programs, icon, written);
				}
				catch (Exception e)
				{
					LogManager.Write(LogLevel.Warning, "Could not write icon {0}: {1}", icon.Name, e.Message);
				}
				if (icon.Taskbar)
					LogManager.Write(LogLevel.Debug, "Taskbar icon of {0} is left to the user (no pinning interface)", icon.Name);
			}
			if (File.Exists(IconsFile))
			{
				// Runs only after all writes, so paths rewritten in this pass are kept.
				foreach (string old in File.ReadAllLines(IconsFile).Where(f => f.Length > 0 && !written.Contains(f)))
				{
					try
					{
						File.Delete(old);
					}
					catch (Exception e)
					{
						LogManager.Write(LogLevel.Warning, "Could not remove icon {0}: {1}", old, e.Message);
					}
				}
			}
			// UserPath may not exist yet.
			Directory.CreateDirectory(Configuration.UserPath);
			File.WriteAllLines(IconsFile, written);
			LogManager.Write(LogLevel.Debug, "{0} workspace icons written", written.Count);
		}
	}

	private static void Write(string folder, PackageIcon icon, HashSet<string> written)
	{
		if (string.IsNullOrEmpty(folder))
			return;
		Directory.CreateDirectory(folder);
		// Invalid characters are dropped, so "A/B:C" becomes "ABC.url". Names that differ only in
		// those characters share one file, and the last write wins.
		string file = Path.Combine(folder, string.Concat(icon.Name.Split(Path.GetInvalidFileNameChars())) + ".url");
		// A target that is not an absolute URI is taken as a path, resolved against the current
		// directory.
		Uri target = Uri.TryCreate(icon.Target, UriKind.Absolute, out Uri uri) ? uri : new Uri(Path.GetFullPath(icon.Target));
		// Arguments are appended only for file targets.
		string url = target.IsFile && !string.IsNullOrEmpty(icon.Arguments) ? target.AbsoluteUri + " " + icon.Arguments : target.AbsoluteUri;
		File.WriteAllText(file, "[InternetShortcut]\r\nURL=" + url + "\r\n" + (string.IsNullOrEmpty(icon.Icon) ? "" : "IconFile=" + icon.Icon + "\r\nIconIndex=0\r\n"));
		written.Add(file);
	}

	/// <summary>Starts counting traffic when a feature manager is active (stops when none is), after the managers changed.</summary>
	internal static void UpdateTrafficMonitoring()
	{
		lock (sync)
		{
			bool active = managers.Any(name => !string.IsNullOrEmpty(UserHostService.Variables.Get(name)));
			if (active && baseline == null)
				baseline = Traffic();
			else if (!active && baseline != null)
			{
				// counted keeps the sum over every active span.
				counted += Traffic() - baseline.Value;
				baseline = null;
			}
			LogManager.Write(LogLevel.Debug, "Network traffic monitoring {0}", active ? "on" : "off");
		}
	}

	/// <summary>Adds the traffic counted in this run to the user's total (at exit).</summary>
	internal static void PersistTrafficData()
	{
		lock (sync)
		{
			// With baseline 1000, current 1500 and counted 200, bytes is 700. A saved "300" then
			// becomes "1000". Counters that drop, such as an interface going away, can make the
			// total zero or negative, and then nothing is written.
			long bytes = counted + (baseline != null ? Traffic() - baseline.Value : 0);
			if (bytes <= 0)
				return;
			// A missing or unparseable file counts as 0.
			long total = File.Exists(TrafficFile) && long.TryParse(File.ReadAllText(TrafficFile).Trim(), out long saved) ? saved : 0;
			File.WriteAllText(TrafficFile, (total + bytes).ToString());
			counted = 0;
			if (baseline != null)
				baseline = Traffic();
		}
	}

	// Bytes sent and received over all network interfaces since they came up.
	private static long Traffic()
	{
		long bytes = 0;
		foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (network.NetworkInterfaceType == NetworkInterfaceType.Loopback)
				continue;
			IPv4InterfaceStatistics statistics = network.GetIPv4Statistics();
			bytes += statistics.BytesSent + statistics.BytesReceived;
		}
		return bytes;
	}
}
