using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Prinetor.Tests.Support;
using Prinetor.Windows.Shared.Models;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Xunit;

namespace Prinetor.Tests.Service
{
    public class AuditUploadTests : ServiceTest
    {
        private readonly PrinetorWorker _worker;
        /// <summary>
        /// Kept so a test can swap the signed-in worker's stored token for another one.
        /// </summary>
        private readonly MemorySettingsWorker _settings;
        private readonly AudienceCollection _audiences;

        public AuditUploadTests(StandInFixture fixture) : base(fixture)
        {
            _worker = SignedIn(out _settings);
            // Fetched once per test; Results checks users against the first audience, which the
            // tests treat as the organization's own.
            _audiences = _worker.GetOrganizationAudiences();
        }

        /// <summary>
        /// One user checked against the service's own audience (no mail, an empty title), then
        /// copied for each further user under a fresh GUID.
        /// </summary>
        private List<AuditResult> Results(int count)
        {
            // The check runs once, so every result shares the same Properties and Errors and
            // differs only in its object GUID and distinguished name.
            var checkedOnce = AuditFixtures.Check(AuditFixtures.User(Guid.NewGuid(), "CN=U0", ("title", "")), _audiences.Audiences[0]);
            return Enumerable.Range(0, count).Select(i => new AuditResult(new User
            {
                ObjectGuidBytes = Guid.NewGuid().ToByteArray(), DistinguishedName = $"CN=U{i},DC=corp,DC=example,DC=com",
                Properties = checkedOnce.User.Properties
            }, checkedOnce.Errors)).ToList();
        }

        /// <summary>
        /// Reads a JSON array of strings into a plain array for comparison.
        /// </summary>
        private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()).ToArray();

        [Fact]
        public void An_audit_of_2500_results_is_created_sent_in_3_batches_and_finished_with_its_counts()
        {
            var results = Results(2500);

            // The two counts differ, 2500 and 3000, so the assertions can tell which one lands in
            // RecordCount (3000) and which in AuditRecordCount (2500).
            var audit = _worker.CreateUploadFinalizeAudit(_audiences, results, 2500, 3000, incremental: false);

            var held = Assert.Single(State.Audits);
            Assert.Equal(("external", "FINISHED"), (held.Type, held.State));
            Assert.Equal(State.Identifiers, Strings(held.CreateRequest.GetProperty("identifierProperties")));
            Assert.Equal(new long?[] { 3000, 2500, 2500, 3 },
                new[] { held.RecordCount, held.AuditRecordCount, held.UploadedRecordCount, held.UploadedPageCount });
            // The caller gets its own audit back, holding the counts it reported.
            Assert.Equal((held.Id, held.RecordCount, held.AuditRecordCount, held.UploadedRecordCount, held.UploadedPageCount),
                (audit.id, audit.recordCount, audit.auditRecordCount, audit.uploadedRecordCount, audit.uploadedPageCount));
            // 2500 records in pages of 1000 give 1000, 1000 and 500, which matches the
            // UploadedPageCount of 3 above.
            Assert.Equal(new[] { 1000, 1000, 500 }, held.Batches.Select(b => b.Records.Count));
            Assert.All(held.Batches, b => Assert.True(b.Gzipped));

            var records = held.Records;
            // The first identifier of each record is the base64 form of its user's object GUID
            // bytes, and the records arrive in the same order as the results.
            Assert.Equal(results.Select(r => Convert.ToBase64String(r.User.ObjectGuidBytes)),
                records.Select(r => r.GetProperty("identifiers")[0].GetProperty("value").GetString()));

            // The second record, user U1, stands for all of them, since they share properties and
            // errors.
            var record = records[1];
            var identifiers = record.GetProperty("identifiers").EnumerateArray().ToList();
            Assert.Equal(new[] { "objectguid", "distinguishedname", "mail", "sipaddress", "manager", "title" },
                identifiers.Select(i => i.GetProperty("identifier").GetString()));
            Assert.Equal(results[1].User.DistinguishedName, identifiers[1].GetProperty("value").GetString());
            // The empty title is sent as an empty string, unlike mail and manager, which have no
            // value at all.
            Assert.Equal("", identifiers[5].GetProperty("value").GetString());
            // Absent values (mail, manager) are left out, not sent as null.
            Assert.False(identifiers[2].TryGetProperty("value", out _) || identifiers[4].TryGetProperty("value", out _));

            var audience = State.OrganizationGuid.ToString();
            // The missing mail breaks the required rule and the empty title fails the title
            // property rule. Each violation names just the organization's audience. Ordering by
            // path puts /mail before /title.
            Assert.Equal(new[] { ("missing", "/mail", "#/required", audience), ("failed", "/title", "#/properties/title", audience) },
                record.GetProperty("violations").EnumerateArray()
                    .Select(v => (v.GetProperty("type").GetString(), v.GetProperty("path").GetString(), v.GetProperty("rule").GetString(),
                        Assert.Single(Strings(v.GetProperty("audiences")))))
                    .OrderBy(v => v.Item2));
        }

