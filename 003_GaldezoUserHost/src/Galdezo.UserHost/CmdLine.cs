using System;
using System.Collections.Generic;

namespace Galdezo.UserHost
{
	/// <summary>The program's arguments: <c>name=value</c>, <c>--name=value</c>, <c>/name:value</c>, <c>--name value</c> or a bare flag (<c>startup</c>).</summary>
	internal static class CmdLine
	{
		/// <param name="skipProgram">Whether the first element of the command line (the program) is left out.</param>
		internal static Dictionary<string, string> ParseArguments(bool skipProgram)
		{
			string[] args = Environment.GetCommandLineArgs();
			return ParseArguments(args, skipProgram ? 1 : 0);
		}

		internal static Dictionary<string, string> ParseArguments(string[] args, int start)
		{
			Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = start; i < args.Length; i++)
			{
				string arg = args[i];
				bool option = arg.StartsWith("-") || arg.StartsWith("/");
				string name = arg.TrimStart('-', '/');
				if (name.Length == 0)
					continue;
				int split = name.IndexOfAny(new[] { '=', ':' });
				if (split > 0)
					result[name.Substring(0, split)] = name.Substring(split + 1).Trim('"');
				else if (option && i + 1 < args.Length && !args[i + 1].StartsWith("-") && !args[i + 1].StartsWith("/") && args[i + 1].IndexOf('=') < 0)
					result[name] = args[++i];
				else
					result[name] = null;
			}
			return result;
		}
	}
}
