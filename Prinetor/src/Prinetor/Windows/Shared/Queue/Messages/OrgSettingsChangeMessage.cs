using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{

    /// <summary>
    ///     Message indicating the org settings have changed. This should prompt
    ///     any receiving client should refresh org settings.
    /// </summary>
    public class OrgSettingsChangeMessage : MessageBase
    {
        /// <summary>
        /// Carries only Id and signature. The message type alone is the signal.
        /// </summary>
        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.OrgSettingsChanged; }
        }
    }
}
