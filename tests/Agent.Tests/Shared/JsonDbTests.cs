/*
 * Covers the JSON table store in two parts. One is JsonQuery predicates matched against JObject
 * rows. The other is a JsonDatabase folder written through one instance and read back through
 * fresh instances on the same directory, across rollback, committed removal, journal truncation
 * and a partly written last journal line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galdezo.Json.Db;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests.Shared
{
	public class JsonDbTests
	{
		public class Entry
		{
			public Guid zoneId;
			public string identity;
			public int count;
		}

		private static JObject Row(object value) => JObject.FromObject(value);

		[Fact]
		public void QueryMatching()
		{
			Guid zone = Guid.NewGuid();
			JObject row = Row(new { zoneId = zone, identity = "Alice", packageId = 3 });

			Assert.True(JsonQuery.Equal("zoneId", zone).Match(row));
			// A Guid also matches its string form; the next lines show that string matching
			// ignores case and that a null value matches a missing property.
			Assert.True(JsonQuery.Equal("zoneId", zone.ToString()).Match(row));
			Assert.True(JsonQuery.Equal("identity", "alice").Match(row));
			Assert.False(JsonQuery.Equal("identity", "bob").Match(row));
			Assert.True(JsonQuery.Equal("missing", null).Match(row));
			// The trailing null among the values makes a missing property match too.
			Assert.True(JsonQuery.Contains("zoneId", zone, null).Match(row));
			Assert.True(JsonQuery.Contains("missing", zone, null).Match(row));
			Assert.False(JsonQuery.Contains("zoneId", Guid.NewGuid(), null).Match(row));
			Assert.True(JsonQuery.NotContains("packageId", new List<int> { 1, 2 }).Match(row));
			Assert.False(JsonQuery.NotContains("packageId", new List<int> { 3 }).Match(row));
			Assert.True(JsonQuery.And(JsonQuery.Equal("packageId", 3), JsonQuery.Equal("identity", "Alice")).Match(row));
			Assert.False(JsonQuery.And(JsonQuery.Equal("packageId", 3), JsonQuery.Equal("identity", "x")).Match(row));
		}

		[Fact]
		public void TableUpsertRollbackAndJournal()
		{
			string dir = Path.Combine(Path.GetTempPath(), "galdezo-db-" + Guid.NewGuid().ToString("N"));
			JsonDatabase db = new JsonDatabase(dir);
			JsonTable<Entry> table = db.Table<Entry>("entries");
			Guid zone = Guid.NewGuid();

			// Upsert replaces the row its query finds, so the second call leaves one "a" row with
			// count 2.
			table.Upsert(new Entry { zoneId = zone, identity = "a", count = 1 }, JsonQuery.Equal("identity", "a"));
			table.Upsert(new Entry { zoneId = zone, identity = "a", count = 2 }, JsonQuery.Equal("identity", "a"));
			table.Insert(new Entry { zoneId = zone, identity = "b", count = 5 });

			Assert.Equal(2, table.FirstOrDefault(JsonQuery.Equal("identity", "a")).count);
			Assert.Equal(2, table.Query(JsonQuery.Equal("zoneId", zone)).Count());

			using (JsonTransaction transaction = db.BeginTransaction(true))
			{
				// NotContains with a name no row has matches every row, so the table is empty
				// until Rollback restores both rows.
				table.Remove(JsonQuery.NotContains("identity", new[] { "none" }));
				Assert.Empty(table.Query());
				transaction.Rollback();
			}

			Assert.Equal(2, table.Query().Count());

			// Disposing without Rollback keeps the removal; a new instance on the folder sees one
			// row.
			using (db.BeginTransaction(true))
			{
				table.Remove(JsonQuery.Equal("identity", "b"));
			}

			Assert.Single(new JsonDatabase(dir).Table<Entry>("entries").Query());

			// Even after the journal is emptied, the remaining row still loads with count 2.
			db.TruncateJournal();

			Assert.Equal(0, new FileInfo(Path.Combine(dir, "journal.jsonl")).Length);
			Assert.Equal(2, new JsonDatabase(dir).Table<Entry>("entries").FirstOrDefault().count);

			// A torn last line (crash while appending): the changes made after the restart still load.
			File.AppendAllText(Path.Combine(dir, "journal.jsonl"), "{\"op\":\"ins");
			new JsonDatabase(dir).Table<Entry>("entries").Insert(new Entry { zoneId = zone, identity = "c", count = 3 });
			Assert.Equal(3, new JsonDatabase(dir).Table<Entry>("entries").FirstOrDefault(JsonQuery.Equal("identity", "c"))?.count);
		}
	}
}
