/*
 * Holds the message-queue connection details returned for a device code.
 */
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Workers.Prinetor.Models
{
  /// <summary>
  /// Device settings belonging to a device code.
  /// </summary>
  public class DeviceSettings
  {
    #region Properties

    [JsonProperty(PropertyName = "queueHostName")]
    public string QueueHostName { get; set; }

    [JsonProperty(PropertyName = "queueVirtualHost")]
    public string QueueVirtualHost { get; set; }

    [JsonProperty(PropertyName = "queueUserName")]
    public string QueueUserName { get; set; }

    [JsonProperty(PropertyName = "queuePassword")]
    public string QueuePassword { get; set; }

    [JsonProperty(PropertyName = "queueConnectionString")]
    public string QueueConnectionString { get; set; }


    /// <summary>
    /// Requires host, virtual host, user name and password to be non-empty. QueueConnectionString
    /// is not checked, so settings that carry only a connection string count as invalid. The result
    /// is never serialized and is recomputed on every read.
    /// </summary>
    [JsonIgnore]
    public bool IsValidConfiguration => !string.IsNullOrEmpty(QueueHostName)
                                        && !string.IsNullOrEmpty(QueueVirtualHost)
                                        && !string.IsNullOrEmpty(QueueUserName)
                                        && !string.IsNullOrEmpty(QueuePassword);

    #endregion
  }
}
