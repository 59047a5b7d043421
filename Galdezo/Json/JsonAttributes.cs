using System;

namespace Galdezo.Json
{
	/// <summary>Which members of a type are written and read.</summary>
	public enum MemberSerialization
	{
		/// <summary>Public fields and properties, except those ignored.</summary>
		OptOut,
		/// <summary>Only members marked [JsonProperty], whatever their visibility.</summary>
		OptIn,
		/// <summary>All instance fields, whatever their visibility (no properties unless marked).</summary>
		Fields,
		/// <summary>All instance fields and all public properties.</summary>
		OfferEverything
	}

	/// <summary>When a member is left out of the written JSON.</summary>
	public enum IgnoreCondition
	{
		Default,
		Always,
		IfNull,
		IfDefault,
		IfNullOrEmpty
	}

	/// <summary>How values of type <see cref="object"/> (dictionary values, untyped fields) are read.</summary>
	public enum DictionaryFormat
	{
		/// <summary>Left as JSON tokens.</summary>
		Default,
		/// <summary>Objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;.</summary>
		StringObject,
		/// <summary>As StringObject, keys compared by name ignoring case.</summary>
		Name
	}

	/// <summary>How instances are created while reading.</summary>
	public enum CallConstructor
	{
		Default,
		/// <summary>Always the parameterless constructor, public or not.</summary>
		Always,
		/// <summary>The first declared constructor, its parameters filled from the JSON members of the same name.</summary>
		FirstConstructor
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false)]
	public sealed class JsonObjectAttribute : Attribute
	{
		public JsonObjectAttribute()
		{
		}

		public JsonObjectAttribute(MemberSerialization memberSerialization)
		{
			MemberSerialization = memberSerialization;
		}

		public MemberSerialization MemberSerialization { get; set; } = MemberSerialization.OptOut;
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
	public sealed class JsonPropertyAttribute : Attribute
	{
		public JsonPropertyAttribute()
		{
		}

		public JsonPropertyAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; set; }

		/// <summary>The member must be present when read.</summary>
		public bool Required { get; set; }

		public IgnoreCondition Ignore { get; set; } = IgnoreCondition.Default;
	}

	/// <summary>Serialization settings for types that carry no [JsonObject] of their own.</summary>
	public sealed class JsonObjectContract
	{
		public MemberSerialization MemberSerialization { get; set; } = MemberSerialization.OptOut;

		public DictionaryFormat DictionaryFormat { get; set; } = DictionaryFormat.Default;

		public CallConstructor CallConstructor { get; set; } = CallConstructor.Default;

		/// <summary>Types without a parameterless constructor are created empty and filled (rows of a JsonTable).</summary>
		internal bool CreateUninitialized { get; set; }

		internal string Key => (int)MemberSerialization + ":" + (int)DictionaryFormat + ":" + (int)CallConstructor + ":" + CreateUninitialized;
	}
}
