using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prinetor.Windows.Shared.Models
{
    /// <summary>
    /// A directory user as read from one search result. Every fetched attribute is kept in
    /// Properties under its lower-case name, so audit rules can address it.
    /// </summary>
    public class User
    {
        /// <summary>
        /// Attributes whose values are bytes rather than text.
        /// </summary>
        private static readonly string[] BinaryAttributes = { "objectguid", "objectsid", "thumbnailphoto", "jpegphoto" };

        public User()
        {
            Properties = new Dictionary<string, object>();
        }

        public User(SearchResultEntry sre) : this()
        {
            DistinguishedName = sre.DistinguishedName;

            foreach (DirectoryAttribute attribute in sre.Attributes.Values)
            {
                var name = attribute.Name.ToLower();
                object[] values = BinaryAttributes.Contains(name)
                    ? attribute.GetValues(typeof(byte[]))
                    : attribute.GetValues(typeof(string));

                // A single value is kept as it is, several as an array.
                Properties[name] = values.Length == 1 ? values[0] : values;
            }

            ObjectGuidBytes = PropertyOrNull("objectguid") as byte[];
            Email = PropertyOrNull("mail") as string;
            SipAddress = PropertyOrNull("msrtcsip-primaryuseraddress") as string;
            ManagerDistinguishedName = PropertyOrNull("manager") as string;
            UserName = (PropertyOrNull("displayname") ?? PropertyOrNull("name") ?? DistinguishedName) as string;
        }

        #region Properties

        public string UserName { get; set; }

        public byte[] ObjectGuidBytes { get; set; }

        [JsonIgnore]
        public Guid ObjectGuid => ObjectGuidBytes == null ? Guid.Empty : new Guid(ObjectGuidBytes);

        [JsonIgnore]
        public string ObjectGuidFormatted => ObjectGuid.ToString("D");

        public string DistinguishedName { get; set; }

        public string Email { get; set; }

        public string SipAddress { get; set; }

        public string ManagerDistinguishedName { get; set; }

        public User Manager { get; set; }

        public Dictionary<string, object> Properties { get; set; }

        #endregion

        private object PropertyOrNull(string name)
        {
            return Properties.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>
        /// The user's attributes as a JSON object, as the audit rules and the service read it.
        /// properties limits the attributes given (null gives all); with includeManager the manager,
        /// when found, is given as an object of its managerProperties instead of its DN.
        /// </summary>
        public JObject ToJson(bool includeManager = false, List<string> properties = null, List<string> managerProperties = null)
        {
            var json = new JObject();

            foreach (var property in Properties)
            {
                if (properties != null && !properties.Any(p => p.Equals(property.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                json[property.Key] = property.Value == null ? JValue.CreateNull() : JToken.FromObject(property.Value);
            }

            if (includeManager && Manager != null)
            {
                json["manager"] = Manager.ToJson(false, managerProperties);
            }

            return json;
        }
    }
}
