using System;
using System.Linq;
using System.Security.Cryptography;
using Prinetor.Windows.Shared.Workers.Prinetor;
using ServiceStandIn;
using Xunit;

namespace Prinetor.Tests.Service
{
    public class SignInTests : ServiceTest
    {
        public SignInTests(StandInFixture fixture) : base(fixture) { }

        [Fact]
        public void Signing_in_by_email_stores_and_saves_the_service_token()
        {
            SignedIn(out var settings, "bob@corp.example.com");

            var token = settings.Settings.ServiceToken;
            Assert.NotNull(token);
            // One sign-in saves the settings exactly once.
            Assert.Equal(1, settings.Saves);
            Assert.Equal("bob@corp.example.com", token.AccessJwt.Payload.User);
            Assert.Equal(State.OrganizationGuid, token.AccessJwt.Payload.OrganizationGuid);
            var grant = Assert.Single(State.TokenGrants);
            Assert.Equal(("email", "bob@corp.example.com", 200), (grant.Kind, grant.Value, grant.Status));
        }

        [Fact]
        public void A_device_signs_in_with_a_code_from_RegisterDevice_and_stores_a_device_token()
        {
            var user = SignedIn(out var userSettings);
            var code = user.RegisterDevice(userSettings.Settings.ServiceToken.AccessJwt);

            var device = Worker(out var deviceSettings);
            var token = device.AuthenticateDevice(code);

            var registered = Assert.Single(State.Devices);
            Assert.Equal(registered.Code, code.Code);
            Assert.True(registered.Activated);
            // The stored token is the very object the call returned.
            Assert.Same(token, deviceSettings.Settings.ServiceToken);
            Assert.Equal(1, deviceSettings.Saves);
            // The access token's device claim, read after validating it, names the registered
            // device.
            Assert.Equal(registered.Id, (string)Tokens.Validate(token.AccessToken, out _)["device"]);
        }

        [Fact]
        public void A_token_that_does_not_check_out_against_the_public_key_is_refused_and_not_stored()
        {
            // This user's own sign-in adds the first email grant to the list checked at the end.
            var user = SignedIn(out var userSettings);
            var code = user.RegisterDevice(userSettings.Settings.ServiceToken.AccessJwt);
            var otherKey = RSA.Create(2048).ToXmlString(false);

            var worker = Worker(out var settings);
            settings.Settings.PublicKey = otherKey;
            Assert.Throws<PrinetorWorkerException>(() => worker.Authenticate("eve@corp.example.com"));
            Assert.Throws<PrinetorWorkerException>(() => worker.AuthenticateDevice(code));

            Assert.Null(settings.Settings.ServiceToken);
            Assert.Equal(0, settings.Saves);
            // The service did hand out both tokens; only the client's check refused them.
            Assert.Equal(new[] { "email", "email", "code" }, State.TokenGrants.Where(g => g.Status == 200).Select(g => g.Kind));
        }

        [Fact]
        public void An_expired_access_token_is_renewed_with_the_refresh_token_before_the_call()
        {
            // A lifetime of zero makes the first access token already expired, and the refreshed
            // one lasts an hour.
            State.AccessTokenLifetime = TimeSpan.Zero;
            State.RefreshedAccessTokenLifetime = TimeSpan.FromHours(1);
            var worker = SignedIn(out var settings);
            var token = settings.Settings.ServiceToken;
            var (expired, refresh) = (token.AccessToken, token.RefreshToken);

            worker.GetOrganizationSettings();

            var grant = State.TokenGrants.Last();
            Assert.Equal(("refresh", refresh, 200), (grant.Kind, grant.Value, grant.Status));
            Assert.NotEqual(expired, token.AccessToken);
            Assert.False(token.AccessJwt.NeedsRefreshing);
            // The refresh token is kept as it was. Saves is 2: one for the sign-in and one for the
            // renewal.
            Assert.Equal(refresh, token.RefreshToken);
            Assert.Equal(2, settings.Saves);
            var call = State.Requests.Last();
            Assert.Equal(("/orgs/current/settings", 200), (call.Path, call.Status));
            // The settings call itself went out with the renewed access token.
            Assert.Equal("Bearer " + token.AccessToken, call.Authorization);
        }

        [Fact]
        public void GetPublicSigningKey_returns_the_key_the_service_serves()
        {
            // The worker is not signed in, and fetching the key takes just one request, to the
            // public key path.
            Assert.Equal(Tokens.PublicKeyXml, Worker(out _).GetPublicSigningKey());
            Assert.Equal(Host.PublicKeyPath, Assert.Single(State.Requests).Path);
        }
    }
}
