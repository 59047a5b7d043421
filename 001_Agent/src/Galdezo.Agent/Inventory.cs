/*
 * Builds a description of the device from the operating system and keeps the last result in a
 * static field until a caller asks for a refresh. Get returns the cached object or calls Read.
 * Read fills the name, FQDN, architecture and UI language on every platform, then takes one of
 * three branches: Windows registry values, macOS sysctl, or os-release and /sys/class/dmi/id on
 * other systems. ReadDmi and SysCtl return null instead of throwing, so hardware fields they
 * cannot read stay null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Galdezo.Agent
{
	// Reads the device facts (name, FQDN, platform, hardware) from the operating system; cached until refreshed.
	public static class Inventory
	{
		/// <summary>
		/// Null until the first Get, so the first caller always triggers a Read.
		/// </summary>
		private static API.Server.V2.Inventory.Inventory _inventory;

		public static API.Server.V2.Inventory.Inventory Get(bool refresh)
		{
			// Copied to a local once, so the value that is checked and returned is the same object
			// even if the field is replaced meanwhile.
			API.Server.V2.Inventory.Inventory inventory = _inventory;

			if (inventory == null || refresh)
			{
				// With refresh set, the OS is read again and the new result replaces the cache.
				_inventory = inventory = Read();
			}

			return inventory;
		}

		private static API.Server.V2.Inventory.Inventory Read()
		{
			API.Server.V2.Inventory.Inventory inventory = new() { Name = Environment.MachineName };

			inventory.Network.FQDN = GetFqdn();
			// The enum name is lowercased, e.g. X64 becomes "x64" and Arm64 becomes "arm64".
			inventory.Platform.Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
			inventory.Platform.Language = CultureInfo.InstalledUICulture.Name;

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				inventory.Platform.ID = "windows";
				inventory.Platform.Version = Environment.OSVersion.Version.ToString();
				// Gives 1 only when InstallationType equals "Server" ignoring case; "Server Core",
				// "Client" or a missing value (null) all give 0.
				inventory.Platform.Type = string.Equals(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", null) as string, "Server", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
				inventory.Hardware.Manufacturer = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", null) as string;
				inventory.Hardware.Model = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) as string;
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				inventory.Platform.ID = "macos";
				inventory.Platform.Version = Environment.OSVersion.Version.ToString();
				inventory.Hardware.Manufacturer = "Apple Inc.";
				inventory.Hardware.Model = SysCtl("hw.model");
			}
			else
			{
				Dictionary<string, string> release = ReadOsRelease();

				// Without an ID key, the first word of the OS description is used, e.g. "Linux
				// 6.1.0 ..." becomes "linux".
				inventory.Platform.ID = release.TryGetValue("ID", out string id) ? id : RuntimeInformation.OSDescription.Split(' ')[0].ToLowerInvariant();
				inventory.Platform.Version = release.TryGetValue("VERSION_ID", out string version) ? version : Environment.OSVersion.Version.ToString();
				// Any VARIANT_ID containing "server", e.g. "server" or "cloud-server", gives 1; no
				// VARIANT_ID gives 0.
				inventory.Platform.Type = release.TryGetValue("VARIANT_ID", out string variant) && variant.Contains("server", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
				inventory.Hardware.Manufacturer = ReadDmi("sys_vendor");
				inventory.Hardware.Model = ReadDmi("product_name");
			}

			return inventory;
		}

		private static string GetFqdn()
		{
			string host = Dns.GetHostName();

			try
			{
				string name = Dns.GetHostEntry(host).HostName;

				// A resolved name counts as an FQDN only if it contains a dot; otherwise, or when
				// resolution throws, the domain fallback below is used.
				if (name.Contains('.'))
				{
					return name;
				}
			}
			catch (Exception)
			{ }

			string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

			// "(none)" is treated as no domain; e.g. host "pc1" with domain "corp.local" gives
			// "pc1.corp.local", and with no domain just "pc1".
			return string.IsNullOrEmpty(domain) || domain == "(none)" ? host : host + "." + domain;
		}

		private static Dictionary<string, string> ReadOsRelease()
		{
			Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

			// Only the first file that exists is read; the break skips the second.
			foreach (string path in new[] { "/etc/os-release", "/usr/lib/os-release" })
			{
				if (File.Exists(path))
				{
					foreach (string line in File.ReadAllLines(path))
					{
						int index = line.IndexOf('=');

						// index > 0 skips lines without '=' and lines starting with it; values
						// lose surrounding quotes, e.g. ID="ubuntu" gives "ubuntu", and a repeated
						// key keeps its last value.
						if (index > 0 && !line.StartsWith("#"))
						{
							values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim().Trim('"', '\'');
						}
					}

					break;
				}
			}

			return values;
		}

		private static string ReadDmi(string name)
		{
			try
			{
				string value = File.ReadAllText(Path.Combine("/sys/class/dmi/id", name)).Trim();

				// An empty or whitespace-only file yields null, the same as a missing one.
				return value.Length > 0 ? value : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		[DllImport("libc", EntryPoint = "sysctlbyname")]
		private static extern int SysCtlByName(string name, byte[] value, ref IntPtr length, IntPtr newValue, IntPtr newLength);

		private static string SysCtl(string name)
		{
			try
			{
				IntPtr length = IntPtr.Zero;

				// The first call passes no buffer and only learns the size of the value in length.
				if (SysCtlByName(name, null, ref length, IntPtr.Zero, IntPtr.Zero) != 0)
				{
					return null;
				}

				byte[] value = new byte[(int)length];

				// The second call fills the buffer; the text is decoded as UTF-8 and its trailing
				// NUL bytes are trimmed.
				return SysCtlByName(name, value, ref length, IntPtr.Zero, IntPtr.Zero) == 0 ? Encoding.UTF8.GetString(value).TrimEnd('\0') : null;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
