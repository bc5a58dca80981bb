using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    /// MessageType is never serialized. QueueClient writes it to the AMQP type on send and reads it
    /// back to choose the class to deserialize.
    /// </summary>
    public abstract class MessageBase
    {

        /// <summary>
        /// Message Id
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Signature of the message
        /// </summary>
        public string signature { get; set; }

        /// <summary>
        /// Overridable message type
        /// </summary>
        [JsonIgnore]
        public abstract MessageType MessageType { get; }
    }
}
