/*
 * Request with no payload beyond the base Id and signature fields.
 */
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    public class OuListMessage : MessageBase
    {
        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.OuList; }
        }
    }
}
