using System.Collections.Generic;

namespace Galdezo.Deploy
{
	/// <summary>
	/// What the agent asks of the user host of a session (the [RpcMethod]s of the UserHost's UserHostService): calls that
	/// need the user's desktop, files or rights. The agent reaches it through the session's RPC connection.
	/// </summary>
	public interface IUserHost
	{
		Dictionary<string, object> GetMetadata(VariableSet variables, string path);

		string SelectFile(string title, string filter, bool followLinks = true);

		string SelectPath(string title, bool create);

		string SelectIcon(string title, string filter, string path);

		string ArchiveDirectory(string path);

		byte[] ExtractIcon(string path, int? size);

		ExecuteActionResult ExecuteAction(DeployContext context, Action action, object data, object contextHandler, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext);

		bool ExecuteFilter(DeployContext context, Filter filter, object data, VariableSet variables, ExecuteContext executeContext);

		void UpdateIcons(List<PackageIcon> icons);

		Credential PromptCredential(Credential credential);

		void ToggleLauncher(bool show, bool startup);

		bool OpenUrl(string url, string target = null, bool hidden = false, int closeAfter = 0);

		void Refresh(ZoneRefreshType type, EventType eventType, bool full);
	}
}
