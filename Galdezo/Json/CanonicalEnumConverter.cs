using System;
using System.Collections.Concurrent;
using System.Reflection;
using Newtonsoft.Json.Converters;
using N = Newtonsoft.Json;

namespace Galdezo.Json
{
	/// <summary>Writes an enum value by its first declared name (aliases declared after the canonical member are only read).</summary>
	public sealed class CanonicalEnumConverter : StringEnumConverter
	{
		private static readonly ConcurrentDictionary<Type, FieldInfo[]> Fields = new ConcurrentDictionary<Type, FieldInfo[]>();

		public override void WriteJson(N.JsonWriter writer, object value, N.JsonSerializer serializer)
		{
			if (value != null)
			{
				Type type = value.GetType();

				foreach (FieldInfo field in Fields.GetOrAdd(type, t => t.GetFields(BindingFlags.Public | BindingFlags.Static)))
				{
					if (Equals(field.GetValue(null), value))
					{
						writer.WriteValue(field.Name);
						return;
					}
				}
			}

			base.WriteJson(writer, value, serializer);
		}
	}
}
