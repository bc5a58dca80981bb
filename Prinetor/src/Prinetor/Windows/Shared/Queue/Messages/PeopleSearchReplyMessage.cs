/*
 * Reply listing people search results under the JSON key "result".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Reply message for person search
    /// </summary>
    public class PeopleSearchReplyMessage : MessageBase
    {
        public PeopleSearchReplyMessage()
        {
            // Empty by default, so a reply with no matches is sent as an empty array rather than
            // null.
            Results = new List<PeopleSearchResult>();
        }

        [JsonProperty("result")]
        public List<PeopleSearchResult> Results { get; set; }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.PeopleSearchReply; }
        }
    }
}
