/*
 * Serves RPC requests from the deployment agent inside the user's desktop session: file, folder
 * and icon dialogs, file and shortcut metadata, zipping folders, rendering icons to bytes, running
 * action and filter handlers, and credential or server-trust prompts. Most methods log a failure
 * and rethrow so the caller sees the error; GetMetadata and ExtractIcon instead log and return
 * what they have, or null. The static Context, Variables and Mode are shared by all calls. Context
 * must be assigned before Relog, SetUserVariables or the login branch of ToggleOffline runs, and
 * Mode decides whether any prompt is shown.
 */
using Galdezo.Agent.Config;
using Galdezo.Common;
using Galdezo.Deploy;
using Galdezo.Json;
using Galdezo.Json.Rpc;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

/// <summary>
/// Each public method carries an RpcMethod name, and callers use that name rather than the C#
/// method name.
/// </summary>
internal class UserHostService : RpcService, Galdezo.Deploy.IUserHost
{
	/// <summary>
	/// JSON serialization contract that always constructs types and serializes their fields.
	/// </summary>
	static readonly JsonObjectContract ObjectContract = new JsonObjectContract()
	{
		CallConstructor = CallConstructor.Always,
		DictionaryFormat = DictionaryFormat.Name,
		MemberSerialization = MemberSerialization.Fields
	};

	/// <summary>
	/// Null until assigned elsewhere; Relog, SetUserVariables and the last check in ToggleOffline
	/// dereference it without a null check.
	/// </summary>
	internal static DeployContext Context = null;
	/// <summary>
	/// Receives the folder and user values built by SetVariables.
	/// </summary>
	internal static readonly VariableSet Variables = new VariableSet();
	/// <summary>
	/// Defaults to User; Service makes the prompt methods return fixed answers without showing UI.
	/// </summary>
	internal static OperatingMode Mode = OperatingMode.User;
	/// <summary>
	/// Keyed case-insensitively by zone, so zones that differ only in letter case share one prompt.
	/// Entries are never removed, so a zone's answer holds for the life of the process. Access is
	/// guarded by locking the dictionary itself.
	/// </summary>
	private static readonly Dictionary<string, TrustPrompt> trustPrompts = new Dictionary<string, TrustPrompt>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Returns null only when the file is missing. Otherwise it returns a dictionary with an
	/// optional "file" section (exe/dll) or "shortcut" section (lnk), plus "file-size". A failing
	/// step only logs and leaves out its key, so the result can be empty.
	/// </summary>
	[RpcMethod(Name = "getMetadata")]
	public Dictionary<string, object> GetMetadata(VariableSet variables, string path)
	{
		if (!File.Exists(path))
		{
			LogManager.Write(LogLevel.Warning, "File not found: {0}", path);
			return null;
		}

		LogManager.Write(LogLevel.Verbose, "Getting metadata for {0}", path);

		var result = new Dictionary<string, object>();

		// Other extensions skip the switch and get only "file-size".
		switch (Path.GetExtension(path)?.ToLower())
		{
			case ".exe":
			case ".dll":
				try
				{
					var file = FileVersionInfo.GetVersionInfo(path);

					result["file"] = new Dictionary<string, object>()
					{
						{ "is-private-build", file.IsPrivateBuild },
						{ "product-private-part", file.ProductPrivatePart },
						{ "product-name", file.ProductName?.Trim() },
						{ "product-minor-part", file.ProductMinorPart },
						{ "product-major-part", file.ProductMajorPart },
						{ "product-build-part", file.ProductBuildPart },
						{ "private-build", file.PrivateBuild?.Trim() },
						{ "original-filename", file.OriginalFilename?.Trim() },
						{ "legal-trademarks", file.LegalTrademarks?.Trim() },
						{ "legal-copyright", file.LegalCopyright?.Trim() },
						{ "language", file.Language?.Trim() },
						{ "is-special-build", file.IsSpecialBuild },
						{ "is-pre-release", file.IsPreRelease },
						{ "product-version", file.ProductVersion?.Trim() },
						{ "special-build", file.SpecialBuild?.Trim() },
						{ "is-debug", file.IsDebug },
						{ "internal-name", file.InternalName?.Trim() },
						{ "file-version", file.FileVersion?.Trim() },
						{ "file-private-part", file.FilePrivatePart },
						{ "file-name", Path.GetFileName(file.FileName?.Trim()) },
						{ "file-minor-part", file.FileMinorPart },
						{ "file-major-part", file.FileMajorPart },
						{ "file-description", file.FileDescription?.Trim() },
						{ "file-build-part", file.FileBuildPart },
						{ "company-name", file.CompanyName?.Trim() },
						{ "comments", file.Comments?.Trim() },
						{ "is-patched", file.IsPatched }
					};
				}
				catch
				{
					LogManager.Write(LogLevel.Warning, "Could not get metadata for {0}", path);
				}

				break;

			case ".lnk":
				try
				{
					// If the shortcut cannot be read, or variables is null, the catch logs and
					// "shortcut" is left out.
					var shortcut = new Galdezo.Deploy.Shortcut(path);

					// Only the target and working directory go through variables.Resolve;
					// description, arguments and icon path are returned as stored.
					result["shortcut"] = new Dictionary<string, object>()
					{
						{ "name", Path.GetFileNameWithoutExtension(path) },
						{ "path", variables.Resolve(shortcut.Path) },
						{ "description", shortcut.Description },
						{ "working-directory", variables.Resolve(shortcut.WorkingDirectory) },
						{ "arguments", shortcut.Arguments },
						{ "icon-path", shortcut.Icon }
					};
				}
				catch
				{
					LogManager.Write(LogLevel.Warning, "Could not get metadata for {0}", path);
				}

				break;
		}

		// The size is read separately, so it is still reported when the version or shortcut read
		// above failed.
		try
		{
			var file = new FileInfo(path);

			result["file-size"] = file.Length;
		}
		catch
		{
			LogManager.Write(LogLevel.Warning, "Could not get metadata for {0}", path);
		}

		return result;
	}

