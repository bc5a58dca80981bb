using System;
using System.Linq;
using Newtonsoft.Json.Schema;
using Prinetor.Windows.Shared.Workers.Prinetor;
using ServiceStandIn;
using Xunit;

namespace Prinetor.Tests.Service
{
    public class DeviceAndSettingsTests : ServiceTest
    {
        public DeviceAndSettingsTests(StandInFixture fixture) : base(fixture) { }

        [Fact]
        public void The_organization_audience_is_flagged_as_master_and_the_others_are_not()
        {
            var other = new AudienceConfig();
            State.ExtraAudiences.Add(other);
            var worker = SignedIn(out _);

            var audiences = worker.GetOrganizationAudiences();

            Assert.Equal(State.Identifiers, audiences.Identifiers);
            // The organization audience comes first and is the only one with Master set.
            Assert.Equal(new[] { (State.OrganizationGuid.ToString(), true), (other.AudienceId, false) },
                audiences.Audiences.Select(a => (a.AudienceId, a.Master)));
            Assert.All(audiences.Audiences, a => Assert.NotNull(a.Schema));

            // Without the organization's own audience there is nothing to flag, and the call fails.
            State.IncludeMasterAudience = false;
            Assert.Throws<InvalidOperationException>(() => worker.GetOrganizationAudiences());
        }

        [Fact]
        public void An_unreadable_schema_gives_JSchemaReaderException()
        {
            // The schema parser's exception reaches the caller as JSchemaReaderException, not
            // wrapped in a worker exception.
            State.MasterSchemaText = StandInState.UnreadableSchemaText;
            Assert.Throws<JSchemaReaderException>(() => SignedIn(out _).GetOrganizationAudiences());
        }

        [Fact]
        public void Organization_and_device_settings_are_the_ones_the_service_holds()
        {
            // The run time is set in UTC, and the returned time is converted to UTC before
            // comparing, so the kind of DateTime the worker returns does not matter.
            State.DailyRunTime = new DateTime(2024, 5, 6, 2, 30, 0, DateTimeKind.Utc);
            State.StoreProfileData = false;
            var device = Device(out var user, out _);

            var org = user.GetOrganizationSettings();
            var settings = device.GetDeviceSettings();

            Assert.Equal((State.DailyRunTime, State.StoreProfileData), (org.DailyFullAuditTime?.ToUniversalTime(), org.StoreProfileData));
            Assert.Equal((State.QueueHostName, State.QueueVirtualHost, State.QueueUserName, State.QueuePassword, State.QueueConnectionString),
                (settings.QueueHostName, settings.QueueVirtualHost, settings.QueueUserName, settings.QueuePassword, settings.QueueConnectionString));
            Assert.True(settings.IsValidConfiguration);
        }

        [Fact]
        public void A_device_reports_its_server_and_heartbeat_and_a_replaced_device_loses_its_old_code()
        {
            var device = Device(out var user, out var userSettings);
            var userJwt = userSettings.Settings.ServiceToken.AccessJwt;

            // The server name given here comes back as the connection's DomainController below.
            device.UpdateDeviceRegistration("dc1.corp.example.com");
            device.SendHeartBeat();
            var held = Assert.Single(State.Devices);
            var heartbeat = Assert.Single(held.Heartbeats);
            // Every call of one worker carries the same session id.
            Assert.Single(State.Requests.Where(r => r.Path.StartsWith("/devices")).Select(r => r.SessionId).Distinct(), heartbeat.SessionId);

            var connection = Assert.Single(user.GetRegisteredDevices(userJwt).CurrentConnections);
            Assert.Equal((held.Id, held.Code, "dc1.corp.example.com"), (connection.Id, connection.Code, connection.DomainController));
            Assert.Equal((heartbeat.Client, heartbeat.Version, heartbeat.Timestamp),
                (connection.LastHeartbeat.Client, connection.LastHeartbeat.Version, connection.LastHeartbeat.Timestamp));

            var oldCode = new Valridor.Windows.Shared.Workers.Prinetor.Models.DeviceCode { Code = held.Code };
            var newCode = user.ReplaceDevice(held.Id, userJwt);
            // After the replacement the record holds the new code and is no longer activated.
            Assert.Equal((held.Code, false), (newCode.Code, held.Activated));
            Assert.NotEqual(oldCode.Code, newCode.Code);
            // A fresh worker signing in with the old code is refused by the service.
            Assert.Throws<PrinetorServiceException>(() => Worker(out _).AuthenticateDevice(oldCode));
        }
    }
}
