using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Tells the client that an update of it is available
    /// </summary>
    public class UpdateMessage : MessageBase
    {
        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.UpdateMessage; }
        }
    }
}
