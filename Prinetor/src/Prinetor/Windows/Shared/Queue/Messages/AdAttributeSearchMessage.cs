using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     A message to search for user ad attributes.
    /// </summary>
    public class AdAttributeSearchMessage : MessageBase
    {
        /// <summary>
        ///     Search string
        /// </summary>
        [JsonProperty("search")]
        public string Search { get; set; }

        /// <summary>
        ///     Max results to return
        /// </summary>
        [JsonProperty("maxResults")]
        public int MaxResults { get; set; }

        /// <summary>
        /// Stamped as the AMQP type on send. The receiver picks the class from that type, since the
        /// body holds no type.
        /// </summary>
        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.AdPropertySearch; }
        }
    }
}
