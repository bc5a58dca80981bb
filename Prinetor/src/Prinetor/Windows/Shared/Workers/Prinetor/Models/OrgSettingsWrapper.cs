/*
 * Binds organization settings nested under a "settings" key. A missing or null daily run time
 * stays null.
 */
using System;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Workers.Prinetor.Models
{
  public class OrgSettingsWrapper
  {
    [JsonProperty(PropertyName = "settings")]
    public OrgSettings Settings { get; set; }
  }

  public class OrgSettings
  {
    [JsonProperty(PropertyName = "dailyRunTime")]
    public DateTime? DailyFullAuditTime { get; set; }

    [JsonProperty(PropertyName = "storeProfileData")]
    public bool StoreProfileData { get; set; }
  }
}
