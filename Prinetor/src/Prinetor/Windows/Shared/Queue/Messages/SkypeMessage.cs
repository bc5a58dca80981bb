using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     A message for the Skype for Business integration
    /// </summary>
    public class SkypeMessage : MessageBase
    {
        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.SkypeMessage; }
        }
    }
}
