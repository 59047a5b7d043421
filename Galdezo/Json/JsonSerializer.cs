/*
 * These are the static JSON entry points. Each one resolves cached Newtonsoft settings from a
 * JsonObjectContract's Key, so contracts with equal settings share one settings object and one
 * JsonContractResolver. Text is handled through JsonConvert, while tokens and plain objects go
 * through a serializer created from the same settings.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using N = Newtonsoft.Json;

namespace Galdezo.Json
{
	/// <summary>Galdezo's JSON entry points: Newtonsoft.Json with the Galdezo attributes and contracts.</summary>
	public static class JsonSerializer
	{
		/// <summary>
		/// Passing false to UTF8Encoding means no byte-order mark is written.
		/// </summary>
		private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
		private static readonly ConcurrentDictionary<string, N.JsonSerializerSettings> _settings = new ConcurrentDictionary<string, N.JsonSerializerSettings>();

		internal static N.JsonSerializerSettings Settings(JsonObjectContract contract)
		{
			// The defaults' key is "0:0:0:False"; an OptIn contract with the Name format gives
			// "1:2:0:False".
			contract = contract ?? new JsonObjectContract();

			// Under contention GetOrAdd may run the factory more than once, but only one settings
			// object is kept for each key.
			return _settings.GetOrAdd(contract.Key, _ =>
			{
				// Unknown JSON members are skipped, date-like strings are read as DateTime, and
				// reference loops are skipped when writing. With CallConstructor.Always,
				// non-public default constructors are allowed.
				N.JsonSerializerSettings settings = new N.JsonSerializerSettings
				{
					ContractResolver = new JsonContractResolver(contract),
					DateParseHandling = N.DateParseHandling.DateTime,
					MissingMemberHandling = N.MissingMemberHandling.Ignore,
					ConstructorHandling = contract.CallConstructor == CallConstructor.Always ? N.ConstructorHandling.AllowNonPublicDefaultConstructor : N.ConstructorHandling.Default,
					ReferenceLoopHandling = N.ReferenceLoopHandling.Ignore
				};

				settings.Converters.Add(new CanonicalEnumConverter());

				return settings;
			});
		}

		/// <summary>
		/// A new serializer is made on each call, but it shares the cached settings and resolver.
		/// </summary>
		internal static N.JsonSerializer Serializer(JsonObjectContract contract) => N.JsonSerializer.Create(Settings(contract));

		/// <summary>Builds (and caches) the contract of <paramref name="type"/> ahead of its first use; with <paramref name="members"/> also those of its members' types.</summary>
		public static void Optimize(Type type, bool members)
		{
			Optimize(type, members, null);
		}

		public static void Optimize(Type type, bool members, JsonObjectContract contract)
		{
			N.Serialization.IContractResolver resolver = Settings(contract).ContractResolver;
			// Resolving stores the contract in the resolver's cache for later calls with the same
			// contract key.
			N.Serialization.JsonContract resolved = resolver.ResolveContract(type);

			if (members && resolved is N.Serialization.JsonObjectContract objectContract)
			{
				foreach (N.Serialization.JsonProperty property in objectContract.Properties)
				{
					// Member types are resolved one level deep only, skipping references back to
					// the type itself.
					if (property.PropertyType != null && property.PropertyType != type)
					{
						resolver.ResolveContract(property.PropertyType);
					}
				}
			}
		}

		public static string ToString(object value)
		{
			return ToString(value, null);
		}

		public static string ToString(object value, JsonObjectContract contract)
		{
			return N.JsonConvert.SerializeObject(value, Settings(contract));
		}

		public static object FromString(Type type, string json, JsonObjectContract contract = null)
		{
			// Null or empty text gives null, even when a value type is requested.
			if (string.IsNullOrEmpty(json))
			{
				return null;
			}

			return N.JsonConvert.DeserializeObject(json, type, Settings(contract));
		}

		/// <summary>Reads <paramref name="data"/> (JSON text, a parsed JSON token, or any object of another shape) as <paramref name="type"/>.</summary>
		public static object FromJSON(Type type, object data, JsonObjectContract contract = null)
		{
			switch (data)
			{
				case null:
					return null;
				case string json:
					return FromString(type, json, contract);
				case JToken token:
					return token.ToObject(type, Serializer(contract));
				default:
					// An object that already has the requested type is returned as is, not
					// converted.
					if (type.IsInstanceOfType(data))
					{
						return data;
					}

					// Any other object makes a round trip through a JSON token.
					return JToken.FromObject(data, Serializer(contract)).ToObject(type, Serializer(contract));
			}
		}

		/// <summary>Writes <paramref name="value"/> (as <paramref name="type"/>) to plain objects: Dictionary&lt;string, object&gt;, List&lt;object&gt; and primitives.</summary>
		public static object ToObject(Type type, object value, JsonObjectContract contract = null)
		{
			if (value == null)
			{
				return null;
			}

			N.JsonSerializer serializer = Serializer(contract);
			JTokenWriter writer = new JTokenWriter();

			serializer.Serialize(writer, value, type);

			// The cast holds because Settings always installs a JsonContractResolver; Plain then
			// applies that contract's key comparison.
			return ((JsonContractResolver)serializer.ContractResolver).Plain.ToPlain(writer.Token);
		}

		public static async Task ToStreamAsync(object value, Stream stream, JsonObjectContract contract = null)
		{
			// The whole text is built in memory first; the stream is flushed but left open.
			byte[] data = Utf8.GetBytes(ToString(value, contract));

			await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
			await stream.FlushAsync().ConfigureAwait(false);
		}
	}
}
