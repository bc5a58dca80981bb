/*
 * Reply listing OU results. The JSON key is "results", while the people and attribute replies use
 * "result".
 */
using System.Collections.Generic;
using Prinetor.Windows.Shared.Models;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Reply message for ad search
    /// </summary>
    public class OuSearchReplyMessage : MessageBase
    {
        public OuSearchReplyMessage()
        {
            // Empty by default, so a reply with no matches serializes as an empty array.
            Results = new List<OU>();
        }

        [JsonProperty("results")]
        public List<OU> Results { get; set; }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.OuSearchReply; }
        }
    }
}
