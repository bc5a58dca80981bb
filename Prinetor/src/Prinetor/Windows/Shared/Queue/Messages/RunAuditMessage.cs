using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Request to run an audit of the directory now
    /// </summary>
    public class RunAuditMessage : MessageBase
    {
        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.RunAudit; }
        }
    }
}
