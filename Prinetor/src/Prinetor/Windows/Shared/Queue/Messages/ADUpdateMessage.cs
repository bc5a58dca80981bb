/*
 * Defines the JSON shapes for directory attribute updates: a request naming an object by a base64
 * GUID with property/value pairs, and a notification holding one status entry per update.
 * UpdateStatus reuses Update's two fields and adds state, text and time. The message kind is not
 * in the JSON body; QueueClient carries it in the AMQP Type property.
 */
using System;
using Valridor.Windows.Shared;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    public class ADUpdateMessage : MessageBase
    {
        [JsonProperty("objectGuid")]
        public string objectGuid { get; set; }

        [JsonProperty("updates")]
        public Update[] Updates;

        [JsonIgnore]
        public Guid ObjectGuid
        {
            get
            {
                try
                {
                    if (String.IsNullOrEmpty(objectGuid))
                    {
                        return Guid.Empty;
                    }
                    // Guid(byte[]) needs exactly 16 bytes, such as a 24-character base64 string
                    // ending in "==". Any other length, or bad base64, throws and is mapped to
                    // Guid.Empty below.
                    return new Guid(Convert.FromBase64String(objectGuid));
                }
                catch (Exception)
                {
                    return Guid.Empty;
                }
            }
        }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.AdUpdate; }
        }
    }

    public class Update
    {
        [JsonProperty("property")]
        public string Property { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    ///     Text based result message for updates.
    /// </summary>
    public class AdUpdateNotification : Notification
    {
        public AdUpdateNotification()
        {
            // Starts empty so the serialized notification carries "" rather than null for message.
            Message = "";
        }

        [JsonProperty("updates")]
        public System.Collections.Generic.List<UpdateStatus> Updates = new System.Collections.Generic.List<UpdateStatus>();

        [JsonProperty("originMessageId")]
        public string OriginMessageId { get; set; }
    }

    /// <summary>
    ///     Holds update messages & the status of the update.
    /// </summary>
    public class UpdateStatus : Update
    {
        [JsonProperty("state")]
        public NotificationState State { get; set; }

        [JsonProperty("message")] 
        public string Message { get; set; }

        /// <summary>
        ///     Time the status update generated
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }
    }
}
