using System;
using System.Linq;
using Prinetor.Tests.Support;
using Prinetor.Windows.Shared.Workers.Audit;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Xunit;

namespace Prinetor.Tests
{
    public class AuditRecordTests
    {
        private const string AudienceA = "0d5b7e1c-6a51-4b43-9c87-1d4f0e5a6b01";
        private const string AudienceB = "7f3e2d1c-0b9a-4877-8665-5443c2b1a002";

        [Fact]
        public void A_user_checked_in_two_audiences_gives_the_record_the_service_expects()
        {
            var guid = Guid.NewGuid();
            var user = AuditFixtures.User(guid, "CN=Ann,OU=Staff,DC=corp,DC=example,DC=com",
                ("givenname", "Ann"), ("mail", "ann-at-corp"), ("department", "Sales"));
            user.SipAddress = "sip:ann@corp.example.com";

            var audiences = new AudienceCollection
            {
                Identifiers = new[] { "department", "mail", "employeeid" },
                Audiences = { AuditFixtures.Audience(AudienceA, true), AuditFixtures.Audience(AudienceB) }
            };

            // Results are read back from memory only; the file name is passed, but nothing in this
            // test reads that file.
            var store = new FileSystemAuditStore(System.IO.Path.GetTempPath(), "unused.json");
            foreach (var audience in audiences.Audiences)
            {
                store.AddResult(AuditFixtures.Check(user, audience));
            }
            // Both checks are of the same user, so the store is expected to merge them into one
            // result, not one result per audience.
            var result = Assert.Single(store.Results.Values);

            var record = new AuditRecord(result, new Audit { audiences = audiences });

            // The fixed identifiers come first, then mail and sipaddress, then the audience
            // identifiers. Mail appears in both lists but is listed only once, so department lands
            // at index 4.
            Assert.Equal(new[] { "objectguid", "distinguishedname", "mail", "sipaddress", "department", "employeeid" },
                record.identifiers.Select(i => i.Identifier));
            Assert.Equal(guid.ToByteArray(), (byte[])record.identifiers[0].Value);
            Assert.Equal("ann-at-corp", record.identifiers[2].Value);
            Assert.Equal("sip:ann@corp.example.com", record.identifiers[3].Value);
            Assert.Equal("Sales", record.identifiers[4].Value);
            // The user has no employeeid, yet the identifier is kept with a null value.
            Assert.Null(record.identifiers[5].Value);

            // Two audiences give three violations, not six: each path appears once and lists both
            // audience ids.
            Assert.Equal(3, record.violations.Count);
            foreach (var path in new[] { "/sn", "/title" })
            {
                var missing = Assert.Single(record.violations, v => v.Path == path);
                Assert.Equal("missing", missing.ViolationType);
                Assert.Equal("#/required", missing.Rule);
                Assert.Equal(new[] { AudienceA, AudienceB }, missing.Audiences);
            }
            var failed = Assert.Single(record.violations, v => v.Path == "/mail");
            Assert.Equal("failed", failed.ViolationType);
            Assert.Equal("#/properties/mail", failed.Rule);
            Assert.Equal(new[] { AudienceA, AudienceB }, failed.Audiences);

            // Sanitizing drops every identifier except objectguid.
            record.SanitizeIdentifiers();
            Assert.Equal("objectguid", Assert.Single(record.identifiers).Identifier);
        }

        [Fact]
        public void A_user_that_keeps_every_rule_has_no_violations()
        {
            var user = AuditFixtures.User(Guid.NewGuid(), "CN=Bob,DC=corp,DC=example,DC=com",
                ("givenname", "Bob"), ("sn", "Stone"), ("mail", "bob@corp.example.com"), ("title", "Clerk"));
            var audiences = new AudienceCollection { Identifiers = new string[0], Audiences = { AuditFixtures.Audience(AudienceA, true) } };

            var result = AuditFixtures.Check(user, audiences.Audiences[0]);

            Assert.Empty(result.Errors);
            Assert.Empty(new AuditRecord(result, new Audit { audiences = audiences }).violations);
        }
    }
}
