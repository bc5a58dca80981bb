using System.DirectoryServices.Protocols;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Models
{
    /// <summary>
    /// An organizational unit, used as an audit scope and as an OU search result.
    /// </summary>
    public class OU
    {
        public OU()
        {
        }

        public OU(SearchResultEntry sre)
        {
            DistinguishedName = sre.DistinguishedName;
            Name = sre.Attributes.Contains("name") ? sre.Attributes["name"].GetValues(typeof(string))[0].ToString() : null;
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("distinguishedName")]
        public string DistinguishedName { get; set; }
    }
}
