/*
 * Checks attribute-driven serialization. Under OptIn only JsonProperty members are written, each
 * Ignore condition drops its member on that condition, and Required rejects input that lacks the
 * member. Enum aliases read and write as one value. A contract with Fields and FirstConstructor
 * builds a type lacking a parameterless constructor and turns objects into plain dictionaries and
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Json;
using Galdezo.Logger;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests.Shared
{
	public class JsonSerializerTests
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class OptInMessage
		{
			[JsonProperty(Required = true)]
			internal Guid id;

			[JsonProperty(Ignore = IgnoreCondition.Always)]
			internal string secret;

			[JsonProperty(Ignore = IgnoreCondition.IfNull)]
			internal string note;

			[JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
			internal List<int> items = new List<int>();

			[JsonProperty(Ignore = IgnoreCondition.IfDefault)]
			internal bool flag;

			[JsonProperty("lvl")]
			internal LogLevel level = LogLevel.Info;

			/// <summary>
			/// Public but unmarked, so OptIn leaves it out.
			/// </summary>
			public string notMarked = "x";
		}

		private class Argument
		{
			private readonly int count;
			private readonly string name;

			public Argument(int count, string name)
			{
				this.count = count;
				this.name = name;
			}

			/// <summary>
			/// Joins name and count so one string checks both fields: "abc" and 7 give "abc7".
			/// </summary>
			public override string ToString() => name + count;
		}

		[Fact]
		public void OptInWritesOnlyMarkedMembersAndHonoursIgnore()
		{
			Guid id = Guid.NewGuid();
			JObject json = JObject.Parse(JsonSerializer.ToString(new OptInMessage { id = id, secret = "s" }));

			// With only id and secret set, secret is always ignored, note is null, items is empty
			// and flag is false, leaving id and lvl.
			Assert.Equal(new[] { "id", "lvl" }, json.Properties().Select(x => x.Name).ToArray());
			// Info shares its value with Information, so the default is written under that name.
			Assert.Equal("Information", (string)json["lvl"]);

			json = JObject.Parse(JsonSerializer.ToString(new OptInMessage { id = id, note = "n", items = new List<int> { 1 }, flag = true }));

			Assert.Equal("n", (string)json["note"]);
			Assert.Equal(1, (int)json["items"][0]);
			Assert.True((bool)json["flag"]);
		}

		[Fact]
		public void RequiredMemberMustBePresentAndIgnoredMemberIsNotRead()
		{
			Assert.ThrowsAny<Exception>(() => JsonSerializer.FromString(typeof(OptInMessage), "{\"note\":\"n\"}"));

			// The input's secret is not read, and "Warn" becomes Warning, the same value.
			OptInMessage message = (OptInMessage)JsonSerializer.FromString(typeof(OptInMessage), "{\"id\":\"" + Guid.Empty + "\",\"secret\":\"s\",\"lvl\":\"Warn\"}");

			Assert.Null(message.secret);
			Assert.Equal(LogLevel.Warning, message.level);
		}

		[Fact]
		public void ContractFieldsAndFirstConstructor()
		{
			JsonObjectContract contract = new JsonObjectContract { DictionaryFormat = DictionaryFormat.StringObject, MemberSerialization = MemberSerialization.Fields, CallConstructor = CallConstructor.FirstConstructor };

			Assert.Equal("abc7", JsonSerializer.FromString(typeof(Argument), "{\"count\":7,\"name\":\"abc\"}", contract).ToString());

			Dictionary<string, object> plain = (Dictionary<string, object>)JsonSerializer.ToObject(typeof(Argument), new Argument(2, "z"), contract);

			// count may come back as another integer type, hence Convert.ToInt32.
			Assert.Equal(2, Convert.ToInt32(plain["count"]));
			Assert.Equal("z", plain["name"]);

			Dictionary<string, object> nested = (Dictionary<string, object>)JsonSerializer.FromString(typeof(Dictionary<string, object>), "{\"a\":{\"b\":[1,2]}}", contract);

			Assert.IsType<List<object>>(((Dictionary<string, object>)nested["a"])["b"]);
		}
	}
}
