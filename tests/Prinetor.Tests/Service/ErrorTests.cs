using System.Linq;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Xunit;

namespace Prinetor.Tests.Service
{
    public class ErrorTests : ServiceTest
    {
        public ErrorTests(StandInFixture fixture) : base(fixture) { }

        [Fact]
        public void An_error_answer_carries_the_service_description_message_and_request_id()
        {
            var worker = SignedIn(out _);
            State.RefuseNext("GET", "/orgs/current/settings", status: 503, description: "Maintenance", message: "Back at noon");

            var ex = Assert.Throws<PrinetorServiceException>(() => worker.GetOrganizationSettings());

            var call = State.Requests.Last();
            Assert.True(call.Refused);
            Assert.NotEqual(call.ClientRequestId, call.ResponseRequestId);
            Assert.Equal((503, "Maintenance", "Back at noon", call.ResponseRequestId),
                (ex.HttpStatusCode, ex.PrinetorError.description, ex.PrinetorError.message, ex.RequestId));
        }

        [Fact]
        public void A_call_with_no_server_listening_gives_a_connection_exception()
        {
            var worker = Worker(out var settings);
            Fixture.WhileStopped(() =>
                Assert.Throws<PrinetorWorkerApiConnectionException>(() => worker.Authenticate("ann@corp.example.com")));
            Assert.Null(settings.Settings.ServiceToken);
            Assert.Empty(State.Requests);
        }
    }
}
