using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Valridor.Windows.Shared.Helpers;

namespace Valridor.Windows.Shared.Models
{
    /// <summary>
    /// A JSON web token as the service issues it: header, payload and an RS256 signature, each
    /// Base64Url encoded and joined by dots.
    /// </summary>
    public class Jwt
    {
        /// <summary>
        /// A token this close to its expiry is renewed before it is used.
        /// </summary>
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

        /// <summary>
        /// A token that is empty or cannot be read keeps a null Payload; it never validates.
        /// </summary>
        public Jwt(string rawToken)
        {
            RawToken = rawToken;

            var parts = rawToken?.Split('.');
            if (parts == null || parts.Length != 3) return;

            try
            {
                Header = JsonConvert.DeserializeObject<JwtHeader>(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                Payload = JsonConvert.DeserializeObject<JwtPayload>(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            }
            catch (Exception)
            {
                Header = null;
                Payload = null;
            }
        }

        public string RawToken { get; private set; }

        public JwtHeader Header { get; private set; }

        public JwtPayload Payload { get; private set; }

        /// <summary>
        /// True when the token has expired or is about to, or cannot be read.
        /// </summary>
        public bool NeedsRefreshing => Payload?.Expires == null || Payload.Expires.Value - RefreshMargin <= DateTime.UtcNow;

        /// <summary>
        /// Checks the RS256 signature against the RSA public key given as XML.
        /// </summary>
        public bool ValidateJwt(string publicKeyXml)
        {
            if (Header == null || Payload == null || Header.Algorithm != "RS256" || string.IsNullOrEmpty(publicKeyXml)) return false;

            try
            {
                var parts = RawToken.Split('.');
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKeyXml);
                    return rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] FromBase64Url(string base64Url)
        {
            string padded = base64Url.Length % 4 == 0 ? base64Url : base64Url + "====".Substring(base64Url.Length % 4);
            return Convert.FromBase64String(padded.Replace("_", "/").Replace("-", "+"));
        }
    }

    public class JwtHeader
    {
        [JsonProperty("alg")]
        public string Algorithm { get; set; }
    }

    public class JwtPayload
    {
        [JsonProperty("org")]
        public string Organization { get; set; }

        [JsonIgnore]
        public Guid OrganizationGuid => Guid.TryParse(Organization, out var guid) ? guid : Guid.Empty;

        [JsonProperty("scopes")]
        public List<string> Scopes { get; set; }

        [JsonProperty("features")]
        public List<string> Features { get; set; }

        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("exp")]
        [JsonConverter(typeof(SecondsSinceTheEpochTimeJsonConverter))]
        public DateTime? Expires { get; set; }
    }
}