	/// <summary>
	/// Returns the chosen path, or null on cancel. With followLinks true, picking a .lnk yields the
	/// shortcut's target rather than the .lnk itself.
	/// </summary>
	[RpcMethod(Name = "selectFile")]
	public string SelectFile(string title, string filter, bool followLinks = true)
	{
		LogManager.Write(LogLevel.Verbose, "Getting file path...");

		try
		{
			var dialog = new OpenFileDialog()
			{
				Filter = filter ?? "All files|*",
				DereferenceLinks = followLinks
			};

			if (title != null)
				dialog.Title = title;

			if (new DialogRunner(dialog).Run() == DialogResult.OK)
			{
				LogManager.Write(LogLevel.Verbose, "User selected file: {0}", dialog.FileName);

				return dialog.FileName;
			}

			LogManager.Write(LogLevel.Verbose, "No file selected by user.");
		}
		catch (Exception ex)
		{
			LogManager.Write(LogLevel.Error, "Failed to get file path: {0}", ex.ToString());

			throw;
		}

		// Reached only when the user cancels.
		return null;
	}

	/// <summary>
	/// create controls whether the dialog offers a new-folder button; title is shown as the
	/// dialog's description.
	/// </summary>
	[RpcMethod(Name = "selectPath")]
	public string SelectPath(string title, bool create)
	{
		LogManager.Write(LogLevel.Verbose, "Getting folder path...");

		try
		{
			var dialog = new FolderBrowserDialog()
			{
				ShowNewFolderButton = create
			};

			if (title != null)
				dialog.Description = title;

			if (new DialogRunner(dialog).Run() == DialogResult.OK)
			{
				LogManager.Write(LogLevel.Verbose, "User selected folder: {0}", dialog.SelectedPath);

				return dialog.SelectedPath;
			}

			LogManager.Write(LogLevel.Verbose, "No folder selected by user.");
		}
		catch (Exception ex)
		{
			LogManager.Write(LogLevel.Error, "Failed to get folder path: {0}", ex.ToString());

			throw;
		}

		return null;
	}

	/// <summary>
	/// For exe/dll files a second dialog picks an icon inside the file, and the result is
	/// "file,-index". For example, index 3 in C:\app.exe gives "C:\app.exe,-3", which ExtractIcon
	/// splits back into path and index. Any other file returns its plain path.
	/// </summary>
	[RpcMethod(Name = "selectIcon")]
	public string SelectIcon(string title, string filter, string path)
	{
		LogManager.Write(LogLevel.Verbose, "Getting icon path...");

		try
		{
			var dialog = new OpenFileDialog()
			{
				Filter = filter ?? "All files|*"
			};

			if (title != null)
				dialog.Title = title;

			if (new DialogRunner(dialog).Run() != DialogResult.OK)
			{
				LogManager.Write(LogLevel.Verbose, "No icon selected by user.");

				return null;
			}

			switch (Path.GetExtension(dialog.FileName).ToLowerInvariant())
			{
				case ".exe":
				case ".dll":
					// Starts at the first icon in the file.
					var picker = new Galdezo.UserHost.IconPickerDialog()
					{
						FileName = dialog.FileName,
						Index = 0
					};

					if (new DialogRunner(picker).Run() != DialogResult.OK)
					{
						LogManager.Write(LogLevel.Verbose, "No icon selected by user.");

						return null;
					}

					LogManager.Write(LogLevel.Verbose, "User selected icon from {0} - {1}", picker.FileName, picker.Index);

					return picker.FileName + ",-" + picker.Index.ToString();
				default:
					return dialog.FileName;
			}
		}
		catch (Exception ex)
		{
			LogManager.Write(LogLevel.Error, "Failed to get icon path: {0}", ex.ToString());

			throw;
		}

		return null;
	}

