/*
 * Edits the local Group Policy script lists. Install and Uninstall read a scope's ini section into
 * ordered command and parameter pairs, change the list and write the section back. Apply raises
 * the version and sets the extension names in gpt.ini. Install and Uninstall leave gpt.ini
 * untouched, so Apply has to follow them for the changes to count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Galdezo.Agent.Shared
{
	public enum ScriptType
	{
		PowerShellScript,
		VBScript,
		JScript,
		Batch
	}

	// Local Group Policy scripts (Windows): machine startup and user logon scripts in %SystemRoot%\System32\GroupPolicy.
	public static class ScriptManager
	{
		public delegate bool MatchScript(string script, string args);

		private const string ScriptsExtension = "[{42B5FAAE-6536-11D2-AE5A-0000F87571E3}{40B6664F-4972-11D1-A7CA-0000F87571E3}]";

		private static string PolicyPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "GroupPolicy");

		// PowerShell and VBScript entries run at machine startup, JScript and batch entries at user logon.
		private static bool IsMachine(ScriptType type) => type == ScriptType.PowerShellScript || type == ScriptType.VBScript;

		/// <summary>
		/// PowerShell entries go to psscripts.ini, and the other types share the scripts.ini of
		/// their scope.
		/// </summary>
		private static string IniPath(ScriptType type) => Path.Combine(PolicyPath, IsMachine(type) ? "Machine" : "User", "Scripts", type == ScriptType.PowerShellScript ? "psscripts.ini" : "scripts.ini");

		private static string Section(ScriptType type) => IsMachine(type) ? "Startup" : "Logon";

		public static void Uninstall(ScriptType type, MatchScript match)
		{
			List<KeyValuePair<string, string>> scripts = Read(type);

			// The file is rewritten only if the match removed at least one entry.
			if (scripts.RemoveAll(s => match(s.Key, s.Value)) > 0)
			{
				Write(type, scripts);
			}
		}

		public static bool Install(ScriptType type, string path, string args)
		{
			List<KeyValuePair<string, string>> scripts = Read(type);

			foreach (KeyValuePair<string, string> s in scripts)
			{
				// A pair that is already present is not added again; path and arguments are both
				// compared without case. True is returned either way.
				if (string.Equals(s.Key, path, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Value, args, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			scripts.Add(new KeyValuePair<string, string>(path, args));
			Write(type, scripts);

			return true;
		}

		// Raises the policy version for the scopes whose scripts changed, so the policy engine runs them.
		public static void Apply(bool machine, bool user)
		{
			string gpt = Path.Combine(PolicyPath, "gpt.ini");
			// A missing gpt.ini starts as a lone [General] section, and a version that fails to
			// parse counts as 0.
			List<string> lines = File.Exists(gpt) ? new List<string>(File.ReadAllLines(gpt)) : new List<string> { "[General]" };
			uint version = 0;
			int index = lines.FindIndex(l => l.StartsWith("Version=", StringComparison.OrdinalIgnoreCase));

			if (index >= 0)
			{
				uint.TryParse(lines[index].Substring(8), out version);
			}

			if (machine)
			{
				// The low 16 bits count machine changes and wrap without touching the high word:
				// 0x00020005 becomes 0x00020006, and 0x0002FFFF becomes 0x00020000.
				version = (version & 0xFFFF0000) | ((version + 1) & 0xFFFF);
				SetExtension(lines, "gPCMachineExtensionNames");
			}

			if (user)
			{
				// The high 16 bits count user changes: 0x00020006 becomes 0x00030006.
				version += 0x10000;
				SetExtension(lines, "gPCUserExtensionNames");
			}

			SetValue(lines, "Version", version.ToString());
			File.WriteAllLines(gpt, lines);
		}

		private static void SetExtension(List<string> lines, string key)
		{
			int index = lines.FindIndex(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
			string value = index >= 0 ? lines[index].Substring(key.Length + 1) : string.Empty;

			// The extension text is put in front of the existing value only when absent, so
			// repeated calls do not add it twice.
			if (!value.Contains(ScriptsExtension, StringComparison.OrdinalIgnoreCase))
			{
				SetValue(lines, key, ScriptsExtension + value);
			}
		}

		private static void SetValue(List<string> lines, string key, string value)
		{
			int index = lines.FindIndex(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));

			if (index >= 0)
			{
				lines[index] = key + "=" + value;
			}
			else
			{
				lines.Add(key + "=" + value);
			}
		}

		private static List<KeyValuePair<string, string>> Read(ScriptType type)
		{
			List<KeyValuePair<string, string>> scripts = new();
			string path = IniPath(type);

			if (!File.Exists(path))
			{
				return scripts;
			}

			string section = null;
			SortedDictionary<int, string[]> entries = new();

			// The ini files are read and written as UTF-16 (Encoding.Unicode), matching Write.
			foreach (string line in File.ReadAllLines(path, Encoding.Unicode))
			{
				string l = line.Trim();

				if (l.StartsWith("[") && l.EndsWith("]"))
				{
					section = l.Substring(1, l.Length - 2);
				}
				else if (string.Equals(section, Section(type), StringComparison.OrdinalIgnoreCase) && l.Contains('='))
				{
					string key = l.Substring(0, l.IndexOf('='));
					int digits = 0;

					while (digits < key.Length && char.IsDigit(key[digits])) digits++;

					// Keys are a number followed by a name, such as 0CmdLine and 0Parameters.
					// Lines whose key has no leading digits are ignored, and any name other than
					// CmdLine fills the parameters slot.
					if (digits > 0 && int.TryParse(key.Substring(0, digits), out int n))
					{
						if (!entries.TryGetValue(n, out string[] entry))
						{
							entries[n] = entry = new string[2];
						}

						entry[key.Substring(digits).Equals("CmdLine", StringComparison.OrdinalIgnoreCase) ? 0 : 1] = l.Substring(key.Length + 1);
					}
				}
			}

			// The sorted dictionary yields the pairs in numeric order. A number seen with only one
			// of its two keys gets an empty string for the other.
			foreach (string[] entry in entries.Values)
			{
				scripts.Add(new KeyValuePair<string, string>(entry[0] ?? string.Empty, entry[1] ?? string.Empty));
			}

			return scripts;
		}

		// Rewrites the scope's section, keeping the other sections of the file.
		private static void Write(ScriptType type, List<KeyValuePair<string, string>> scripts)
		{
			string path = IniPath(type);
			List<string> lines = new();
			bool skip = false;

			if (File.Exists(path))
			{
				foreach (string line in File.ReadAllLines(path, Encoding.Unicode))
				{
					string l = line.Trim();

					if (l.StartsWith("[") && l.EndsWith("]"))
					{
						// Skipping starts at the scope's own header and ends at the next header,
						// and blank lines are dropped everywhere.
						skip = string.Equals(l.Substring(1, l.Length - 2), Section(type), StringComparison.OrdinalIgnoreCase);
					}

					if (!skip && l.Length > 0)
					{
						lines.Add(line);
					}
				}
			}

			// The section is written last and numbered from 0, so gaps in the old numbering
			// disappear.
			lines.Add("[" + Section(type) + "]");

			for (int i = 0; i < scripts.Count; i++)
			{
				lines.Add(i + "CmdLine=" + scripts[i].Key);
				lines.Add(i + "Parameters=" + scripts[i].Value);
			}

			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllLines(path, lines, Encoding.Unicode);
		}
	}
}
