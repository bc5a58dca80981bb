/*
 * Search request for OUs. Search and MaxResults go in the JSON body, and MaxResults is 0 when the
 * field is absent.
 */
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    public class OuSearchMessage :  MessageBase
    {
        [JsonProperty("search")]
        public string Search { get; set; }

        [JsonProperty("maxResults")]
        public int MaxResults { get; set; }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get
            {
                return MessageType.OuSearch;
            }
        }
    }
}
