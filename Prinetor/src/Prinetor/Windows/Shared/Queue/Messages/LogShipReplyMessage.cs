/*
 * Reply carrying logs as a string-to-string map. Logs has no initializer, so it stays null, and is
 * serialized as null, until set.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    public class LogShipReplyMessage : MessageBase
    {
        [JsonProperty("logs")]
        public Dictionary<string, string> Logs { get; set; }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get
            {
                return MessageType.LogShipReplyMessage;
            }
        }
    }
}
