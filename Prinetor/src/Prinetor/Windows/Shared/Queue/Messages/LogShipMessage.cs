/*
 * Request whose only payload is a log level string; its kind is sent in the AMQP Type property,
 * not the body.
 */
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    public class LogShipMessage : MessageBase
    {
        [JsonProperty("logLevel")]
        public string LogLevel { get; set; }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get
            {
                return MessageType.LogShipMessage;
            }
        }
    }
}
