using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Ping message to ensure connectivity to the webservice
    /// </summary>
    public class PingMessage : MessageBase
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Ping is among the types DeserializeMessage handles, so a received ping goes through the
        /// same signature check as other messages.
        /// </summary>
        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.Ping; }
        }
    }
}
