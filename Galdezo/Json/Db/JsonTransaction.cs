using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Galdezo.Json.Db
{
	/// <summary>A unit of changes to a <see cref="JsonDatabase"/>: kept when disposed, undone by <see cref="Rollback"/>.</summary>
	public sealed class JsonTransaction : IDisposable
	{
		private readonly JsonDatabase _database;
		private readonly JsonTransaction _outer;
		private readonly bool _exclusive;
		private readonly Dictionary<string, List<JObject>> _before = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);

		internal JsonTransaction(JsonDatabase database, JsonTransaction outer, bool exclusive)
		{
			_database = database;
			_outer = outer;
			_exclusive = exclusive;
		}

		internal bool Ended { get; private set; }

		/// <summary>Remembers a table as it was before this transaction first changes it.</summary>
		internal void Touch(string name, List<JObject> rows)
		{
			if (!Ended && !_before.ContainsKey(name))
			{
				_before[name] = new List<JObject>(rows);
			}
		}

		/// <summary>Undoes every change made since the (outermost) transaction began.</summary>
		public void Rollback()
		{
			if (_outer != null)
			{
				_outer.Rollback();
				return;
			}

			lock (_database.Lock)
			{
				if (Ended)
				{
					return;
				}

				Ended = true;

				foreach (KeyValuePair<string, List<JObject>> table in _before)
				{
					_database.Reset(table.Key, table.Value);
				}

				_before.Clear();
			}
		}

		public void Dispose()
		{
			if (_outer == null)
			{
				Ended = true;
				_database.EndTransaction(this);
			}

			if (_exclusive && Monitor.IsEntered(_database.Lock))
			{
				Monitor.Exit(_database.Lock);
			}
		}
	}
}
