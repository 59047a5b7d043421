/*
 * Copies an action's content files into a folder, then runs its command through the platform shell
 * and, when asked, waits for the exit code. PreExecute and Execute both use WorkingDirectory, so
 * the files land where the command runs: the action's own folder, else the expanded
 * GALDEZO.PACKAGE.PATH. Execute builds one shell command line with CommandLine, then quotes it for
 * /bin/sh with QuoteArgument or wraps it for cmd.exe. It optionally runs it as a Windows
 * credential. While waiting, it logs output and gathers error lines for the exception thrown on a
 * non-zero exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Galdezo.Logger;

namespace Galdezo.Deploy.Handlers
{
	/// <summary>
	/// ActionType.InvokeShellCommand: runs a command line, or a file with arguments, through the system's shell
	/// (/bin/sh on Linux and macOS, cmd.exe on Windows). Values may refer to variables (<c>${name}</c>). It runs in
	/// the working directory it names, else in the package's work folder (GALDEZO.PACKAGE.PATH), where the action's
	/// content files are put under their file names first. When the action waits (the default), a non-zero exit
	/// code fails the action with the command's error output.
	/// </summary>
	public class InvokeShellCommand : ActionHandler
	{
		/// <summary>
		/// Handler data read from the action's JSON; wait and hidden stay true unless the data sets
		/// them false.
		/// </summary>
		public class Data
		{
			public string command;
			public string arguments;
			public string workingDirectory;
			public bool wait = true;
			public bool hidden = true;
		}

		public override ActionType Type
		{
			get { return ActionType.InvokeShellCommand; }
		}

		public override Type DataType
		{
			get { return typeof(Data); }
		}

		/// <summary>The variable that names the package's work folder.</summary>
		public const string PackagePath = "GALDEZO.PACKAGE.PATH";

		public override void PreExecute(DeployContext context, Action action, object data, object actionContext, Credential credential, VariableSet variables)
		{
			// With no content files there is nothing to stage, and no folder is created.
			if (action?.content == null || action.content.Count == 0)
				return;

			string directory = WorkingDirectory(data as Data, variables);
			if (directory == null)
				return;

			ContentService service = ContentService.Current;
			if (service == null)
				throw new InvalidOperationException("No content service gives the files of action " + action.name);

			Directory.CreateDirectory(directory);

			foreach (Content content in action.content)
			{
				// The copy's name comes from filename, then name, then the content id;
				// Path.GetFileName drops any folder part, so a name like "sub/x.ps1" is copied as
				// "x.ps1".
				string name = content.filename ?? content.name ?? content.contentId.ToString();
				string path = service.GetContent(context, content, ContentType.Package);

				if (path == null || !File.Exists(path))
					throw new FileNotFoundException("Content " + name + " of action " + action.name + " is not available");

				// Overwrites an existing copy, so a rerun picks up the current content.
				File.Copy(path, Path.Combine(directory, Path.GetFileName(name)), true);
			}
		}

		public override void Execute(DeployContext context, Action action, object data, object actionContext, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
		{
			Data settings = data as Data;
			if (settings == null || string.IsNullOrWhiteSpace(settings.command))
				throw new ArgumentException("Action " + action?.name + " names no command");

			string command = Parse(variables, settings.command).Trim();
			string arguments = Parse(variables, settings.arguments);
			string directory = WorkingDirectory(settings, variables);
			bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

			ProcessStartInfo start = new ProcessStartInfo
			{
				FileName = windows ? Path.Combine(Environment.SystemDirectory, "cmd.exe") : "/bin/sh",
				Arguments = windows ? "/d /c \"" + CommandLine(command, arguments, directory, true) + "\"" : "-c " + QuoteArgument(CommandLine(command, arguments, directory, false)),
				UseShellExecute = false,
				CreateNoWindow = settings.hidden,
				RedirectStandardOutput = settings.wait,
				RedirectStandardError = settings.wait,
				WorkingDirectory = directory ?? Environment.CurrentDirectory
			};

			// Only the package folder is created here; a folder the action names must already
			// exist.
			if (directory != null && string.IsNullOrWhiteSpace(settings.workingDirectory))
				Directory.CreateDirectory(directory);

			if (windows && credential != null && !string.IsNullOrEmpty(credential.UserName))
				SetCredential(start, credential);

			LogManager.Write(LogLevel.Debug, "Running {0}: {1} {2}", action?.name, command, arguments);

			StringBuilder errors = new StringBuilder();

			using (Process process = new Process { StartInfo = start })
			{
				if (settings.wait)
				{
					// Handlers must be attached before Start and reading begun after it
					// (BeginOutputReadLine, BeginErrorReadLine).
					process.OutputDataReceived += (sender, e) => { if (e.Data != null) LogManager.Write(LogLevel.Debug, "{0}: {1}", action?.name, e.Data); };
					process.ErrorDataReceived += (sender, e) =>
					{
						if (e.Data == null) return;
						LogManager.Write(LogLevel.Debug, "{0}: {1}", action?.name, e.Data);
						lock (errors)
							if (errors.Length < 4096)
								errors.AppendLine(e.Data);
					};
				}

				process.Start();

				if (!settings.wait)
					return;

				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				// WaitForExit without a timeout also waits for the redirected streams to end, so
				// errors is complete afterwards.
				process.WaitForExit();

				if (process.ExitCode != 0)
				{
					string error;
					lock (errors)
						error = errors.ToString().Trim();

					throw new InvalidOperationException("Command " + command + " exited with code " + process.ExitCode + (error.Length > 0 ? ": " + error : ""));
				}
			}
		}

		/// <summary>The folder the command runs in: the one the action names, else the package's work folder.</summary>
		private static string WorkingDirectory(Data settings, VariableSet variables)
		{
			string directory = Parse(variables, settings?.workingDirectory);
			if (string.IsNullOrWhiteSpace(directory))
				directory = variables?.Get(PackagePath) == null ? null : variables.Parse(variables.Get(PackagePath));

			return string.IsNullOrWhiteSpace(directory) ? null : directory;
		}

		private static string Parse(VariableSet variables, string value)
		{
			return value == null || variables == null ? value : variables.Parse(value);
		}

		/// <summary>The shell command line: an existing file is quoted, a command line is kept as written.</summary>
		private static string CommandLine(string command, string arguments, string directory, bool windows)
		{
			// The command is quoted only when it names an existing file and contains a space. For
			// example, /opt/my app/run.sh becomes '/opt/my app/run.sh' for sh, or is wrapped in
			// double quotes for cmd. A command line such as "ls -l" is left untouched.
			if ((File.Exists(command) || directory != null && File.Exists(directory + Path.DirectorySeparatorChar + command)) && command.IndexOf(' ') >= 0)
				command = windows ? "\"" + command + "\"" : "'" + command.Replace("'", "'\\''") + "'";

			return string.IsNullOrWhiteSpace(arguments) ? command : command + " " + arguments;
		}

		/// <summary>Quotes one argument for ProcessStartInfo.Arguments (the runtime splits it back into exactly this value).</summary>
		private static string QuoteArgument(string value)
		{
			StringBuilder result = new StringBuilder("\"");
			int backslashes = 0;

			// Backslashes are counted, not written, until the next character shows whether they
			// precede a quote.
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}

				if (c == '"')
				{
					// n backslashes before a quote become 2n+1 plus the quote; for example a\"b is
					// written as a\\\"b.
					result.Append('\\', backslashes * 2 + 1);
					result.Append('"');
				}
				else
				{
					result.Append('\\', backslashes);
					result.Append(c);
				}

				backslashes = 0;
			}

			// Trailing backslashes are doubled so the closing quote stays a delimiter; for example
			// c:\dir\ ends as "c:\dir\\".
			result.Append('\\', backslashes * 2);
			result.Append('"');
			return result.ToString();
		}

		private static void SetCredential(ProcessStartInfo start, Credential credential)
		{
			string user = credential.UserName;
			int separator = user.IndexOf('\\');

			if (separator > 0)
			{
				start.Domain = user.Substring(0, separator);
				user = user.Substring(separator + 1);
			}

			start.UserName = user;
			start.LoadUserProfile = true;

			System.Security.SecureString password = new System.Security.SecureString();
			// A null password becomes an empty one.
			foreach (char c in credential.Password ?? "")
				password.AppendChar(c);
			password.MakeReadOnly();
			start.Password = password;
		}
	}
}
