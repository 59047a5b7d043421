using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using N = Newtonsoft.Json;

namespace Galdezo.Json.Db
{
	/// <summary>
	/// Tables of JSON rows in a folder: each table is a snapshot file <c>name.json</c>; every change is first appended to
	/// <c>journal.jsonl</c> and replayed over the snapshots when a table is loaded. <see cref="TruncateJournal"/> writes the
	/// snapshots and empties the journal.
	/// </summary>
	public sealed class JsonDatabase
	{
		private const string JournalName = "journal.jsonl";
		internal readonly object Lock = new object();
		private readonly Dictionary<string, List<JObject>> _tables = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// -1 means the folder has not been opened yet (see Open).
		/// </summary>
		private long _seq = -1;
		private JsonTransaction _transaction;

		public JsonDatabase(string path)
		{
			Path = path;
		}

		public string Path { get; private set; }

		private string JournalPath => System.IO.Path.Combine(Path, JournalName);

		/// <summary>Moves the database to another folder (before its first use).</summary>
		public void SetPath(string path)
		{
			lock (Lock)
			{
				Path = path;
				_tables.Clear();
				// Reset to -1 so the next access re-reads the new folder.
				_seq = -1;
			}
		}

		public JsonTable<T> Table<T>(string name) where T : class
		{
			return new JsonTable<T>(this, name);
		}

		/// <summary>Creates the folder and loads every table the folder and journal hold.</summary>
		public void Initialize()
		{
			lock (Lock)
			{
				Open();

				foreach (string name in TableNames())
				{
					Rows(name);
				}
			}
		}

		/// <summary>Starts a transaction; with <paramref name="exclusive"/> other threads wait for its end. Dispose ends it, keeping its changes unless rolled back.</summary>
		public JsonTransaction BeginTransaction(bool exclusive)
		{
			if (exclusive)
			{
				// This lock is held after the method returns, until the transaction ends. Monitor
				// is re-entrant, so the lock below still succeeds on this thread.
				Monitor.Enter(Lock);
			}

			lock (Lock)
			{
				if (_transaction != null && !_transaction.Ended)
				{
					// A transaction started while another is open is nested in it.
					return new JsonTransaction(this, _transaction, exclusive);
				}

				_transaction = new JsonTransaction(this, null, exclusive);

				return _transaction;
			}
		}

		/// <summary>Writes every table's snapshot and empties the journal.</summary>
		public void TruncateJournal()
		{
			lock (Lock)
			{
				Open();

				foreach (string name in TableNames())
				{
					List<JObject> rows = Rows(name);
					// The snapshot records the current seq, so journal entries up to it are
					// skipped on load.
					JObject snapshot = new JObject { ["seq"] = _seq, ["rows"] = new JArray(rows) };
					string file = TablePath(name);

					// Each snapshot is written to .tmp first and then moved into place. The
					// journal is emptied only after all snapshots are written, so a crash in
					// between leaves entries that the new seq already skips.
					File.WriteAllText(file + ".tmp", snapshot.ToString(N.Formatting.None));

					if (File.Exists(file))
					{
						File.Delete(file);
					}

					File.Move(file + ".tmp", file);
				}

				File.WriteAllText(JournalPath, string.Empty);
			}
		}

		internal void EndTransaction(JsonTransaction transaction)
		{
			lock (Lock)
			{
				if (_transaction == transaction)
				{
					_transaction = null;
				}
			}
		}

		private string TablePath(string name) => System.IO.Path.Combine(Path, name + ".json");

		private void Open()
		{
			if (_seq >= 0)
			{
				return;
			}

			Directory.CreateDirectory(Path);
			_seq = 0;

			foreach (string file in Directory.GetFiles(Path, "*.json"))
			{
				// seq starts above everything in snapshots and journal, so new entries always sort
				// after old ones.
				_seq = Math.Max(_seq, (long?)ReadObject(File.ReadAllText(file))?["seq"] ?? 0);
			}

			// A torn last line (crash while appending) is cut off, so that new entries start on a line of their own.
			string journal = File.Exists(JournalPath) ? File.ReadAllText(JournalPath) : string.Empty;
			if (journal.Length > 0 && !journal.EndsWith("\n"))
			{
				// Keeps everything up to and including the last newline. Text with no newline at
				// all is cleared.
				File.WriteAllText(JournalPath, journal.Substring(0, journal.LastIndexOf('\n') + 1));
			}

			foreach (JObject entry in Journal())
			{
				_seq = Math.Max(_seq, (long?)entry["seq"] ?? 0);
			}
		}

