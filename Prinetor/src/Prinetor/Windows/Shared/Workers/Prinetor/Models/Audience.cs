/*
 * Holds one audience bound from JSON: an id, a JSON schema and scope distinguished names kept as a
 * raw string array. Scopes builds new OU objects from that array on each read, so edits to the
 * returned list are lost and AddScope is the way to append.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prinetor.Windows.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;

namespace Prinetor.Windows.Shared.Workers.Prinetor.Models
{
  /// <summary>
  /// Audience configuration retrieved from the API.
  /// </summary>
  public class Audience
  {
    public Audience()
    {
      // Starts empty so Scopes and AddScope work on an audience built in code without scopes.
      RawScopes = new string[] { };
    }

    #region Properties

    [JsonProperty(PropertyName = "audienceId")]
    public string AudienceId { get; set; }

    [JsonIgnore]
    public Guid AudienceIdGuid => Guid.Parse(AudienceId);

    [JsonProperty(PropertyName = "audienceSchema")]
    public JSchema Schema { get; set; }

    [JsonProperty(PropertyName = "scopes")]
    public string[] RawScopes { get; set; }


    [JsonIgnore]
    public List<OU> Scopes => RawScopes.Select(s => new OU() { DistinguishedName = s, Name = s}).ToList();
    #endregion

    public void AddScope(OU ou)
    {
      var scopes = RawScopes.ToList();
      scopes.Add(ou.DistinguishedName);
      RawScopes = scopes.ToArray();
    }

    [JsonIgnore]
    public bool Master { get; set; }
  }
}