	/// <summary>
	/// Zips the directory's contents (without the folder itself as a top-level entry) into a new
	/// GUID-named file in Configuration.TempPath and returns its path. Nothing here deletes that
	/// file. A missing source directory throws to the caller.
	/// </summary>
	[RpcMethod(Name = "archiveDirectory")]
	public string ArchiveDirectory(string path)
	{
		var file = Path.Combine(Configuration.TempPath, Guid.NewGuid().ToString() + ".zip");

		// The temp folder must exist before ZipFile can write into it.
		if (!Directory.Exists(Configuration.TempPath))
			Directory.CreateDirectory(Configuration.TempPath);

		ZipFile.CreateFromDirectory(path, file, CompressionLevel.Optimal, false);

		return file;
	}

	/// <summary>
	/// Tries three sources in order: an indexed icon resource, the file as an image, then the shell
	/// icon from IconExtractor. With a size it returns PNG bytes; without one, the first two
	/// sources return the file's original bytes. Any exception yields null instead of being
	/// rethrown.
	/// </summary>
	[RpcMethod(Name = "extractIcon")]
	public byte[] ExtractIcon(string path, int? size)
	{
		LogManager.Write(LogLevel.Verbose, "Getting icon from '{0}'", path);
		try
		{
			Bitmap icon = null;

			// Check for custom index syntax (-index/index)
			var comma = path.LastIndexOf(',');
			var index = -1;

			// Example: "C:\app.exe,-3" becomes path "C:\app.exe" and index -3. In "C:\a,b\x.ico"
			// the text after the last comma does not parse, so the whole path is kept.
			if (comma != -1 && int.TryParse(path.Substring(comma + 1), out index))
			{
				path = path.Substring(0, comma);

				try
				{
					// A failure here is swallowed, and the path, already stripped of its index,
					// falls through to the image and shell fallbacks.
					var ico = new IconFile(path);

					// Render only when the client requested a size
					if (size.HasValue)
						icon = ico.GetLargestBitmap(index, new Size(size.Value, size.Value));
					else
						return ico.GetImageBytes(index);
				}
				catch
				{
				}
			}

			// Fetch non-icon image (can be any of picture or icon format)
			if (icon == null)
			{
				try
				{
					// Image.FromFile returns a Metafile for vector formats, and the Bitmap cast
					// then throws. The empty catch leaves icon null, so such files go on to the
					// shell fallback.
					icon = (Bitmap)Image.FromFile(path);
				}
				catch
				{
				}

				// If client did not request size, we return original icon (non-PNG!)
				if (!size.HasValue && icon != null)
				{
					// The decoded image only confirms the file is a readable image. Disposing it
					// first releases the handle Image.FromFile keeps on the file, and the raw
					// bytes keep the original format, such as ICO.
					icon.Dispose();

					using (var memory = new MemoryStream())
					using (var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						file.CopyTo(memory);

						return memory.ToArray();
					}
				}
			}

			if (icon == null)
				icon = IconExtractor.LoadFileIcon(path, true, -1);

			if (icon == null)
			{
				LogManager.Write(LogLevel.Verbose, "Could not get any icon from '{0}'", path);

				return null;
			}

			using (var memory = new MemoryStream())
			{
				// Disposes the bitmap after saving, whichever source produced it.
				using (icon)
					icon.Save(memory, ImageFormat.Png);

				LogManager.Write(LogLevel.Verbose, "Got icon from '{0}'", path);

				return memory.ToArray();
			}
		}
		catch (Exception ex)
		{
			LogManager.Write(LogLevel.Error, "Failed to get icon: {0}", ex.ToString());

			return null;
		}
	}

