/*
 * Holds an access and refresh token pair whose serialized form carries only protected copies. The
 * plain token properties are read from JSON but never written, while the encrypted_ properties
 * protect a token on write and unprotect it on read. Each token's parsed Jwt is built on first use
 * and cached, and setting a token clears its cache so the next read parses the new value.
 */
using Newtonsoft.Json;
using Valridor.Windows.Shared.Helpers;
using Valridor.Windows.Shared.Models;

namespace Prinetor.Windows.Shared.Workers.Prinetor.Models
{
  public class ServiceToken
  {
    #region Properties

    private string _accessToken;

    [JsonProperty("access_token")]
    public string AccessToken
    {
      get { return _accessToken; }
      set
      {
        _accessToken = value;
        AccessJwt = null;
      }
    }

    /// <summary>
    /// Newtonsoft.Json finds this method by its naming convention, and returning false keeps the
    /// plain access token out of serialized output.
    /// </summary>
    public bool ShouldSerializeAccessToken()
    {
      return false;
    }

    private string _refreshToken;

    [JsonProperty("refresh_token")]
    public string RefreshToken
    {
      get { return _refreshToken; }
      set
      {
        _refreshToken = value;
        RefreshJwt = null;
      }
    }

    public bool ShouldSerializeRefreshToken()
    {
      return false;
    }

    [JsonProperty]
    public Metadata meta { get; set; }

    [JsonProperty]
    public string encrypted_access_token
    {
      get { return EncryptionHelper.Protect(AccessToken); }
      set { AccessToken = EncryptionHelper.Unprotect(value); }
    }

    [JsonProperty]
    public string encrypted_refresh_token
    {
      get { return EncryptionHelper.Protect(RefreshToken); }
      set { RefreshToken = EncryptionHelper.Unprotect(value); }
    }

    private Jwt _accessJwt;

    [JsonIgnore]
    public Jwt AccessJwt
    {
      get
      {
        if (_accessJwt == null)
        {
          _accessJwt = new Jwt(AccessToken);
        }

        return _accessJwt;
      }
      set { _accessJwt = value; }
    }

    private Jwt _refreshJwt;

    [JsonIgnore]
    public Jwt RefreshJwt
    {
      get
      {
        if (_refreshJwt == null)
        {
          _refreshJwt = new Jwt(RefreshToken);
        }

        return _refreshJwt;
      }
      set { _refreshJwt = value; }
    }

    #endregion

    #region Methods
    
    /// <summary>
    /// Fails when both tokens are empty or when any non-empty token fails validation against the
    /// key. One valid token with the other empty passes.
    /// </summary>
    public bool IsValid(string publicKey)
    {
      if (string.IsNullOrEmpty(AccessToken) && string.IsNullOrEmpty(RefreshToken)) return false;
      if (!string.IsNullOrEmpty(AccessToken) && !AccessJwt.ValidateJwt(publicKey)) return false;
      if (!string.IsNullOrEmpty(RefreshToken) && !RefreshJwt.ValidateJwt(publicKey)) return false;

      return true;
    }

    #endregion
  }

  public class Metadata
  {
    public bool? emailVerified { get; set; }

    public bool? licensed { get; set; }
  }
}
