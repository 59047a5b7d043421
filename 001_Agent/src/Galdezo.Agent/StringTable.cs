/*
 * Maps integer ids to fixed texts, and Get looks them up. An unknown id yields an empty string
 * rather than null or an exception, so callers can format or concatenate the result directly.
 */
using System.Collections.Generic;

namespace Galdezo.Agent
{
	// The agent's string table, keyed by the ids the call sites use.
	internal static class StringTable
	{
		/// <summary>
		/// Each key may appear only once, since a repeated key in this initializer would throw
		/// during type initialization. Different keys may share a text, as two ids here do.
		/// </summary>
		private static readonly Dictionary<int, string> Strings = new()
		{
			{ 62229, "Agent" },
			{ 63195, "Condition set {0} is already being evaluated (recursion); skipped." },
			{ 57832, "Package {0} is already being evaluated (recursion); availability filter skipped." },
			{ 57819, "true" },
			{ 62257, "true" },
			{ 59726, "any" },
			{ 59421, "server" },
			{ 60356, "Starting PackageUninstall Task with arguments: Package={0}, State={1}" },
			{ 59992, "Requested package with id {0} not found" },
			{ 61321, "Preparing uninstallation of package {0} with current state {1}" },
			{ 61667, "Uninstall package " },
			{ 58311, "GALDEZO.PACKAGE.ID" },
			{ 61722, "GALDEZO.PACKAGE.VERSION" },
			{ 59761, "GALDEZO.PACKAGE.PATH" },
			{ 60894, "Paths:PackageCache" },
			{ 63066, "Starting uninstallation of package: {0} {1} {2}" },
			{ 59565, "{0} = {1}" },
			{ 60136, "Reboot requested by uninstallation of package {0} ({1} {2})" },
			{ 58226, "Logoff requested by uninstallation of package {0} ({1} {2})" },
			{ 58458, "Package uninstallation failed {0} ({1} {2})" },
			{ 60796, "Done uninstallation of package {0} ({1} {2})" },
			{ 63198, "upload.zip" },
		};

		internal static string Get(int id)
		{
			// For example, Get(1) has no entry and returns string.Empty.
			return Strings.TryGetValue(id, out string text) ? text : string.Empty;
		}
	}
}
