/*
 * JSON shapes for the list of current connections. Each connection has an id, creation time, code,
 * domain controller and the last heartbeat a client reported with its version and timestamp. Times
 * stay as strings, so deserialization does no date parsing.
 */
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Workers.Prinetor.Models
{
  public class Connections
  {
    #region Properties

    [JsonProperty(PropertyName = "connections")]
    public Connection[] CurrentConnections { get; set; }

    #endregion
  }
  public class Connection
  {

    #region Properties

    [JsonProperty(PropertyName = "id")]
    public string Id { get; set; }

    [JsonProperty(PropertyName = "createdAt")]
    public string CreatedAt { get; set; }

    [JsonProperty(PropertyName = "code")]
    public string Code { get; set; }

    /// <summary>
    /// Stays null when the JSON has no lastHeartbeat field.
    /// </summary>
    [JsonProperty(PropertyName = "lastHeartbeat")]
    public Heartbeat LastHeartbeat { get; set; }

    [JsonProperty(PropertyName = "domainController")]
    public string DomainController { get; set; }

    #endregion

  }

  public class Heartbeat
  {

    #region Properties

    [JsonProperty(PropertyName = "client")]
    public string Client { get; set; }

    [JsonProperty(PropertyName = "version")]
    public string Version { get; set; }

    [JsonProperty(PropertyName = "timestamp")]
    public string Timestamp { get; set; }

    #endregion
  }
}
