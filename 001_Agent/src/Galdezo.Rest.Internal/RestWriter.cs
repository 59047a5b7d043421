/*
 * Turns values into the REST API's JSON bodies and binds operation arguments from requests. ToJson
 * picks the outer shape of a body and hands the value to WriteValue, which recurses by kind.
 * WriteObject writes the [RestProperty] members of a resource, skips navigation members, and adds
 * "@" annotations when metadata is requested. Bind fills each method parameter from the JSON body
 * first, then from the query string (converted by FromQuery), then from a default, and converts
 * through the shared Serializer. Bad or missing values become RestBadRequestException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Galdezo.Agent;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Galdezo.Rest.Internal
{
    /// <summary>The wire format of the agent's REST API: entities, collections and values as JSON, parameters from JSON.</summary>
    internal static class RestWriter
    {
        /// <summary>
        /// With this setting, Bind's token conversion reads enums by name and treats dates as UTC.
        /// </summary>
        internal static readonly Newtonsoft.Json.JsonSerializer Serializer = Newtonsoft.Json.JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        });

        /// <summary>
        /// Instance members only; static properties and methods are never exposed.
        /// </summary>
        private const BindingFlags Public = BindingFlags.Instance | BindingFlags.Public;

        /// <summary>[RestProperty] members of a type, by name (case-insensitive).</summary>
        internal static PropertyInfo FindProperty(Type type, string name)
        {
            return Properties(type).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The [RestOperation] method of a type, by name (case-insensitive).</summary>
        internal static MethodInfo FindOperation(Type type, string name)
        {
            // When several overloads share a name, whichever GetMethods lists first is used.
            return type.GetMethods(Public).FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && m.IsDefined(typeof(RestOperationAttribute), true));
        }

        internal static IEnumerable<PropertyInfo> Properties(Type type)
        {
            HashSet<string> names = new HashSet<string>();
            // Indexers are excluded, and a name that GetProperties lists more than once (e.g.
            // hidden with new) is yielded only once.
            foreach (PropertyInfo property in type.GetProperties(Public))
                if (property.IsDefined(typeof(RestPropertyAttribute), true) && property.GetIndexParameters().Length == 0 && names.Add(property.Name))
                    yield return property;
        }

        /// <summary>A property whose value is an entity or a collection is a path segment, not a JSON field.</summary>
        internal static bool IsNavigation(Type type)
        {
            return typeof(IRestEntity).IsAssignableFrom(type) || typeof(IEntityCollection).IsAssignableFrom(type);
        }

        private static bool IsResource(Type type)
        {
            // A type is written as a JSON object if it carries [RestResource] or implements
            // IRestEntity.
            return type.IsDefined(typeof(RestResourceAttribute), true) || typeof(IRestEntity).IsAssignableFrom(type);
        }

        /// <summary>A response body: an entity/resource as an object, a collection or sequence as {"value": [...]}, any other value as {"value": x}.</summary>
        internal static byte[] ToJson(RestRequestContext request, object value)
        {
            using (StringWriter text = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (JsonTextWriter writer = new JsonTextWriter(text))
                {
                    if (value is IEntityCollection collection)
                        value = collection.List(request.Session as ZoneContext);
                    // Resources and dictionaries are written bare; everything else is wrapped,
                    // e.g. 5 gives {"value":5}, a list gives {"value":[...]} and null gives
                    // {"value":null}.
                    if (value != null && (IsResource(value.GetType()) || value is IDictionary))
                        WriteValue(writer, request, value);
                    else
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("value");
                        WriteValue(writer, request, value);
                        writer.WriteEndObject();
                    }
                }
                // Encoding.UTF8.GetBytes writes no byte order mark.
                return Encoding.UTF8.GetBytes(text.ToString());
            }
        }

        /// <summary>An error body: {"code": ..., "message": ...}, the same keys as a failed task's result.</summary>
        internal static byte[] ToError(string code, string message)
        {
            // JObject escapes the message text; Formatting.None keeps the body on one line.
            JObject error = new JObject { ["code"] = code, ["message"] = message };
            return Encoding.UTF8.GetBytes(error.ToString(Formatting.None));
        }

        private static void WriteValue(JsonWriter writer, RestRequestContext request, object value)
        {
            if (value == null)
                writer.WriteNull();
            else if (value is Enum)
                writer.WriteValue(value.ToString());
            else if (value is string || value is Guid || value is DateTime || value is DateTimeOffset || value is TimeSpan || value is Uri || value.GetType().IsPrimitive || value is decimal)
                writer.WriteValue(value);
            else if (value is JToken token)
                token.WriteTo(writer);
            else if (IsResource(value.GetType()))
                WriteObject(writer, request, value);
            else if (value is IDictionary dictionary)
            {
                writer.WriteStartObject();
                foreach (DictionaryEntry entry in dictionary)
                {
                    // Keys become invariant-culture text, e.g. the int 1 becomes "1" and a Guid
                    // key its standard string.
                    writer.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    WriteValue(writer, request, entry.Value);
                }
                writer.WriteEndObject();
            }
            else if (value is IEnumerable sequence && !(value is byte[]))
            {
                writer.WriteStartArray();
                foreach (object item in sequence)
                    WriteValue(writer, request, item);
                writer.WriteEndArray();
            }
            else
                writer.WriteRawValue(Galdezo.Json.JsonSerializer.ToString(value));
        }

        private static void WriteObject(JsonWriter writer, RestRequestContext request, object value)
        {
            writer.WriteStartObject();
            foreach (PropertyInfo property in Properties(value.GetType()))
            {
                // Navigation members are left out of the body; they are reached as path segments
                // instead.
                if (IsNavigation(property.PropertyType))
                    continue;
                writer.WritePropertyName(property.Name);
                WriteValue(writer, request, property.GetValue(value));
            }
            // Annotations are written only when metadata is not None; an annotation named x is
            // written as "@x", and a null annotation list counts as empty.
            if (value is IRestEntity entity && request.Metadata != ODataMetadataLevel.None)
                foreach (IRestAnnotation annotation in entity.GetAnnotations(request) ?? Enumerable.Empty<IRestAnnotation>())
                {
                    writer.WritePropertyName("@" + annotation.Name);
                    WriteValue(writer, request, annotation.Value);
                }
            writer.WriteEndObject();
        }

        /// <summary>Binds an operation's parameters from the request's JSON body and query; a value of the wrong type is a 400.</summary>
        internal static object[] Bind(MethodInfo method, RestRequestContext request, JObject body, IDictionary<string, List<string>> query)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                Type type = parameter.ParameterType;
                // A RestRequestContext parameter receives the request itself and is never read
                // from input.
                if (type == typeof(RestRequestContext))
                {
                    args[i] = request;
                    continue;
                }
                // The body is matched ignoring case and takes precedence over a query value of the
                // same name.
                JToken token = body?.GetValue(parameter.Name, StringComparison.OrdinalIgnoreCase);
                if (token == null && query != null)
                {
                    List<string> values = query.FirstOrDefault(q => string.Equals(q.Key, parameter.Name, StringComparison.OrdinalIgnoreCase)).Value;
                    if (values != null)
                        token = FromQuery(type, values);
                }
                if (token == null)
                {
                    // A missing value uses the parameter's default, then an empty array for
                    // params, and otherwise gives a 400.
                    if (parameter.HasDefaultValue)
                        args[i] = parameter.DefaultValue;
                    else if (type.IsArray && parameter.IsDefined(typeof(ParamArrayAttribute), false))
                        args[i] = Array.CreateInstance(type.GetElementType(), 0);
                    else
                        throw new RestBadRequestException(string.Format("The parameter '{0}' is missing.", parameter.Name));
                    continue;
                }
                try
                {
                    // An explicit JSON null binds as null; other tokens are converted with
                    // Serializer, and a conversion failure becomes a 400 naming the expected type.
                    args[i] = token.Type == JTokenType.Null ? null : token.ToObject(type, Serializer);
                }
                catch (Exception e)
                {
                    throw new RestBadRequestException(string.Format("The value of the parameter '{0}' is not a valid {1}: {2}", parameter.Name, type.Name, e.Message));
                }
                // Null is rejected for non-nullable value types, e.g. null for int gives a 400,
                // while int? accepts it.
                if (args[i] == null && type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                    throw new RestBadRequestException(string.Format("The parameter '{0}' cannot be null.", parameter.Name));
            }
            return args;
        }

        private static JToken FromQuery(Type type, List<string> values)
        {
            if (type.IsArray || (type != typeof(string) && typeof(IList).IsAssignableFrom(type)))
            {
                // For arrays and lists, a single value starting with '[' is parsed as JSON;
                // otherwise each value is split on commas, e.g. ?ids=a,b&ids=c gives
                // ["a","b","c"].
                if (values.Count == 1 && values[0].StartsWith("["))
                    return Parse(values[0]);
                return new JArray(values.SelectMany(v => v.Split(',')).Select(v => new JValue(v)));
            }
            // Strings, Guids and enums take the first value verbatim, so "123" stays text; other
            // types are parsed as JSON, e.g. "42" gives 42 and "true" gives true.
            if (type == typeof(string) || type == typeof(Guid) || type.IsEnum)
                return new JValue(values[0]);
            return Parse(values[0]);
        }

        private static JToken Parse(string value)
        {
            try
            {
                return JToken.Parse(value);
            }
            catch (JsonException)
            {
                // Text that is not valid JSON is kept as a string token, and ToObject in Bind then
                // converts it or reports a 400.
                return new JValue(value);
            }
        }
    }
}
