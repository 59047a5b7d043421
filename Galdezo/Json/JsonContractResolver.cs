/*
 * Builds Newtonsoft contracts under Galdezo's [JsonObject]/[JsonProperty] and one
 * JsonObjectContract. It chooses members by mode while walking up the type hierarchy, then
 * renames, requires or ignores each one per its attribute. It decides how instances are created,
 * and it routes untyped object values through PlainObjectConverter when a dictionary format is
 * set. JsonSerializer.Settings makes one resolver per contract key, so each resolver's contract
 * cache is shared by every call that uses that key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using N = Newtonsoft.Json;
using NS = Newtonsoft.Json.Serialization;

namespace Galdezo.Json
{
	/// <summary>Newtonsoft contract resolver that honours Galdezo's [JsonObject]/[JsonProperty] and a <see cref="JsonObjectContract"/>.</summary>
	internal sealed class JsonContractResolver : NS.DefaultContractResolver
	{
		/// <summary>
		/// Non-public members are included so that private fields, properties and constructors can
		/// be found.
		/// </summary>
		private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		private readonly JsonObjectContract _contract;

		internal JsonContractResolver(JsonObjectContract contract)
		{
			// A null contract means OptOut, Default dictionary format and Default construction.
			_contract = contract ?? new JsonObjectContract();
			// Only the Name format compares dictionary keys ignoring case; StringObject uses
			// ordinal keys.
			Plain = new PlainObjectConverter(_contract.DictionaryFormat == DictionaryFormat.Name ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
		}

		internal readonly PlainObjectConverter Plain;

		private MemberSerialization ModeOf(Type type)
		{
			JsonObjectAttribute attribute = type.GetCustomAttribute<JsonObjectAttribute>(true);

			// A [JsonObject] on the type or a base type wins over the contract's mode.
			return attribute != null ? attribute.MemberSerialization : _contract.MemberSerialization;
		}

		protected override List<MemberInfo> GetSerializableMembers(Type objectType)
		{
			MemberSerialization mode = ModeOf(objectType);
			List<MemberInfo> members = new List<MemberInfo>();
			HashSet<string> names = new HashSet<string>();

			// Walks from the derived type toward object. Because names.Add rejects a name already
			// seen, a derived member hides a base member of the same name. Within one type, fields
			// come before properties, so a field wins over a property with the same name.
			for (Type type = objectType; type != null && type != typeof(object); type = type.BaseType)
			{
				foreach (MemberInfo member in type.GetFields(Instance | BindingFlags.DeclaredOnly).Cast<MemberInfo>().Concat(type.GetProperties(Instance | BindingFlags.DeclaredOnly)))
				{
					if (Includes(member, mode) && names.Add(member.Name))
					{
						members.Add(member);
					}
				}
			}

			return members;
		}

		private static bool Includes(MemberInfo member, MemberSerialization mode)
		{
			JsonPropertyAttribute attribute = member.GetCustomAttribute<JsonPropertyAttribute>(true);
			FieldInfo field = member as FieldInfo;
			PropertyInfo property = member as PropertyInfo;

			// Indexers are never serialized, even when they are marked.
			if (property != null && property.GetIndexParameters().Length > 0)
			{
				return false;
			}

			// Either Galdezo's or Newtonsoft's [JsonProperty] includes a member in any mode,
			// whatever its visibility.
			if (attribute != null || member.IsDefined(typeof(N.JsonPropertyAttribute), true))
			{
				return true;
			}

			// Compiler-generated members such as auto-property backing fields are skipped, except
			// in Fields mode, where they stand in for their properties.
			if (member.IsDefined(typeof(CompilerGeneratedAttribute), false) && mode != MemberSerialization.Fields)
			{
				return false;
			}

			switch (mode)
			{
				case MemberSerialization.OptIn:
					return false;
				case MemberSerialization.Fields:
					return field != null;
				case MemberSerialization.OfferEverything:
					return field != null || (property.GetMethod?.IsPublic ?? false);
				default:
					// OptOut keeps public fields and properties with a public getter.
					return field != null ? field.IsPublic : (property.GetMethod?.IsPublic ?? false);
			}
		}

		protected override NS.JsonProperty CreateProperty(MemberInfo member, N.MemberSerialization memberSerialization)
		{
			NS.JsonProperty property = base.CreateProperty(member, memberSerialization);
			JsonPropertyAttribute attribute = member.GetCustomAttribute<JsonPropertyAttribute>(true);

			if (member is FieldInfo field)
			{
				// Fields are forced readable and writable so that private fields are both written
				// and read.
				property.Readable = true;
				property.Writable = true;

				if (field.IsInitOnly)
				{
					// Readonly fields get their values through a provider that reflects on the
					// FieldInfo.
					property.ValueProvider = new NS.ReflectionValueProvider(field);
				}

				// Backing field of an auto-property: named by its property.
				if (field.Name.StartsWith("<", StringComparison.Ordinal) && field.Name.IndexOf('>') > 1)
				{
					// For example, "<Name>k__BackingField" has '>' at index 5, so Substring(1, 4)
					// yields "Name". The IndexOf > 1 test requires at least one character between
					// the brackets.
					property.PropertyName = field.Name.Substring(1, field.Name.IndexOf('>') - 1);
				}
			}
			else if (member is PropertyInfo info)
			{
				// Getter and setter count regardless of their visibility.
				property.Readable = info.GetMethod != null;
				property.Writable = info.SetMethod != null;
			}

			if (attribute == null)
			{
				return property;
			}

			// An empty or null Name keeps the name already chosen, including a backing field's
			// property name.
			if (!string.IsNullOrEmpty(attribute.Name))
			{
				property.PropertyName = attribute.Name;
			}

			if (attribute.Required)
			{
				// AllowNull means the member must be present in the JSON but may be null.
				property.Required = N.Required.AllowNull;
			}

			switch (attribute.Ignore)
			{
				case IgnoreCondition.Always:
					property.Ignored = true;
					break;
				case IgnoreCondition.IfNull:
					property.NullValueHandling = N.NullValueHandling.Ignore;
					break;
				case IgnoreCondition.IfDefault:
					property.DefaultValueHandling = N.DefaultValueHandling.Ignore;
					break;
				case IgnoreCondition.IfNullOrEmpty:
					// The provider is captured after any readonly-field replacement above.
					NS.IValueProvider provider = property.ValueProvider;
					property.ShouldSerialize = target => !IsNullOrEmpty(provider.GetValue(target));
					break;
			}

			return property;
		}

		/// <summary>
		/// Strings are empty by length, collections by Count, and other sequences when they yield
		/// no first item. Anything else, such as 0, counts as not empty.
		/// </summary>
		private static bool IsNullOrEmpty(object value)
		{
			switch (value)
			{
				case null:
					return true;
				case string text:
					return text.Length == 0;
				case ICollection collection:
					return collection.Count == 0;
				case IEnumerable sequence:
					return !sequence.GetEnumerator().MoveNext();
				default:
					return false;
			}
		}

		protected override NS.JsonObjectContract CreateObjectContract(Type objectType)
		{
			NS.JsonObjectContract contract = base.CreateObjectContract(objectType);

			// Abstract types, interfaces and types with Galdezo's [JsonObject] keep Newtonsoft's
			// own creation; the contract's creation settings apply only to the other types.
			if (objectType.IsAbstract || objectType.IsInterface || objectType.GetCustomAttribute<JsonObjectAttribute>(true) != null)
			{
				return contract;
			}

			if (_contract.CreateUninitialized && objectType.GetConstructor(Instance, null, Type.EmptyTypes, null) == null && !objectType.IsValueType)
			{
				// GetUninitializedObject runs no constructor and no field initializers, so members
				// missing from the JSON stay at their type's default.
				contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
				contract.DefaultCreatorNonPublic = false;
			}

			// This runs after the uninitialized creator, so Always or FirstConstructor can replace
			// it.
			switch (_contract.CallConstructor)
			{
				case CallConstructor.Always:
					ConstructorInfo empty = objectType.GetConstructor(Instance, null, Type.EmptyTypes, null);

					if (empty != null)
					{
						contract.DefaultCreator = () => empty.Invoke(null);
						contract.DefaultCreatorNonPublic = false;
					}
					break;
				case CallConstructor.FirstConstructor:
					// The first constructor is taken as reflection returns it, public or not.
					ConstructorInfo first = objectType.GetConstructors(Instance).FirstOrDefault();

					if (first != null && first.GetParameters().Length == 0)
					{
						contract.DefaultCreator = () => first.Invoke(null);
						contract.DefaultCreatorNonPublic = false;
					}
					else if (first != null)
					{
						// Parameters are built by the base resolver from the constructor's
						// parameters and the contract's properties, and are passed in order to
						// Invoke.
						contract.OverrideCreator = args => first.Invoke(args);
						contract.CreatorParameters.Clear();

						foreach (NS.JsonProperty parameter in CreateConstructorParameters(first, contract.Properties))
						{
							contract.CreatorParameters.Add(parameter);
						}
					}
					break;
			}

			return contract;
		}

		protected override NS.JsonContract CreateContract(Type objectType)
		{
			NS.JsonContract contract = base.CreateContract(objectType);

			// Applies only where the declared type is exactly object.
			if (objectType == typeof(object) && _contract.DictionaryFormat != DictionaryFormat.Default)
			{
				contract.Converter = Plain;
			}

			return contract;
		}

		protected override NS.JsonDictionaryContract CreateDictionaryContract(Type objectType)
		{
			NS.JsonDictionaryContract contract = base.CreateDictionaryContract(objectType);

			// Applies only to dictionaries whose values are declared as object.
			if (_contract.DictionaryFormat != DictionaryFormat.Default && contract.DictionaryValueType == typeof(object))
			{
				contract.ItemConverter = Plain;
			}

			return contract;
		}

		/// <summary>Reads untyped JSON as Dictionary&lt;string, object&gt; / List&lt;object&gt; / primitives.</summary>
		internal sealed class PlainObjectConverter : N.JsonConverter
		{
			private readonly StringComparer _keys;

			internal PlainObjectConverter(StringComparer keys)
			{
				_keys = keys;
			}

			/// <summary>
			/// Because CanWrite is false, writing uses normal serialization and WriteJson is never
			/// reached.
			/// </summary>
			public override bool CanWrite => false;

			public override bool CanConvert(Type objectType) => objectType == typeof(object);

			public override object ReadJson(N.JsonReader reader, Type objectType, object existingValue, N.JsonSerializer serializer)
			{
				return ToPlain(JToken.ReadFrom(reader));
			}

			public override void WriteJson(N.JsonWriter writer, object value, N.JsonSerializer serializer)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Converts recursively. For example, {"a":[1,"x"]} becomes a Dictionary whose "a"
			/// entry is a List holding 1 and "x". A JSON null becomes null.
			/// </summary>
			internal object ToPlain(JToken token)
			{
				switch (token)
				{
					case JObject obj:
						Dictionary<string, object> dictionary = new Dictionary<string, object>(_keys);

						foreach (JProperty property in obj.Properties())
						{
							dictionary[property.Name] = ToPlain(property.Value);
						}

						return dictionary;
					case JArray array:
						return array.Select(ToPlain).ToList();
					case JValue value:
						return value.Value;
					default:
						// Any other token kind becomes its text.
						return token?.ToString();
				}
			}
		}
	}
}
