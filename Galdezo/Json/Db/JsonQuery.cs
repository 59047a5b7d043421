using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Galdezo.Json.Db
{
	/// <summary>A condition on the JSON members (columns) of a row.</summary>
	public abstract class JsonQuery
	{
		public abstract bool Match(JObject row);

		/// <summary>All conditions hold.</summary>
		public static JsonQuery And(params JsonQuery[] queries)
		{
			return new Predicate(row => queries.All(q => q == null || q.Match(row)));
		}

		/// <summary>The column equals <paramref name="value"/> (a missing column equals null).</summary>
		public static JsonQuery Equal(string column, object value)
		{
			string expected = Canonical(value);

			return new Predicate(row => Canonical(row[column]) == expected);
		}

		/// <summary>The column equals one of <paramref name="values"/> (a single enumerable argument is the list).</summary>
		public static JsonQuery Contains(string column, params object[] values)
		{
			HashSet<string> set = Set(values);

			return new Predicate(row => set.Contains(Canonical(row[column])));
		}

		/// <summary>The column equals none of <paramref name="values"/>.</summary>
		public static JsonQuery NotContains(string column, IEnumerable values)
		{
			HashSet<string> set = Set(values);

			return new Predicate(row => !set.Contains(Canonical(row[column])));
		}

		private static HashSet<string> Set(IEnumerable values)
		{
			if (values is object[] array && array.Length == 1 && array[0] is IEnumerable inner && !(array[0] is string))
			{
				values = inner;
			}

			HashSet<string> set = new HashSet<string>();

			foreach (object value in values ?? new object[] { null })
			{
				set.Add(Canonical(value));
			}

			return set;
		}

		/// <summary>One text per JSON value, so that a Guid and its string, or an enum and its name, compare equal.</summary>
		internal static string Canonical(object value)
		{
			JToken token = value as JToken ?? (value == null ? null : JToken.Parse(JsonSerializer.ToString(value)));

			if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
			{
				return null;
			}

			if (token is JValue scalar && scalar.Value != null && !(scalar.Value is string))
			{
				token = JToken.Parse(JsonSerializer.ToString(scalar.Value));
			}

			return token.Type == JTokenType.String ? "s" + ((string)token).ToLowerInvariant() : token.ToString(Newtonsoft.Json.Formatting.None);
		}

		private sealed class Predicate : JsonQuery
		{
			private readonly Func<JObject, bool> _match;

			internal Predicate(Func<JObject, bool> match)
			{
				_match = match;
			}

			public override bool Match(JObject row) => _match(row);
		}
	}
}
