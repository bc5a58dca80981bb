using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Reply for when their has been an error handling a message.
    /// </summary>
    public class ErrorMessage : MessageBase
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// DeserializeMessage has no case for Error, so a received ErrorMessage is logged and
        /// skipped.
        /// </summary>
        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.Error; }
        }
    }
}
