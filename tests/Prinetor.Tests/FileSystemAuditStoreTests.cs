using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Schema;
using Prinetor.Tests.Support;
using Prinetor.Windows.Shared.Models;
using Prinetor.Windows.Shared.Workers.Audit;
using Xunit;

namespace Prinetor.Tests
{
    public class FileSystemAuditStoreTests
    {
        [Fact]
        public void Results_merge_per_user_and_round_trip_through_the_file()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var first = AuditFixtures.Audience("0d5b7e1c-6a51-4b43-9c87-1d4f0e5a6b01", true);
            var second = AuditFixtures.Audience("7f3e2d1c-0b9a-4877-8665-5443c2b1a002");
            var ann = AuditFixtures.User(Guid.NewGuid(), "CN=Ann,DC=corp,DC=example,DC=com", ("givenname", "Ann"), ("sn", "Lee"), ("mail", "ann@corp.example.com"));
            var bob = AuditFixtures.User(Guid.NewGuid(), "CN=Bob,DC=corp,DC=example,DC=com", ("givenname", "Bob"), ("sn", "Stone"), ("mail", "bob@corp.example.com"), ("title", "Clerk"));

            var store = new FileSystemAuditStore(dir, "audit.json");
            store.AddResult(AuditFixtures.Check(ann, first));
            var kept = store.Results[ann.ObjectGuidFormatted];
            store.AddResult(AuditFixtures.Check(ann, second));
            store.AddResult(AuditFixtures.Check(bob, first));

            // The second audience's result is merged into the stored one.
            Assert.Same(kept, store.Results[ann.ObjectGuidFormatted]);
            Assert.Equal(2, kept.Errors.Count);
            Assert.Equal(2, store.Results.Count);

            store.Flush();
            Assert.True(File.Exists(Path.Combine(dir, "audit.json")));

            var loaded = new FileSystemAuditStore(dir, "audit.json");
            Assert.True(loaded.LoadResults());
            Assert.Equal(store.Results.Keys.OrderBy(k => k), loaded.Results.Keys.OrderBy(k => k));

            var annLoaded = loaded.Results[ann.ObjectGuidFormatted];
            Assert.Equal(ann.DistinguishedName, annLoaded.User.DistinguishedName);
            Assert.Equal(ann.ObjectGuid, annLoaded.User.ObjectGuid);
            Assert.Equal(2, annLoaded.Errors.Count);
            Assert.All(annLoaded.Errors, e => Assert.Equal(ErrorType.Required, e.ErrorType));
            Assert.Equal(new[] { first.AudienceId, second.AudienceId }, annLoaded.Errors.Select(e => e.Audience.Single().AudienceId));
            Assert.Empty(loaded.Results[bob.ObjectGuidFormatted].Errors);
        }

        [Fact]
        public void Results_added_for_one_user_from_several_threads_are_all_kept()
        {
            var ann = AuditFixtures.User(Guid.NewGuid(), "CN=Ann,DC=corp,DC=example,DC=com", ("givenname", "Ann"), ("sn", "Lee"), ("mail", "ann@corp.example.com"));
            var result = AuditFixtures.Check(ann, AuditFixtures.Audience(Guid.NewGuid().ToString(), true));
            var store = new FileSystemAuditStore(Path.GetTempPath(), "unused.json");

            Parallel.For(0, 50000, _ => store.AddResult(new AuditResult(ann, Enumerable.Repeat(result.Errors.Single(), 20).ToList())));

            Assert.Equal(50000 * 20, store.Results[ann.ObjectGuidFormatted].Errors.Count);
        }

        [Fact]
        public void Loading_a_missing_file_is_false()
        {
            var store = new FileSystemAuditStore(Directory.CreateTempSubdirectory().FullName, "none.json");
            Assert.False(store.LoadResults());
        }
    }
}
