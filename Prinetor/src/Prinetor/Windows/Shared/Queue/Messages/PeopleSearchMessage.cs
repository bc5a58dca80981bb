/*
 * Request to search people by a single free-text string. The PeopleSearch tag is set on the AMQP
 * Type property when it is sent.
 */
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    public class PeopleSearchMessage : MessageBase
    {
        /// <summary>
        ///     The search string
        /// </summary>
        [JsonProperty("search")]
        public string Search { get; set; }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.PeopleSearch; }
        }
    }
}