		private IEnumerable<string> TableNames()
		{
			// Table names are case-insensitive, so "Jobs" and "jobs" are one table.
			return Directory.GetFiles(Path, "*.json").Select(f => System.IO.Path.GetFileNameWithoutExtension(f))
				.Concat(Journal().Select(e => (string)e["t"]))
				.Concat(_tables.Keys)
				.Where(n => !string.IsNullOrEmpty(n))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		private List<JObject> Journal()
		{
			List<JObject> entries = new List<JObject>();

			if (File.Exists(JournalPath))
			{
				foreach (string line in File.ReadAllLines(JournalPath))
				{
					JObject entry = ReadObject(line);

					// A torn last line (crash while appending) ends the journal.
					if (entry == null)
					{
						break;
					}

					entries.Add(entry);
				}
			}

			return entries;
		}

		private static JObject ReadObject(string text)
		{
			try
			{
				return string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text);
			}
			catch (N.JsonReaderException)
			{
				return null;
			}
		}

		/// <summary>The live rows of a table (caller holds <see cref="Lock"/>).</summary>
		internal List<JObject> Rows(string name)
		{
			Open();

			if (_tables.TryGetValue(name, out List<JObject> rows))
			{
				return rows;
			}

			rows = new List<JObject>();
			long seq = 0;

			if (File.Exists(TablePath(name)))
			{
				JObject snapshot = ReadObject(File.ReadAllText(TablePath(name)));

				seq = (long?)snapshot?["seq"] ?? 0;

				if (snapshot?["rows"] is JArray array)
				{
					rows.AddRange(array.OfType<JObject>());
				}
			}

			foreach (JObject entry in Journal())
			{
				// Only entries newer than the snapshot's seq are replayed. Older ones are already
				// part of it.
				if (((long?)entry["seq"] ?? 0) > seq && string.Equals((string)entry["t"], name, StringComparison.OrdinalIgnoreCase))
				{
					Apply(rows, entry);
				}
			}

			_tables[name] = rows;

			return rows;
		}

		/// <summary>Journals and applies one change (caller holds <see cref="Lock"/>).</summary>
		internal void Change(string name, JObject entry)
		{
			List<JObject> rows = Rows(name);

			// The transaction is given the table before this entry changes it.
			_transaction?.Touch(name, rows);

			entry["seq"] = ++_seq;
			entry["t"] = name;
			// The entry is on disk before it changes memory. If the append fails, the rows stay
			// unchanged.
			File.AppendAllText(JournalPath, entry.ToString(N.Formatting.None) + "\n");
			Apply(rows, entry);
		}

		/// <summary>Puts a table back as it was (rollback), journaled as a reset.</summary>
		internal void Reset(string name, List<JObject> rows)
		{
			Change(name, new JObject { ["op"] = "reset", ["rows"] = new JArray(rows) });
		}

		private static void Apply(List<JObject> rows, JObject entry)
		{
			switch ((string)entry["op"])
			{
				case "insert":
					rows.Add((JObject)entry["row"]);
					break;
				case "replace":
					rows[(int)entry["at"]] = (JObject)entry["row"];
					break;
				case "delete":
					// Indexes are removed highest first, so earlier removals don't shift later
					// ones. For example, at [1,3] removes 3 and then 1.
					foreach (int at in entry["at"].Values<int>().OrderByDescending(i => i))
					{
						rows.RemoveAt(at);
					}
					break;
				case "reset":
					rows.Clear();
					rows.AddRange(entry["rows"].OfType<JObject>());
					break;
			}
		}
	}
}
