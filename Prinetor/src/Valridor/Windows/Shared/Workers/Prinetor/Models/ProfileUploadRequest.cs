using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valridor.Windows.Shared.Workers.Prinetor.Models
{
    /// <summary>
    /// One batch of user profiles; every batch of an upload carries the same batch id.
    /// </summary>
    public class ProfileUploadRequest
    {
        public ProfileUploadRequest()
        {
            Users = new List<JObject>();
        }

        [JsonProperty("batchId")]
        public Guid BatchID { get; set; }

        [JsonProperty("users")]
        public List<JObject> Users { get; set; }
    }
}