        [Fact]
        public void A_refused_batch_fails_the_audit_and_the_error_reaches_the_caller()
        {
            // With skipCount 1, the first POST under /audits/ (the first batch) succeeds and the
            // second is refused. That leaves one stored batch and one PATCH setting the audit to
            // FAILED.
            State.RefuseNext("POST", "/audits/", skipCount: 1);

            var ex = Assert.Throws<PrinetorWorkerException>(() => _worker.CreateUploadFinalizeAudit(_audiences, Results(2500), 2500, 2500, false));

            Assert.IsType<PrinetorServiceException>(ex.InnerException);
            var held = Assert.Single(State.Audits);
            Assert.Equal("FAILED", held.State);
            Assert.Single(held.Batches);
            Assert.Equal("FAILED", Assert.Single(held.Patches).GetProperty("state").GetString());
        }

        [Fact]
        public void Only_a_failed_upload_marks_the_audit_failed_not_a_failed_create_or_finish()
        {
            var results = Results(3);
            // The path has no trailing slash, so this refuses creating the audit itself. No audit
            // exists afterwards and no PATCH is sent.
            State.RefuseNext("POST", "/audits");
            Assert.IsType<PrinetorServiceException>(Assert.Throws<PrinetorWorkerException>(
                () => _worker.CreateUploadFinalizeAudit(_audiences, results, 3, 3, true)).InnerException);
            Assert.Empty(State.Audits);
            Assert.DoesNotContain(State.Requests, r => r.Method == "PATCH");

            // Here the finishing PATCH is refused. The incremental audit keeps its RUNNING state
            // and its one batch, and the refused PATCH is the only one sent.
            State.RefuseNext("PATCH", "/audits/");
            Assert.Throws<PrinetorWorkerException>(() => _worker.CreateUploadFinalizeAudit(_audiences, results, 3, 3, true));
            var held = Assert.Single(State.Audits);
            Assert.Equal(("externalIncremental", "RUNNING"), (held.Type, held.State));
            Assert.Single(held.Batches);
            Assert.Single(State.Requests, r => r.Method == "PATCH");
        }

        [Fact]
        public void FinalizeAudit_renews_a_stored_token_that_needs_refreshing()
        {
            var audit = _worker.CreateAudit(_audiences, false);
            // From now on, sign-ins hand out an access token that is already expired, while a
            // refreshed one lasts an hour.
            State.AccessTokenLifetime = TimeSpan.Zero;
            State.RefreshedAccessTokenLifetime = TimeSpan.FromHours(1);
            SignedIn(out var expired);
            // A second worker signs in to obtain an expired access token, which is copied into the
            // first worker's settings, so FinalizeAudit must refresh before its PATCH.
            _settings.Settings.ServiceToken.AccessToken = expired.Settings.ServiceToken.AccessToken;

            _worker.FinalizeAudit(audit);

            Assert.Equal("FINISHED", Assert.Single(State.Audits).State);
            Assert.Equal(("refresh", 200), (State.TokenGrants.Last().Kind, State.TokenGrants.Last().Status));
            Assert.Equal(("PATCH", 200), (State.Requests.Last().Method, State.Requests.Last().Status));
        }
    }
}
