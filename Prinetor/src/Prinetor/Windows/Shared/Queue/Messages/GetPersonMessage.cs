using System;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Queue.Messages
{
    /// <summary>
    ///     Request to get a person, based on a supplied key, either UPN, Objectguid or Email Address
    /// </summary>
    public class GetPersonMessage : MessageBase
    {
        /// <summary>
        /// The raw base64 string as sent. Read ObjectGuid for the decoded value.
        /// </summary>
        [JsonProperty("objectGuid")]
        public string objectGuid { get; set; }

        /// <summary>
        /// Returns Guid.Empty when objectGuid is null, empty, not base64, or not 16 bytes once
        /// decoded. A malformed key therefore looks the same as a missing one.
        /// </summary>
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
                    return new Guid(Convert.FromBase64String(objectGuid));
                }
                catch (Exception)
                {
                    return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Email and Upn are separate keys, and nothing here requires exactly one lookup key to be
        /// set.
        /// </summary>
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("upn")]
        public string Upn { get; set; }

        /// <summary>
        ///     An array of properties to return
        /// </summary>
        [JsonProperty("properties")]
        public string[] Properties { get; set; }

        /// <summary>
        ///     An array of properties to return.
        /// </summary>
        [JsonProperty("managerProperties")]
        public string[] ManagerProperties { get; set; }

        [JsonIgnore]
        public override MessageType MessageType
        {
            get { return MessageType.GetPerson; }
        }
    }
}
