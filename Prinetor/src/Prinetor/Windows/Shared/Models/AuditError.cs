/*
 * Copies the fields of a JSON schema validation error and records the audience that raised it. The
 * parameterless constructor starts with an empty audience list, so Audience is not null.
 */
using System;
using System.Collections.Generic;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Newtonsoft.Json.Schema;

namespace Prinetor.Windows.Shared.Models
{
    /// <summary>
    /// One rule a user failed, with the audiences whose rules raised it.
    /// </summary>
    public class AuditError
    {
        public AuditError()
        {
            Audience = new List<Audience>();
        }

        public AuditError(ValidationError error, Audience audience)
        {
            ErrorType = error.ErrorType;
            Path = error.Path;
            SchemaId = error.SchemaId;
            // For a missing-attributes error, Value holds the attribute names, which AuditStats
            // counts instead of Path.
            Value = error.Value;
            Audience = new List<Audience> { audience };
        }

        public ErrorType ErrorType { get; set; }

        public string Path { get; set; }

        public Uri SchemaId { get; set; }

        public object Value { get; set; }

        public List<Audience> Audience { get; set; }
    }
}
