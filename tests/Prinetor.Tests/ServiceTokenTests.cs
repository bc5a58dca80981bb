/*
 * Checks ServiceToken against RS256 tokens built by TestTokens. IsValid must accept tokens signed
 * by the key whose public half is passed as XML, and refuse tampered, foreign-signed, malformed or
 * empty ones. AccessJwt.NeedsRefreshing must follow each token's exp claim. The keys are made once
 * per test class load and shared by both tests.
 */
using System;
using System.Security.Cryptography;
using Prinetor.Tests.Support;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Xunit;

namespace Prinetor.Tests
{
    public class ServiceTokenTests
    {
        /// <summary>
        /// A 2048-bit pair whose public half is the only key IsValid is given; RSA.Create generates
        /// a new pair on every run.
        /// </summary>
        private static readonly RSA ServiceKey = RSA.Create(2048);
        /// <summary>
        /// A second, unrelated pair: tokens it signs are well formed but must fail the check.
        /// </summary>
        private static readonly RSA OtherKey = RSA.Create(2048);
        private static readonly string PublicKeyXml = ServiceKey.ToXmlString(false);

        /// <summary>
        /// A negative expiresIn gives an exp already in the past, which the expiry test relies on.
        /// </summary>
        private static string Token(RSA key, TimeSpan expiresIn)
        {
            return TestTokens.Sign(key, new { org = Guid.NewGuid().ToString(), user = "ann@corp.example.com", exp = TestTokens.Exp(expiresIn) });
        }

        [Fact]
        public void A_pair_signed_by_the_service_key_is_valid_and_any_other_is_not()
        {
            var good = new ServiceToken { AccessToken = Token(ServiceKey, TimeSpan.FromHours(1)), RefreshToken = Token(ServiceKey, TimeSpan.FromDays(1)) };
            Assert.True(good.IsValid(PublicKeyXml));

            // Only a refresh token is enough.
            Assert.True(new ServiceToken { RefreshToken = good.RefreshToken }.IsValid(PublicKeyXml));

            var parts = good.AccessToken.Split('.');
            // Keeps the original header and signature but swaps in another payload, so only the
            // signature check can catch it.
            var altered = parts[0] + "." + TestTokens.Base64Url(System.Text.Encoding.UTF8.GetBytes("{\"org\":\"x\",\"exp\":4102444800}")) + "." + parts[2];
            Assert.False(new ServiceToken { AccessToken = altered, RefreshToken = good.RefreshToken }.IsValid(PublicKeyXml));

            Assert.False(new ServiceToken { AccessToken = Token(OtherKey, TimeSpan.FromHours(1)), RefreshToken = good.RefreshToken }.IsValid(PublicKeyXml));
            // The access token is good here, so the refusal comes from the foreign-signed refresh
            // token alone.
            Assert.False(new ServiceToken { AccessToken = good.AccessToken, RefreshToken = Token(OtherKey, TimeSpan.FromDays(1)) }.IsValid(PublicKeyXml));
            Assert.False(new ServiceToken { AccessToken = "not-a-token", RefreshToken = good.RefreshToken }.IsValid(PublicKeyXml));
            // Neither token is set.
            Assert.False(new ServiceToken().IsValid(PublicKeyXml));
        }

        [Fact]
        public void NeedsRefreshing_follows_the_expiry()
        {
            Assert.False(new ServiceToken { AccessToken = Token(ServiceKey, TimeSpan.FromHours(1)) }.AccessJwt.NeedsRefreshing);
            // Expired five minutes ago.
            Assert.True(new ServiceToken { AccessToken = Token(ServiceKey, TimeSpan.FromMinutes(-5)) }.AccessJwt.NeedsRefreshing);
            // Setting a new token drops the parsed one.
            var token = new ServiceToken { AccessToken = Token(ServiceKey, TimeSpan.FromMinutes(-5)) };
            // Reads AccessJwt before the token is replaced, so the next assert shows the cached
            // parse is not reused.
            Assert.True(token.AccessJwt.NeedsRefreshing);
            token.AccessToken = Token(ServiceKey, TimeSpan.FromHours(1));
            Assert.False(token.AccessJwt.NeedsRefreshing);
        }
    }
}
