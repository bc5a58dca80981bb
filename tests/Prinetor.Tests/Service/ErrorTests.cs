/*
 * Checks how PrinetorWorker reports failures. A refused call becomes a PrinetorServiceException
 * carrying the status, the service's description and message, and the response's request id.
 * ErrorReportingHelper finds that id inside a wrapping exception and copies settings into report
 * data. With no server listening, the worker throws a connection exception and stores no token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Valridor.Windows.Shared.Helpers;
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
        public void The_error_report_gets_the_request_id_of_a_nested_api_error_and_the_signed_in_token()
        {
            var worker = SignedIn(out var settings);
            State.RefuseNext("GET", "/orgs/current/settings", status: 500);
            // ThrowsAny accepts any subtype of PrinetorWorkerApiException. Wrapping it as an inner
            // exception shows the helper searches nested exceptions.
            var ex = new InvalidOperationException("wrapped", Assert.ThrowsAny<PrinetorWorkerApiException>(() => worker.GetOrganizationSettings()));

            Assert.Equal(State.Requests.Last().ResponseRequestId, ErrorReportingHelper.ExtractFirstRequestId(ex));
            // Without an API error anywhere in the chain, the result is an empty string, not null.
            Assert.Equal(string.Empty, ErrorReportingHelper.ExtractFirstRequestId(new Exception("no api error")));

            Dictionary<string, object> data = null;
            // The dictionary starts as null and the helper creates it through the ref parameter.
            ErrorReportingHelper.AddSettingsData(settings.Settings, ref data);
            Assert.Equal(State.OrganizationGuid.ToString(), data["Org ID"]);
            Assert.Equal(State.Scopes, (List<string>)data["Scopes"]);
            Assert.Equal(State.Features, (List<string>)data["Features"]);
            Assert.Equal("ann@corp.example.com", data["User"]);
        }

        [Fact]
        public void A_call_with_no_server_listening_gives_a_connection_exception()
        {
            var worker = Worker(out var settings);
            Fixture.WhileStopped(() =>
                Assert.Throws<PrinetorWorkerApiConnectionException>(() => worker.Authenticate("ann@corp.example.com")));
            Assert.Null(settings.Settings.ServiceToken);
            // State was reset in the base constructor, and the failed call never reached the
            // service, so no request was recorded.
            Assert.Empty(State.Requests);
        }
    }
}
