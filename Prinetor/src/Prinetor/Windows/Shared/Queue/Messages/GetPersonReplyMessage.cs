/*
 * Reply holding one person as a free-form name-to-value map. QueueClient.DeserializeMessage has no
 * case for GetPersonReply, so a received one is rejected as an unknown type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Reply to a <see cref="GetPersonMessage" />
    /// </summary>
    public class GetPersonReplyMessage : MessageBase
    {
        public GetPersonReplyMessage()
        {
        }

        [JsonProperty("person")]
        public IDictionary<string, object> Person { get; set; }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.GetPersonReply; }
        }
    }
}