	/// <summary>
	/// Looks up the handler for the action, converts the untyped data and context JSON into the
	/// handler's DataType and ContextType with ObjectContract, and runs it. The context object, as
	/// left by the handler, is converted back into a dictionary for Result and returned with
	/// executeContext.WebActions. Null data or context stays null.
	/// </summary>
	[RpcMethod(Name = "executeAction")]
	public ExecuteActionResult ExecuteAction(DeployContext context, Galdezo.Deploy.Action action, object data, object contextHandler, Galdezo.Deploy.Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
	{
		try
		{
			var handler = ActionHandlers.Get(action);
			var actionData = data == null ? null : JsonSerializer.FromJSON(handler.DataType, data, ObjectContract);
			var actionContextHandler = contextHandler == null ? null : JsonSerializer.FromJSON(handler.ContextType, contextHandler, ObjectContract);

			handler.Execute(context, action, actionData, actionContextHandler, credential, progress, force, variables, executeContext);

			return new ExecuteActionResult()
			{
				WebActions = executeContext.WebActions,
				Result = (Dictionary<string, object>)JsonSerializer.ToObject(handler.ContextType, actionContextHandler, ObjectContract)
			};
		}
		catch (Exception e)
		{
			LogManager.Write(LogLevel.Error, "Failed to execute action: {0}", e.ToString());

			throw;
		}
	}

	/// <summary>
	/// Uses the same conversion as ExecuteAction and returns the filter handler's match result.
	/// </summary>
	[RpcMethod(Name = "executeFilter")]
	public bool ExecuteFilter(DeployContext context, Filter filter, object data, VariableSet variables, ExecuteContext executeContext)
	{
		try
		{
			var handler = FilterHandlers.Get(filter);
			var filterData = data == null ? null : JsonSerializer.FromJSON(handler.DataType, data, ObjectContract);

			return handler.Match(context, filter, filterData, variables, executeContext);
		}
		catch (Exception e)
		{
			LogManager.Write(LogLevel.Error, "Failed to execute filter: {0}", e.ToString());

			throw;
		}
	}

	/// <summary>
	/// Forwards the icon list to IconUpdater, logging and rethrowing any failure.
	/// </summary>
	[RpcMethod(Name = "updateIcons")]
	public void UpdateIcons(List<PackageIcon> icons)
	{
		try
		{
			IconUpdater.Update(icons);
		}
		catch (Exception e)
		{
			LogManager.Write(LogLevel.Error, "Failed while updating icons: {0}", e.ToString());

			throw;
		}
	}

	/// <summary>
	/// In Service mode it returns null without prompting; otherwise it returns what
	/// Credential.Acquire returns.
	/// </summary>
	[RpcMethod(Name = "promptCredential")]
	public Galdezo.Deploy.Credential PromptCredential(Galdezo.Deploy.Credential credential)
	{
		if (Mode == OperatingMode.Service)
			return null;

		try
		{
			return Galdezo.UserHost.Credential.Acquire(credential);
		}
		catch (Exception e)
		{
			LogManager.Write(LogLevel.Error, "Failed while prompting for credential: {0}", e.ToString());

			throw;
		}
	}

	/// <summary>
	/// Checked in order: Service mode answers Allowed, a zone matching Configuration.TrustedServers
	/// answers Approved, and any other zone uses its cached prompt. A zone that is not an absolute
	/// URI makes new Uri throw to the caller.
	/// </summary>
	[RpcMethod(Name = "isApproved")]
	public ApprovalState IsApproved(string zone)
	{
		if (Mode == OperatingMode.Service)
			return ApprovalState.Allowed;

		if (new Uri(zone).IsMatch(Configuration.TrustedServers))
			return ApprovalState.Approved;

		TrustPrompt approval = null;

		// The check and insert happen under one lock, so concurrent calls for the same zone create
		// and run a single prompt.
		lock (trustPrompts)
		{
			if (!trustPrompts.TryGetValue(zone, out approval))
			{
				trustPrompts[zone] = approval = new TrustPrompt(zone);
				approval.Run();
			}
		}

		// Yes maps to Approved, No maps to Allowed, and any other dialog result maps to Blocked.
		switch (approval.Result)
		{
			case DialogResult.Yes: return ApprovalState.Approved;
			case DialogResult.No: return ApprovalState.Allowed;
			default: return ApprovalState.Blocked;
		}
	}

	/// <summary>
	/// Only a request to show is handled, and only in User mode.
	/// </summary>
	[RpcMethod(Name = "toggleLauncher")]
	public void ToggleLauncher(bool show, bool startup)
	{
		if (!show)
			return;

		if (Mode != OperatingMode.User)
		{
			LogManager.Write(LogLevel.Information, "Ignoring call to 'toggleLauncher' from mode '{0}' ('toggleLauncher' only available in '{1}' mode)", Mode, OperatingMode.User);

			return;
		}

		// Do not show at startup if the launcher does not start, or starts only when connected
		if (startup && (!Configuration.Launcher.Start || Configuration.Launcher.StartConnected))
			return;

		// The launcher is started with a null argument.
		Galdezo.UserHost.TrayIcon.StartLauncher(null);
	}

	/// <summary>
	/// An invalid or relative URL makes new Uri throw before any popup is shown.
	/// </summary>
	[RpcMethod(Name = "openUrl")]
	public bool OpenUrl(string url, string target = null, bool hidden = false, int closeAfter = 0)
	{
		return Galdezo.UserHost.BrowserPopups.Show(new Uri(url), target, hidden, closeAfter);
	}

	/// <summary>
	/// Service mode ignores the call. In User mode with the launcher enabled, the launcher handles
	/// it. Otherwise, when state is false, login is triggered if login is enabled and no session
	/// exists.
	/// </summary>
	[RpcMethod(Name = "toggleOffline")]
	public void ToggleOffline(bool state)
	{
		if (Mode == OperatingMode.Service)
			return;

		if (Mode == OperatingMode.User && Configuration.Launcher.Enabled)
		{
			Galdezo.UserHost.Launcher.ToggleOffline(state, true);

			return;
		}

		if (state == false && Configuration.Login.Enabled && Context.Session == null)
			Galdezo.UserHost.Login.Trigger();
	}

	/// <summary>
	/// Forwards to AgentService.RefreshZone with false as its last argument.
	/// </summary>
	[RpcMethod(Name = "refresh")]
	public void Refresh(ZoneRefreshType type, EventType eventType, bool full)
	{
		AgentService.RefreshZone(type, eventType, full, false);
	}

	/// <summary>
	/// The session is cleared in every mode before the mode check, so later session checks see no
	/// session even when nothing else happens here.
	/// </summary>
	[RpcMethod(Name = "relog")]
	public void Relog()
	{
		Context.Session = null;

		if (Mode == OperatingMode.Service)
			return;

		if (Mode == OperatingMode.User && Configuration.Launcher.Enabled)
		{
			Galdezo.UserHost.Launcher.TryRefreshLauncher();

			return;
		}

		if (Configuration.Login.Enabled)
			Galdezo.UserHost.Login.Trigger();
	}

	/// <summary>
	/// Requires Context and Context.User to be set. "currentUser" and "user" both hold the same
	/// UserName.
	/// </summary>
	internal static void SetUserVariables()
	{
		SetVariables(new Dictionary<string, string>(5)
		{
			["currentUser"] = Environment.UserName,
			["currentDomain"] = Environment.UserDomainName,
			["user"] = Environment.UserName,
			["session"] = Context.User.SessionID.ToString(),
			["fullUser"] = Context.User.UserID
		});
	}

	/// <summary>
	/// Copies current so the caller's dictionary is not changed. Folder keys are assigned after the
	/// copy, so they override any same-named keys in current. DoNotVerify returns each folder path
	/// even when the folder does not exist.
	/// </summary>
	internal static HashSet<string> SetVariables(Dictionary<string, string> current = null)
	{
		var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
		var vars = new Dictionary<string, string>(current ?? new Dictionary<string, string>())
		{
			["documents"] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
			["home"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify),
			["appData"] = appdata,
			["localAppData"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
			["desktop"] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify),
			["favorites"] = Environment.GetFolderPath(Environment.SpecialFolder.Favorites, Environment.SpecialFolderOption.DoNotVerify),
			["myDocuments"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify),
			["sendTo"] = Environment.GetFolderPath(Environment.SpecialFolder.SendTo, Environment.SpecialFolderOption.DoNotVerify),
			["startMenu"] = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu, Environment.SpecialFolderOption.DoNotVerify),
			["startup"] = Environment.GetFolderPath(Environment.SpecialFolder.Startup, Environment.SpecialFolderOption.DoNotVerify),
			["programs"] = Environment.GetFolderPath(Environment.SpecialFolder.Programs, Environment.SpecialFolderOption.DoNotVerify),
			["temporary"] = Path.GetTempPath()
		};

		// Keys are stored case-insensitively, and the method returns the set that Variables.Set
		// gives back.
		return Variables.Set(vars, StringComparer.OrdinalIgnoreCase);
	}
}
