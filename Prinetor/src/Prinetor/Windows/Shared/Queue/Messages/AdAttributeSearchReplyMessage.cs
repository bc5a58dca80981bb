/*
 * Reply carrying attribute search results. Its AdPropertySearchReply tag travels outside the JSON
 * and is matched by QueueClient.DeserializeMessage.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Reply message from ad search attributes
    /// </summary>
    public class AdAttributeSearchReplyMessage : MessageBase
    {
        public AdAttributeSearchReplyMessage()
        {
            // An empty starting list means a reply with no matches serializes as an empty array.
            Results = new List<AdPropertySearchReplyMessageResult>();
        }

        [JsonProperty("result")]
        public List<AdPropertySearchReplyMessageResult> Results { get; set; }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.AdPropertySearchReply; }
        }
    }
}
