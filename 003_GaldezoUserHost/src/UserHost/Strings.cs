using System.Collections.Generic;

/// <summary>The UserHost's texts, looked up by id (the first argument is a lost encoded literal and is not used).</summary>
internal static class Strings
{
	private static readonly Dictionary<int, string> texts = new Dictionary<int, string>
	{
		{ 61150, "Open Workspace" }, { 63230, "Open" }, { 59485, "Open" }, { 61589, "Open" },
		{ 60296, "-" }, { 61071, "Refresh" }, { 62374, "RefreshItem" }, { 63522, "Exit" }, { 62694, "ExitItem" },
		{ 60620, "Starting launcher" }, { 58025, "TrayIcon" }, { 57371, "Galdezo" },
		{ 63273, "The server {0} is not trusted by {1}. Do you want to trust it permanently?\n\nYes: trust it permanently. No: trust it this time only." }
	};

	internal static string Get(string encoded, int id)
	{
		// An unknown id falls back to the first argument, as it was passed.
		return texts.TryGetValue(id, out string text) ? text : encoded;
	}
}
