/*
 * Maps numeric ids to the texts ShellAPI's call sites use, through one static dictionary that is
 * filled once when the class is first used and read only through GetString.
 */
using System.Collections.Generic;

// The string table of ShellAPI: the texts its call sites look up by id (the encoded literals were lost).
internal static class StringResolver
{
	/// <summary>
	/// Several ids share one text, so a text is found by its id alone; an id added twice would make
	/// the initializer throw when the type is first used.
	/// </summary>
	private static readonly Dictionary<int, string> table = new Dictionary<int, string>
	{
		{ 58687, "GALDEZO_VERSION_SUPPLEMENT" },
		{ 61888, "${assembly-suppl}" },
		{ 62363, "$(assembly-suppl)" },
		{ 60370, "-Placeholder" },
		{ 58977, "payload" },
		{ 62722, "payload" },
		{ 60006, "." },
		{ 63503, "-" },
		{ 63319, "" },
		{ 60694, "http://127.0.0.1:5811/api/" },
		{ 60678, "Request" },
		{ 60755, "Name" },
		{ 62910, "ID" },
		{ 58730, "Deployments - starting automatically in " },
		{ 62526, " seconds" },
		{ 63623, "Deployments - starting automatically in " },
		{ 58726, " seconds" },
		{ 59687, "Galdezo Deployments" },
		{ 60850, "Could not initiate deployment (undefined)!" },
		{ 62284, "Could not initiate deployment: the configured deployment was not found or is disabled." },
		{ 58996, "Starting deployment in {0} seconds..." },
		{ 62502, "Run deployment \"{0}\" ({1})..." },
		{ 58498, "Deployment completed." },
		{ 61326, "Microsoft Sans Serif" },
		{ 61537, "deploymentsListBox" },
		{ 58094, "installButton" },
		{ 57806, "cancelButton" },
		{ 61592, "titleLabel" },
		{ 57767, "refreshButton" },
		{ 62420, "Install" },
		{ 57448, "Cancel" },
		{ 62734, "Refresh" },
		{ 60284, "Select the deployment you want to install:" },
		{ 62633, "Deployments" },
		{ 59557, "Galdezo Deployments" },
	};

	internal static string GetString(string str, int id)
	{
		// The str argument is never read, and an id missing from the table throws
		// KeyNotFoundException rather than returning null.
		return table[id];
	}
}
