// Stand-in for Newtonsoft.Json.Schema, written for this project (the real package may not be used).
// It implements only the members the project calls and hands validation to NJsonSchema.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Newtonsoft.Json.Schema
{
    /// <summary>
    /// A JSON schema. Keeps the schema JSON exactly as read (written back unchanged by Json.NET and
    /// <see cref="ToString"/>) and an NJsonSchema model of it that does the validating.
    /// </summary>
    [JsonConverter(typeof(JSchemaConverter))]
    public sealed class JSchema
    {
        /// <summary>Base URI used for <see cref="ValidationError.SchemaId"/> when the root schema has no absolute $id.</summary>
        internal static readonly Uri DefaultBaseUri = new Uri("urn:schema");

        private static readonly HashSet<string> TypeNames =
            new HashSet<string> { "string", "number", "integer", "boolean", "object", "array", "null" };

        private readonly JToken _json;
        private readonly JSchema _root;
        private readonly ConcurrentDictionary<NJsonSchema.JsonSchema, string> _pointers;

        /// <summary>
        /// The constructor is private, so a JSchema comes only from Parse or from Json.NET
        /// deserialization through JSchemaConverter. The library's JSchema instead has a public
        /// constructor and settable members for building a schema in code.
        /// </summary>
        private JSchema(JToken json, NJsonSchema.JsonSchema model, JSchema root)
        {
            _json = json;
            Model = model;
            _root = root ?? this;
            if (root == null)
            {
                _pointers = new ConcurrentDictionary<NJsonSchema.JsonSchema, string>(ReferenceComparer.Instance);
                var id = (string)((json as JObject)?["$id"] ?? (json as JObject)?["id"]);
                BaseUri = id != null && Uri.TryCreate(id, UriKind.Absolute, out var uri)
                    ? new Uri(uri.GetLeftPart(UriPartial.Query))
                    : DefaultBaseUri;
            }

            var properties = new Dictionary<string, JSchema>();
            if (json is JObject obj && obj["properties"] is JObject props)
            {
                foreach (var p in props.Properties())
                {
                    NJsonSchema.JsonSchemaProperty sub = null;
                    model?.Properties.TryGetValue(p.Name, out sub);
                    properties[p.Name] = new JSchema(p.Value, sub, _root);
                }
            }
            // Properties is wrapped read-only, so Add or Remove throws NotSupportedException,
            // whereas the library's dictionary can be edited to change the schema. Validation
            // never reads this dictionary; it runs on Model, which was built once from the schema
            // text.
            Properties = new ReadOnlyDictionary<string, JSchema>(properties);

            var required = (json as JObject)?["required"] as JArray;
            // Required is read-only too, so adding a name throws NotSupportedException, where the
            // library's list can be edited. It is a copy of the "required" array taken when the
            // schema is read, so it has no effect on validation.
            Required = new ReadOnlyCollection<string>(required?.Select(t => (string)t).ToList() ?? new List<string>());
        }

        /// <summary>The subschemas of the "properties" keyword, keyed by property name (read-only).</summary>
        public IDictionary<string, JSchema> Properties { get; }

        /// <summary>The names listed by the "required" keyword (read-only).</summary>
        public IList<string> Required { get; }

        internal NJsonSchema.JsonSchema Model { get; }

        internal JSchema Root => _root;

        internal Uri BaseUri { get; }

        /// <summary>Reads a schema. Throws <see cref="JSchemaReaderException"/> when it is not a readable JSON schema.</summary>
        public static JSchema Parse(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            JToken token;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    token = JToken.ReadFrom(reader);
                    while (reader.Read())
                    {
                        if (reader.TokenType != JsonToken.Comment)
                            throw new JSchemaReaderException("Additional text found after the schema JSON.");
                    }
                }
            }
            catch (JsonReaderException ex)
            {
                throw new JSchemaReaderException("Schema is not valid JSON: " + ex.Message, ex);
            }
            return Load(token);
        }

        internal static JSchema Load(JToken token)
        {
            CheckSchema(token, "#");
            NJsonSchema.JsonSchema model;
            try
            {
                var text = token.ToString(Formatting.None);
                // Task.Run keeps the blocking wait off any caller's synchronization context.
                model = Task.Run(() => NJsonSchema.JsonSchema.FromJsonAsync(text)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new JSchemaReaderException("Could not read JSON schema: " + ex.Message, ex);
            }
            return new JSchema(token.DeepClone(), model, null);
        }

        /// <summary>JSON pointer ("#/properties/mail") of a subschema of the root NJsonSchema model, or null.</summary>
        internal string PointerOf(NJsonSchema.JsonSchema schema)
        {
            var root = _root;
            if (schema == null || root.Model == null) return null;
            return root._pointers.GetOrAdd(schema, s =>
            {
                try { return NJsonSchema.JsonPathUtilities.GetJsonPath(root.Model, s); }
                catch (InvalidOperationException) { return null; }
            });
        }

        /// <summary>The schema JSON, indented.</summary>
        public override string ToString() => _json.ToString(Formatting.Indented);

        internal void WriteTo(JsonWriter writer) => _json.WriteTo(writer);

        // Checks of keyword types that NJsonSchema would otherwise accept silently or fail on only while validating.
        private static void CheckSchema(JToken token, string path)
        {
            if (token.Type == JTokenType.Boolean) return;
            if (!(token is JObject obj)) throw Fail(path, "a schema must be a JSON object");

            foreach (var idKey in new[] { "$id", "id" })
            {
                if (obj[idKey] != null && obj[idKey].Type != JTokenType.String) throw Fail(path + "/" + idKey, "must be a string");
            }

            var type = obj["type"];
            if (type != null)
            {
                var names = type is JArray arr ? arr.ToList() : new List<JToken> { type };
                if (names.Any(n => n.Type != JTokenType.String || !TypeNames.Contains((string)n)))
                    throw Fail(path + "/type", "must be a type name or an array of type names");
            }

            var required = obj["required"];
            if (required != null && !(required is JArray r && r.All(t => t.Type == JTokenType.String)))
                throw Fail(path + "/required", "must be an array of strings");

            var pattern = obj["pattern"];
            if (pattern != null)
            {
                if (pattern.Type != JTokenType.String) throw Fail(path + "/pattern", "must be a string");
                CheckRegex((string)pattern, path + "/pattern");
            }

            if (obj["enum"] != null && obj["enum"].Type != JTokenType.Array) throw Fail(path + "/enum", "must be an array");

            foreach (var key in new[] { "properties", "patternProperties", "definitions", "dependencies" })
            {
                var map = obj[key];
                if (map == null) continue;
                if (!(map is JObject m)) throw Fail(path + "/" + key, "must be an object");
                foreach (var p in m.Properties())
                {
                    var subPath = path + "/" + key + "/" + p.Name;
                    if (key == "patternProperties") CheckRegex(p.Name, subPath);
                    if (key == "dependencies" && p.Value is JArray) continue;
                    CheckSchema(p.Value, subPath);
                }
            }

            foreach (var key in new[] { "allOf", "anyOf", "oneOf" })
            {
                var list = obj[key];
                if (list == null) continue;
                if (!(list is JArray a)) throw Fail(path + "/" + key, "must be an array");
                for (var i = 0; i < a.Count; i++) CheckSchema(a[i], path + "/" + key + "/" + i);
            }

            var items = obj["items"];
            if (items is JArray itemList)
                for (var i = 0; i < itemList.Count; i++) CheckSchema(itemList[i], path + "/items/" + i);
            else if (items != null) CheckSchema(items, path + "/items");

            foreach (var key in new[] { "not", "additionalItems", "additionalProperties" })
            {
                if (obj[key] != null) CheckSchema(obj[key], path + "/" + key);
            }
        }

        private static void CheckRegex(string pattern, string path)
        {
            try { _ = new Regex(pattern); }
            catch (ArgumentException ex) { throw Fail(path, "is not a valid regular expression (" + ex.Message + ")"); }
        }

        private static JSchemaReaderException Fail(string path, string problem) =>
            new JSchemaReaderException($"Could not read JSON schema: '{path}' {problem}.");

        private sealed class ReferenceComparer : IEqualityComparer<NJsonSchema.JsonSchema>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(NJsonSchema.JsonSchema x, NJsonSchema.JsonSchema y) => ReferenceEquals(x, y);
            public int GetHashCode(NJsonSchema.JsonSchema obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>Reads a <see cref="JSchema"/> from the schema JSON and writes it back as the same JSON.</summary>
    internal sealed class JSchemaConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(JSchema);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var dates = reader.DateParseHandling;
            reader.DateParseHandling = DateParseHandling.None;
            JToken token;
            try { token = JToken.ReadFrom(reader); }
            catch (JsonReaderException ex) { throw new JSchemaReaderException("Schema is not valid JSON: " + ex.Message, ex); }
            finally { reader.DateParseHandling = dates; }
            return JSchema.Load(token);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull();
            else ((JSchema)value).WriteTo(writer);
        }
    }
}
