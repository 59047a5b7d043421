/*
 * Maps short string codes to log message format strings, to package variable names and to one path
 * key, all read through Get. The table is a private static dictionary filled once when the type is
 * initialized and only read afterwards.
 */
using System.Collections.Generic;

namespace Galdezo.Common.Restorted
{
	// The agent's resource strings, keyed by the codes the call sites use.
	internal static class ResourceCode
	{
		/// <summary>
		/// Codes are matched by the default comparer, which is ordinal and case-sensitive. A
		/// repeated key in this initializer would throw when the type is initialized.
		/// </summary>
		private static readonly Dictionary<string, string> Strings = new()
		{
			{ "n1513", "Starting PackageRepair Task with arguments: Package={0}, State={1}" },
			{ "n6402", "Requested package with id {0} not found" },
			{ "n7013", "Preparing repair of package {0} with current state {1}" },
			{ "n1231", "Package {0} ({1} {2}) is filtered, repair skipped: {3}" },
			{ "n3803", "GALDEZO.PACKAGE.ID" },
			{ "n355", "GALDEZO.PACKAGE.VERSION" },
			{ "n6803", "GALDEZO.PACKAGE.PATH" },
			{ "n723d4", "Paths:PackageCache" },
			{ "n7396", "Starting repair of package: {0} {1} {2} ({3})" },
			{ "n5513", "{0} = {1}" },
			{ "n1512", "Forced to mark as done package repair {0} ({1} {2}): {3}" },
			{ "n5333", "Forced to ignore package repair failure {0} ({1} {2}): {3}" },
			{ "n5334", "Done repair of package {0} ({1} {2}): {3}" },
			{ "n5441", "Package repair failed {0} ({1} {2}): {3}" },
			{ "n2006", "Refreshing zone ({0})..." },
			{ "n6839", "Initial zone refresh failed, reloading status only." },
			{ "n4058", "Zone refresh ({0}) done" },
			{ "n3555", "Zone refresh ({0}) failed: {1}" },
			{ "n4134", "Dispatching refresh events..." },
			{ "n1887", "Refresh events dispatched" },
		};

		internal static string Get(string code)
		{
			// An unknown code returns an empty string instead of throwing, while a null code makes
			// TryGetValue throw ArgumentNullException.
			return Strings.TryGetValue(code, out string text) ? text : string.Empty;
		}
	}
}
