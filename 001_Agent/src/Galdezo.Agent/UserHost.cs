using System;
using System.Collections.Generic;
using System.Reflection;
using Galdezo.Deploy;
using Galdezo.Json;
using Galdezo.Json.Rpc;

namespace Galdezo.Agent
{
	/// <summary>
	/// The agent's handle to one user host: each <see cref="IUserHost"/> call is a JSON-RPC request to the UserHost's
	/// UserHostService over the session's connection.
	/// </summary>
	public sealed class UserHost : IUserHost
	{
		// Handler data and action context state cross as the user host reads them: every field (UserHostService.ObjectContract).
		private static readonly JsonObjectContract Fields = new JsonObjectContract
		{
			CallConstructor = CallConstructor.Always,
			DictionaryFormat = DictionaryFormat.Name,
			MemberSerialization = MemberSerialization.Fields
		};

		private readonly RpcClient remote;

		internal UserHost(RpcClient remote)
		{
			this.remote = remote;
		}

		// Only the DeployContext part of a context crosses the wire (a ZoneContext holds the agent's zone model).
		private static DeployContext Plain(DeployContext context)
		{
			return context == null ? null : new DeployContext(context.Server, context.User, context.Session);
		}

		private static object Plain(object value)
		{
			return value == null ? null : JsonSerializer.ToObject(value.GetType(), value, Fields);
		}

		public Dictionary<string, object> GetMetadata(VariableSet variables, string path)
		{
			return remote.Request<Dictionary<string, object>>("getMetadata", variables, path);
		}

		public string SelectFile(string title, string filter, bool followLinks = true)
		{
			return remote.Request<string>("selectFile", title, filter, followLinks);
		}

		public string SelectPath(string title, bool create)
		{
			return remote.Request<string>("selectPath", title, create);
		}

		public string SelectIcon(string title, string filter, string path)
		{
			return remote.Request<string>("selectIcon", title, filter, path);
		}

		public string ArchiveDirectory(string path)
		{
			return remote.Request<string>("archiveDirectory", path);
		}

		public byte[] ExtractIcon(string path, int? size)
		{
			return remote.Request<byte[]>("extractIcon", path, size);
		}

		public ExecuteActionResult ExecuteAction(DeployContext context, Deploy.Action action, object data, object contextHandler, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
		{
			ExecuteActionResult result = remote.Request<ExecuteActionResult>("executeAction", Plain(context), action, Plain(data), Plain(contextHandler), credential, progress, force, variables, executeContext);
			// The web actions the action queued on the user host belong to this run.
			if (result?.WebActions?.Actions != null && executeContext?.WebActions != null)
			{
				foreach (KeyValuePair<Guid, WebAction> entry in result.WebActions.Actions)
				{
					lock (executeContext.WebActions.Actions)
						executeContext.WebActions.Actions[entry.Key] = entry.Value;
				}
			}
			// The action context's state as the action left it on the user host.
			if (contextHandler != null && result?.Result != null)
			{
				object state = JsonSerializer.FromJSON(contextHandler.GetType(), result.Result, Fields);
				for (Type type = contextHandler.GetType(); type != null && type != typeof(object); type = type.BaseType)
					foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (!field.IsInitOnly)
							field.SetValue(contextHandler, field.GetValue(state));
			}
			return result;
		}

		public bool ExecuteFilter(DeployContext context, Deploy.Filter filter, object data, VariableSet variables, ExecuteContext executeContext)
		{
			return remote.Request<bool>("executeFilter", Plain(context), filter, Plain(data), variables, executeContext);
		}

		public void UpdateIcons(List<PackageIcon> icons)
		{
			remote.Request<object>("updateIcons", icons);
		}

		public Credential PromptCredential(Credential credential)
		{
			return remote.Request<Credential>("promptCredential", credential);
		}

		public void ToggleLauncher(bool show, bool startup)
		{
			remote.Request<object>("toggleLauncher", show, startup);
		}

		public bool OpenUrl(string url, string target = null, bool hidden = false, int closeAfter = 0)
		{
			return remote.Request<bool>("openUrl", url, target, hidden, closeAfter);
		}

		// A notification: the user host refreshes on its own time (it may call the agent back meanwhile).
		public void Refresh(ZoneRefreshType type, EventType eventType, bool full)
		{
			remote.Notify("refresh", type, eventType, full);
		}
	}
}
