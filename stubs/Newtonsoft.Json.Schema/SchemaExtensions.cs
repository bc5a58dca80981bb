// Stand-in for Newtonsoft.Json.Schema, written for this project (the real package may not be used).
// It implements only the members the project calls and hands validation to NJsonSchema.

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using NJsonSchema.Validation;
using NjsError = NJsonSchema.Validation.ValidationError;

namespace Newtonsoft.Json.Schema
{
    public static class SchemaExtensions
    {
        /// <summary>
        /// Validates <paramref name="source"/> against <paramref name="schema"/>. All properties missing from one
        /// object under one "required" keyword give a single <see cref="ErrorType.Required"/> error.
        /// </summary>
        public static bool IsValid(this JToken source, JSchema schema, out IList<ValidationError> errorMessages)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            if (schema.Model == null) throw new JSchemaException("This schema has no validation model.");

            var result = new List<ValidationError>();
            var required = new Dictionary<(JToken, NJsonSchema.JsonSchema), List<string>>(new PairComparer());

            foreach (var error in schema.Model.Validate(source))
            {
                if (error.Kind == ValidationErrorKind.PropertyRequired)
                {
                    var key = (error.Token, error.Schema);
                    if (required.TryGetValue(key, out var names))
                    {
                        names.Add(error.Property);
                        continue;
                    }
                    names = new List<string> { error.Property };
                    required.Add(key, names);
                    var objectPath = ObjectPath(error);
                    result.Add(new ValidationError(ErrorType.Required, objectPath, SchemaId(schema, error.Schema), names,
                        null));
                    continue;
                }

                var path = PlainPath(error.Path);
                var type = Map(error.Kind);
                // Every error except Required gets a generic message naming the error type, the
                // NJsonSchema kind and the path, such as "Type validation failed (StringExpected)
                // at path 'mail'.". The library writes a keyword-specific message instead, such as
                // the expected and actual type.
                result.Add(new ValidationError(type, path, SchemaId(schema, error.Schema), ValueOf(error.Token),
                    $"{type} validation failed ({error.Kind}) at path '{path}'."));
            }

            // Required messages are built once all missing names are known.
            errorMessages = result.Select(e => e.ErrorType != ErrorType.Required ? e : new ValidationError(
                e.ErrorType, e.Path, e.SchemaId, e.Value,
                $"Required properties are missing from object: {string.Join(", ", (List<string>)e.Value)}." +
                (e.Path.Length > 0 ? $" Path '{e.Path}'." : ""))).ToList();
            return errorMessages.Count == 0;
        }

        private static ErrorType Map(ValidationErrorKind kind)
        {
            switch (kind)
            {
                case ValidationErrorKind.StringExpected:
                case ValidationErrorKind.NumberExpected:
                case ValidationErrorKind.IntegerExpected:
                case ValidationErrorKind.BooleanExpected:
                case ValidationErrorKind.ObjectExpected:
                case ValidationErrorKind.ArrayExpected:
                case ValidationErrorKind.NullExpected:
                case ValidationErrorKind.NoTypeValidates:
                    return ErrorType.Type;
                case ValidationErrorKind.PropertyRequired: return ErrorType.Required;
                case ValidationErrorKind.PatternMismatch: return ErrorType.Pattern;
                case ValidationErrorKind.StringTooShort: return ErrorType.MinimumLength;
                case ValidationErrorKind.StringTooLong: return ErrorType.MaximumLength;
                case ValidationErrorKind.NumberTooSmall: return ErrorType.Minimum;
                case ValidationErrorKind.NumberTooBig:
                case ValidationErrorKind.IntegerTooBig:
                    return ErrorType.Maximum;
                case ValidationErrorKind.TooManyItems: return ErrorType.MaximumItems;
                case ValidationErrorKind.TooFewItems: return ErrorType.MinimumItems;
                case ValidationErrorKind.ItemsNotUnique: return ErrorType.UniqueItems;
                case ValidationErrorKind.DateTimeExpected:
                case ValidationErrorKind.DateExpected:
                case ValidationErrorKind.TimeExpected:
                case ValidationErrorKind.TimeSpanExpected:
                case ValidationErrorKind.UriExpected:
                case ValidationErrorKind.IpV4Expected:
                case ValidationErrorKind.IpV6Expected:
                case ValidationErrorKind.GuidExpected:
                case ValidationErrorKind.UuidExpected:
                case ValidationErrorKind.EmailExpected:
                case ValidationErrorKind.HostnameExpected:
                case ValidationErrorKind.Base64Expected:
                    return ErrorType.Format;
                case ValidationErrorKind.NotAnyOf: return ErrorType.AnyOf;
                case ValidationErrorKind.NotAllOf: return ErrorType.AllOf;
                case ValidationErrorKind.NotOneOf: return ErrorType.OneOf;
                case ValidationErrorKind.ExcludedSchemaValidates: return ErrorType.Not;
                case ValidationErrorKind.NumberNotMultipleOf:
                case ValidationErrorKind.IntegerNotMultipleOf:
                    return ErrorType.MultipleOf;
                case ValidationErrorKind.NotInEnumeration: return ErrorType.Enum;
                case ValidationErrorKind.ArrayItemNotValid: return ErrorType.Items;
                case ValidationErrorKind.TooManyItemsInTuple:
                case ValidationErrorKind.AdditionalItemNotValid:
                    return ErrorType.AdditionalItems;
                case ValidationErrorKind.AdditionalPropertiesNotValid:
                case ValidationErrorKind.NoAdditionalPropertiesAllowed:
                    return ErrorType.AdditionalProperties;
                case ValidationErrorKind.TooManyProperties: return ErrorType.MaximumProperties;
                case ValidationErrorKind.TooFewProperties: return ErrorType.MinimumProperties;
                default: return ErrorType.Validator; // Unknown, and kinds added to NJsonSchema later
            }
        }

        // NJsonSchema paths look like "#/mail", "#/addr.city", "#/arr[1]"; callers want "mail", "addr.city", "arr[1]".
        private static string PlainPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            if (path.StartsWith("#")) path = path.Substring(1);
            return path.StartsWith("/") ? path.Substring(1) : path;
        }

        // For a missing property NJsonSchema reports the path of the property ("addr.zip"); the object's path is wanted ("addr").
        private static string ObjectPath(NjsError error)
        {
            var path = PlainPath(error.Path);
            var name = error.Property ?? "";
            if (!path.EndsWith(name, StringComparison.Ordinal)) return path;
            path = path.Substring(0, path.Length - name.Length);
            return path.EndsWith(".") ? path.Substring(0, path.Length - 1) : path;
        }

        private static Uri SchemaId(JSchema schema, NJsonSchema.JsonSchema failing)
        {
            var pointer = schema.Root.PointerOf(failing);
            return pointer == null ? schema.Root.BaseUri : new Uri(schema.Root.BaseUri, pointer);
        }

        private static object ValueOf(JToken token)
        {
            switch (token)
            {
                case JValue value: return value.Value;
                case JProperty property: return property.Name; // additional property: its name
                default: return token;
            }
        }

        private sealed class PairComparer : IEqualityComparer<(JToken, NJsonSchema.JsonSchema)>
        {
            public bool Equals((JToken, NJsonSchema.JsonSchema) x, (JToken, NJsonSchema.JsonSchema) y) =>
                ReferenceEquals(x.Item1, y.Item1) && ReferenceEquals(x.Item2, y.Item2);

            public int GetHashCode((JToken, NJsonSchema.JsonSchema) obj) =>
                (System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj.Item1) * 397) ^
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj.Item2);
        }
    }
}
