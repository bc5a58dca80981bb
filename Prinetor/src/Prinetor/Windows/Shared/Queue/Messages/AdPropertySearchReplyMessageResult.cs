using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Single result entry for <see cref="AdAttributeSearchReplyMessage" />
    /// </summary>
    public class AdPropertySearchReplyMessageResult
    {
        /// <summary>
        ///     The display name of the attribute
        /// </summary>
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        ///     The attribute id (name)
        /// </summary>
        [JsonProperty("attributeId")]
        public string AttributeId { get; set; }

        /// <summary>
        ///     Range lower value - zero if not defined on the attribute
        /// </summary>
        [JsonProperty("rangeLower")]
        public int RangeLower { get; set; }

        /// <summary>
        ///     Range upper value - zero if not defined on the attribute
        /// </summary>
        [JsonProperty("rangeUpper")]
        public int RangeUpper { get; set; }

        /// <summary>
        ///     Is the attribute multi-valued
        /// </summary>
        [JsonProperty("multiValued")]
        public bool IsMultiValued { get; set; }
    }
}
