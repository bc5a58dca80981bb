using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Models
{
    /// <summary>
    /// The figures of an audit shown in its report: how many users were audited, how many failed a
    /// rule, and how many failed each attribute.
    /// </summary>
    public class AuditStats
    {
        public AuditStats()
        {
            ErrorsByAttribute = new Dictionary<string, int>();
        }

        public AuditStats(IEnumerable<AuditResult> results) : this()
        {
            foreach (var result in results)
            {
                UsersAudited++;
                if (result.Errors.Count > 0) UsersWithErrors++;

                // An attribute counts once per user, whichever audiences raised it.
                var attributes = result.Errors.SelectMany(AttributesOf).Distinct();
                foreach (var attribute in attributes)
                {
                    ErrorsByAttribute.TryGetValue(attribute, out var count);
                    ErrorsByAttribute[attribute] = count + 1;
                }
            }
        }

        /// <summary>
        /// A missing-attributes error names its attributes in Value, the others in Path.
        /// </summary>
        private static IEnumerable<string> AttributesOf(AuditError error)
        {
            if (error.ErrorType == Newtonsoft.Json.Schema.ErrorType.Required && error.Value is System.Collections.IEnumerable names && !(error.Value is string))
            {
                return names.Cast<object>().Select(n => n.ToString());
            }
            return new[] { error.Path };
        }

        [JsonProperty("usersAudited")]
        public int UsersAudited { get; set; }

        [JsonProperty("usersWithErrors")]
        public int UsersWithErrors { get; set; }

        [JsonProperty("errorsByAttribute")]
        public Dictionary<string, int> ErrorsByAttribute { get; set; }
    }
}
