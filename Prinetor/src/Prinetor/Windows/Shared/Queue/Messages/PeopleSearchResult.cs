using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    /// ObjectGuid is a byte array, which Json.NET writes as a base64 string. That is the same form
    /// that GetPersonMessage and ADUpdateMessage decode from objectGuid.
    /// </summary>
    public class PeopleSearchResult
    {
        /// <summary>
        ///     The unique Id (base 64 version) of the person
        /// </summary>
        [JsonProperty("objectGuid")]
        public byte[] ObjectGuid { get; set; }

        /// <summary>
        ///     Person's display name
        /// </summary>
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("mail")]
        public string Mail { get; set; }

        [JsonProperty("differentiator")]
        public string Differentiator { get; set; }

        [JsonProperty("upn")]
        public string Upn { get; set; }

        [JsonProperty("distinguishedName")]
        public string DistinguishedName { get; set; }
    }
}
