// Stand-in for Newtonsoft.Json.Schema, written for this project (the real package may not be used).
// It implements only the members the project calls and hands validation to NJsonSchema.

using System;

namespace Newtonsoft.Json.Schema
{
    /// <summary>The keyword that failed. Members never produced by NJsonSchema (e.g. Dependencies, Id, PatternProperties) exist for callers that switch over them.</summary>
    public enum ErrorType
    {
        None,
        MultipleOf,
        Maximum,
        Minimum,
        MaximumLength,
        MinimumLength,
        Pattern,
        AdditionalItems,
        Items,
        MaximumItems,
        MinimumItems,
        UniqueItems,
        MaximumProperties,
        MinimumProperties,
        Required,
        AdditionalProperties,
        Dependencies,
        Enum,
        Type,
        AllOf,
        AnyOf,
        OneOf,
        Not,
        Format,
        Id,
        PatternProperties,
        Validator
    }

    /// <summary>One validation failure.</summary>
    public class ValidationError
    {
        internal ValidationError(ErrorType errorType, string path, Uri schemaId, object value, string message)
        {
            ErrorType = errorType;
            Path = path;
            SchemaId = schemaId;
            Value = value;
            Message = message;
        }

        public ErrorType ErrorType { get; }

        /// <summary>Path of the failing value, without a leading slash: "mail", "addr.city", "arr[1]"; "" for the root.
        /// For <see cref="ErrorType.Required"/> it is the path of the object missing the properties.</summary>
        public string Path { get; }

        /// <summary>The schema's base URI (its $id, or "urn:schema" when it has none) with the JSON pointer of the failing subschema as fragment.</summary>
        public Uri SchemaId { get; }

        /// <summary>The offending value; for <see cref="ErrorType.Required"/> a List&lt;string&gt; of all missing property names;
        /// for <see cref="ErrorType.AdditionalProperties"/> the property name.</summary>
        public object Value { get; }

        public string Message { get; }

        public override string ToString() => Message;
    }
}
