using Newtonsoft.Json;

namespace Valridor.Windows.Shared.Workers.Prinetor.Models
{
    /// <summary>
    /// A code the service issues to register a device; the device signs in with it.
    /// </summary>
    public class DeviceCode
    {
        [JsonProperty("code")]
        public string Code { get; set; }
    }
}
