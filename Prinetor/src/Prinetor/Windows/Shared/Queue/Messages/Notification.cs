using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     A message indicating the status of something more complicated
    /// </summary>
    public class Notification : MessageBase
    {
        /// <summary>
        ///     Specifies the state of the notification. If passed in the
        ///     client is responsible for passing back states like working, warning failed
        ///     if it is left out the client is responsible for marking it working
        /// </summary> 
        [JsonProperty("state")]
        public NotificationState State { get; set; }

        /// <summary>
        ///     Descriptive message about the state
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// DeserializeMessage has no ClientNotification case, so QueueClient sends these but
        /// refuses them on receipt.
        /// </summary>
        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.ClientNotification; }
        }
    }
}
