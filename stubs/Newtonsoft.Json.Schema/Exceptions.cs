// Stand-in for Newtonsoft.Json.Schema, written for this project (the real package may not be used).
// It implements only the members the project calls and hands validation to NJsonSchema.

using System;

namespace Newtonsoft.Json.Schema
{
    /// <summary>Base exception of this library.</summary>
    public class JSchemaException : Exception
    {
        public JSchemaException() { }
        public JSchemaException(string message) : base(message) { }
        public JSchemaException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Thrown when a schema cannot be read: invalid JSON, or a keyword of the wrong type or value.</summary>
    public class JSchemaReaderException : JSchemaException
    {
        public JSchemaReaderException() { }
        public JSchemaReaderException(string message) : base(message) { }
        public JSchemaReaderException(string message, Exception innerException) : base(message, innerException) { }
    }
}
