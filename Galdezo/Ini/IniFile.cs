/*
 * Reads an INI file into case-insensitive maps of sections to keys. Create walks the lines once
 * and files each key under the most recent header. Lines before any header go into the section
 * named by the empty string. GetValue then only reads those maps.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.Ini
{
	/// <summary>A read INI file (<c>[Section]</c> headers, <c>key=value</c> lines, <c>;</c>/<c>#</c> comments); names ignore case.</summary>
	public sealed class IniFile
	{
		private readonly Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

		public static IniFile Create(string path)
		{
			IniFile ini = new IniFile();
			Dictionary<string, string> section = ini.Section(string.Empty);

			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();

				if (line.Length == 0 || line[0] == ';' || line[0] == '#')
				{
					continue;
				}

				if (line[0] == '[' && line[line.Length - 1] == ']')
				{
					// A header seen twice reuses its existing map, so the two sections merge.
					section = ini.Section(line.Substring(1, line.Length - 2).Trim());
				}
				else if (line.IndexOf('=') > 0)
				{
					// Lines that start with '=' or contain none are skipped. Only the first '='
					// splits, so "a=b=c" gives key "a" and value "b=c".
					int eq = line.IndexOf('=');

					// A repeated key keeps its last value.
					section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
			}

			return ini;
		}

		private Dictionary<string, string> Section(string name)
		{
			if (!_sections.TryGetValue(name, out Dictionary<string, string> section))
			{
				_sections[name] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			}

			return section;
		}

		/// <summary>The value of <paramref name="key"/> in <paramref name="section"/>, or null.</summary>
		public string GetValue(string section, string key)
		{
			return _sections.TryGetValue(section ?? string.Empty, out Dictionary<string, string> values) && values.TryGetValue(key, out string value) ? value : null;
		}
	}
}
