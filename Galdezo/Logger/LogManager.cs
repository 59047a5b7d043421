/*
 * All sinks are held in one list guarded by one lock. Write builds the timestamped line once and
 * hands it to every sink whose level it reaches, so lines from concurrent threads never
 * interleave. Console sinks choose a stream and color by level. File sinks open the file for each
 * line and rotate it by size. An IOException from a sink is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Galdezo.Logger
{
	/// <summary>
	/// Process-wide log: writes each message to every sink whose level it reaches.
	/// </summary>
	public static class LogManager
	{
		private static readonly object _lock = new object();
		private static readonly List<LogSink> _sinks = new List<LogSink>();

		/// <summary>Adds a console sink (stderr for errors when <paramref name="color"/> is false, colored by level otherwise).</summary>
		public static void Add(LogLevel level, bool console, bool color)
		{
			lock (_lock)
			{
				_sinks.Add(new ConsoleSink(level, console, color));
			}
		}

		/// <summary>Adds a file sink that rotates to <c>path.1 … path.rotateCount</c> when the file exceeds <paramref name="rotateSize"/> bytes.</summary>
		public static void Add(string path, LogLevel level, bool append, bool timestamp, int rotateCount, long rotateSize)
		{
			// The sink is built outside the lock; its constructor creates the directory and the
			// file, so a failure throws before the list changes.
			FileSink sink = new FileSink(path, level, append, timestamp, rotateCount, rotateSize);

			lock (_lock)
			{
				// Adding a path again replaces its earlier sink; paths are compared fully resolved
				// and ignoring case.
				_sinks.RemoveAll(s => s is FileSink f && string.Equals(f.Path, sink.Path, StringComparison.OrdinalIgnoreCase));
				_sinks.Add(sink);
			}
		}

		/// <summary>Sets the level of every sink.</summary>
		public static void Set(LogLevel level)
		{
			lock (_lock)
			{
				foreach (LogSink sink in _sinks)
				{
					sink.Level = level;
				}
			}
		}

		/// <summary>True when a message of <paramref name="level"/> reaches at least one sink.</summary>
		public static bool HasLogLevel(LogLevel level)
		{
			lock (_lock)
			{
				foreach (LogSink sink in _sinks)
				{
					if (sink.Accepts(level))
					{
						return true;
					}
				}
			}

			return false;
		}

		public static void Write(LogLevel level, string message)
		{
			// None is never written, whatever the sinks' levels.
			if (level == LogLevel.None)
			{
				return;
			}

			// The line uses local time and the level name; file sinks without timestamps write
			// only the message.
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + Name(level) + "] " + message;

			lock (_lock)
			{
				foreach (LogSink sink in _sinks)
				{
					if (sink.Accepts(level))
					{
						// Only IOException is swallowed; any other exception from a sink
						// propagates to the caller.
						try
						{
							sink.Write(level, line, message);
						}
						catch (IOException)
						{ }
					}
				}
			}
		}

		public static void Write(LogLevel level, string format, params object[] args)
		{
			// Without args, the format is written verbatim, so braces are not treated as
			// placeholders; formatting is also skipped when no sink would accept the level.
			if (args == null || args.Length == 0 || !HasLogLevel(level))
			{
				Write(level, format);
				return;
			}

			string message;

			try
			{
				message = string.Format(CultureInfo.InvariantCulture, format, args);
			}
			catch (FormatException)
			{
				// For example, "value {0" with the argument 5 becomes "value {0 5".
				message = format + " " + string.Join(", ", args);
			}

			Write(level, message);
		}

		public static void Write(LogLevel level, string message, Exception exception)
		{
			Write(level, exception == null ? message : message + Environment.NewLine + exception);
		}

		private static string Name(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.Trace: return "TRACE";
				case LogLevel.Debug: return "DEBUG";
				case LogLevel.Information: return "INFO";
				case LogLevel.Warning: return "WARN";
				case LogLevel.Error: return "ERROR";
				// Fatal falls into this default, together with any value not listed above.
				default: return "FATAL";
			}
		}

		private abstract class LogSink
		{
			internal LogLevel Level;

			/// <summary>
			/// For example, with Level Warning, Warning and Error are accepted and Information is
			/// not; a sink at None accepts nothing.
			/// </summary>
			internal bool Accepts(LogLevel level) => Level != LogLevel.None && level != LogLevel.None && level >= Level;

			internal abstract void Write(LogLevel level, string line, string message);
		}

		private sealed class ConsoleSink : LogSink
		{
			private readonly bool _console;
			private readonly bool _color;

			internal ConsoleSink(LogLevel level, bool console, bool color)
			{
				Level = level;
				_console = console;
				_color = color;
			}

			internal override void Write(LogLevel level, string line, string message)
			{
				// When console is true, every level goes to stdout; otherwise Error and Fatal go
				// to stderr.
				TextWriter writer = _console || level < LogLevel.Error ? Console.Out : Console.Error;

				if (_color && !Console.IsOutputRedirected)
				{
					ConsoleColor previous = Console.ForegroundColor;

					// Error and Fatal are red, Warning yellow, Trace and Debug gray, and
					// Information keeps the current color, which is restored after the line.
					Console.ForegroundColor = level >= LogLevel.Error ? ConsoleColor.Red : level == LogLevel.Warning ? ConsoleColor.Yellow : level <= LogLevel.Debug ? ConsoleColor.Gray : previous;
					writer.WriteLine(line);
					Console.ForegroundColor = previous;
				}
				else
				{
					writer.WriteLine(line);
				}
			}
		}

		private sealed class FileSink : LogSink
		{
			internal readonly string Path;
			private readonly bool _timestamp;
			private readonly int _rotateCount;
			private readonly long _rotateSize;

			internal FileSink(string path, LogLevel level, bool append, bool timestamp, int rotateCount, long rotateSize)
			{
				// The full path is stored so that different relative spellings of the same file
				// match in Add.
				Path = System.IO.Path.GetFullPath(path);
				Level = level;
				_timestamp = timestamp;
				_rotateCount = rotateCount;
				_rotateSize = rotateSize;

				string dir = System.IO.Path.GetDirectoryName(Path);

				if (!string.IsNullOrEmpty(dir))
				{
					Directory.CreateDirectory(dir);
				}

				// Opening the file here creates it, or empties it when append is false, as soon as
				// the sink is added.
				using (new FileStream(Path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
				{ }
			}

			internal override void Write(LogLevel level, string line, string message)
			{
				byte[] data = Encoding.UTF8.GetBytes((_timestamp ? line : message) + Environment.NewLine);

				// Rotation happens before writing when the line would push the file past the
				// limit. For example, with a limit of 1000, a 990-byte file and a 20-byte line,
				// the file rotates first. A limit of 0 or less never rotates.
				if (_rotateSize > 0 && File.Exists(Path) && new FileInfo(Path).Length + data.Length > _rotateSize)
				{
					Rotate();
				}

				using (FileStream stream = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
				{
					stream.Write(data, 0, data.Length);
				}
			}

			private void Rotate()
			{
				// A count of 0 or less keeps no history; the file is simply deleted.
				if (_rotateCount <= 0)
				{
					File.Delete(Path);
					return;
				}

				// With a count of 3: path.3 is deleted, path.2 becomes path.3, path.1 becomes
				// path.2, and path becomes path.1. The next write then starts a new file.
				string oldest = Path + "." + _rotateCount;

				if (File.Exists(oldest))
				{
					File.Delete(oldest);
				}

				for (int i = _rotateCount - 1; i >= 1; i--)
				{
					string from = Path + "." + i;

					if (File.Exists(from))
					{
						File.Move(from, Path + "." + (i + 1));
					}
				}

				File.Move(Path, Path + ".1");
			}
		}
	}
}
