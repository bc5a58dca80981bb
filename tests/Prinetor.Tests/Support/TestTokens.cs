/*
 * Builds compact JWS strings (header, payload and signature, each base64url-encoded) that
 * ServiceToken can check against the signing key's public half.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Prinetor.Tests.Support
{
    /// <summary>
    /// Makes RS256 tokens signed with a key of the test's own.
    /// </summary>
    public static class TestTokens
    {
        public static string Sign(RSA key, object payload)
        {
            var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
            var body = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
            // RS256 is SHA-256 with PKCS#1 v1.5 padding, taken over the ASCII bytes of
            // "header.body".
            var signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return header + "." + body + "." + Base64Url(signature);
        }

        public static long Exp(TimeSpan fromNow)
        {
            // Unix seconds; a negative span gives a past time.
            return DateTimeOffset.UtcNow.Add(fromNow).ToUnixTimeSeconds();
        }

        public static string Base64Url(byte[] bytes)
        {
            // URL-safe alphabet without padding: bytes FB FF encode as "+/8=", which becomes
            // "-_8".
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
