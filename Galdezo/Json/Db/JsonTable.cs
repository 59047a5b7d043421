using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Galdezo.Json.Db
{
	/// <summary>A table of rows of type <typeparamref name="T"/>, stored as JSON objects whose members are the columns.</summary>
	public sealed class JsonTable<T> where T : class
	{
		private readonly JsonDatabase _database;

		internal JsonTable(JsonDatabase database, string name)
		{
			_database = database;
			Name = name;
		}

		public string Name { get; }

		private static readonly JsonObjectContract RowContract = new JsonObjectContract { CreateUninitialized = true };

		private static JObject ToRow(T entry) => JObject.FromObject(entry, JsonSerializer.Serializer(RowContract));

		private static T FromRow(JObject row) => row.ToObject<T>(JsonSerializer.Serializer(RowContract));

		public IEnumerable<T> Query(JsonQuery query = null)
		{
			lock (_database.Lock)
			{
				return _database.Rows(Name).Where(r => query == null || query.Match(r)).Select(FromRow).ToList();
			}
		}

		public T FirstOrDefault(JsonQuery query = null)
		{
			lock (_database.Lock)
			{
				JObject row = _database.Rows(Name).FirstOrDefault(r => query == null || query.Match(r));

				return row == null ? null : FromRow(row);
			}
		}

		public void Insert(T entry)
		{
			lock (_database.Lock)
			{
				_database.Change(Name, new JObject { ["op"] = "insert", ["row"] = ToRow(entry) });
			}
		}

		/// <summary>Replaces every row that matches <paramref name="query"/> by <paramref name="entry"/>; returns how many.</summary>
		public int Update(T entry, JsonQuery query)
		{
			lock (_database.Lock)
			{
				List<JObject> rows = _database.Rows(Name);
				int count = 0;

				for (int i = 0; i < rows.Count; i++)
				{
					if (query == null || query.Match(rows[i]))
					{
						_database.Change(Name, new JObject { ["op"] = "replace", ["at"] = i, ["row"] = ToRow(entry) });
						count++;
					}
				}

				return count;
			}
		}

		/// <summary>Updates the rows that match, or inserts <paramref name="entry"/> when none does.</summary>
		public void Upsert(T entry, JsonQuery query)
		{
			lock (_database.Lock)
			{
				if (Update(entry, query) == 0)
				{
					Insert(entry);
				}
			}
		}

		/// <summary>Removes every row that matches; returns how many.</summary>
		public int Remove(JsonQuery query)
		{
			lock (_database.Lock)
			{
				List<JObject> rows = _database.Rows(Name);
				int[] at = Enumerable.Range(0, rows.Count).Where(i => query == null || query.Match(rows[i])).ToArray();

				if (at.Length > 0)
				{
					_database.Change(Name, new JObject { ["op"] = "delete", ["at"] = new JArray(at) });
				}

				return at.Length;
			}
		}
	}
}
