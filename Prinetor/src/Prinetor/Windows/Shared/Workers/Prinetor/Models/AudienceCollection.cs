/*
 * Groups the audiences of one audit with the identifier names each audit record must collect and
 * the kind of resource audited. Audiences starts as an empty list, so code can add to it on an
 * object built by hand.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Workers.Prinetor.Models
{
  public class AudienceCollection
  {
    public enum ResourceType
    {
      aduser,
      graphuser
    }
    public AudienceCollection()
    {
      Audiences = new List<Audience>();
    }

    [JsonProperty(PropertyName = "identifiers")]
    public string[] Identifiers { get; set; }

    [JsonProperty(PropertyName = "resource")]
    public ResourceType Resource { get; set; }

    [JsonProperty(PropertyName = "audiences")]
    public List<Audience> Audiences { get; set; }


  }
}
