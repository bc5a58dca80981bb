using System;
using System.IO;
using System.Linq;
using Prinetor.Windows.Shared.Workers.Audit;
using Xunit;
using static Prinetor.Tests.Ldap.DirectoryStandIn;

namespace Prinetor.Tests.Ldap
{
    /// <summary>Each test changes a different user, so their order does not matter.</summary>
    public class DirectoryUpdateTests : IClassFixture<DirectoryStandIn>
    {
        private static readonly string[] Props = { "title", "employeeID", "telephoneNumber", "manager" };
        private readonly DirectoryStandIn _dir;
        public DirectoryUpdateTests(DirectoryStandIn dir) => _dir = dir;

        [Fact]
        public void SetAdInfo_replaces_adds_and_removes_attributes()
        {
            var worker = _dir.Worker();
            var grace = GuidOf(User("grace"));
            Assert.Null(User("grace")["employeeID"]);

            worker.SetAdInfo(grace, "title", "Sales Lead", BaseDn);
            worker.SetAdInfo(grace, "employeeID", "E2001", BaseDn);
            worker.SetAdInfo(grace, "telephoneNumber", null, BaseDn);

            var user = worker.GetUser(grace, Props, BaseDn, new string[0]);
            Assert.Equal("Sales Lead", user.Properties["title"]);
            Assert.Equal("E2001", user.Properties["employeeid"]);
            Assert.False(user.Properties.ContainsKey("telephonenumber"));
        }

        [Fact]
        public void A_manager_given_as_a_base64_guid_is_stored_as_that_managers_dn()
        {
            var worker = _dir.Worker();
            var erin = GuidOf(User("erin"));
            Assert.NotEqual(Dn(User("alice")), (string)User("erin")["manager"]);

            worker.SetAdInfo(erin, "manager", Convert.ToBase64String(GuidOf(User("alice")).ToByteArray()), BaseDn);

            var user = worker.GetUser(erin, Props, BaseDn, new[] { "mail" });
            Assert.Equal(Dn(User("alice")), user.ManagerDistinguishedName);
            Assert.Equal(GuidOf(User("alice")), user.Manager.ObjectGuid);
        }

        [Fact]
        public void An_unknown_user_an_unknown_manager_or_a_manager_not_in_base64_is_an_AdException()
        {
            var worker = _dir.Worker();
            var bob = GuidOf(User("bob"));

            Assert.Throws<AdException>(() => worker.SetAdInfo(Guid.NewGuid(), "title", "Clerk", BaseDn));
            Assert.Throws<AdException>(() => worker.SetAdInfo(bob, "manager", Convert.ToBase64String(Guid.NewGuid().ToByteArray()), BaseDn));
            var wrapped = Assert.Throws<AdException>(() => worker.SetAdInfo(bob, "manager", Dn(User("alice")), BaseDn));
            Assert.IsType<FormatException>(wrapped.InnerException);
            Assert.Equal((string)User("bob")["manager"], worker.GetUser(bob, Props, BaseDn, new string[0]).ManagerDistinguishedName);
        }

        [Fact]
        public void Incremental_audit_checks_only_users_changed_since_the_bookmark_and_returns_the_new_one()
        {
            var worker = _dir.Worker();
            var carol = GuidOf(User("carol"));
            // The last change before the bookmark is to a user the query matches, changed before it.
            worker.SetAdInfo(GuidOf(User("svc-prinetor")), "department", "Operations", BaseDn);
            var bookmark = new AdSyncBookmark { HighestCommittedUsn = worker.GetHighestCommittedUsn() };
            worker.SetAdInfo(carol, "title", "Senior Account Executive", BaseDn);
            var store = new FileSystemAuditStore(Path.GetTempPath(), "unused.json");

            var next = worker.IncrementalAudit(Audiences(), "(&(objectClass=user)(objectCategory=person)#ADDITIONAL-FILTERS#)", store, bookmark);

            Assert.Equal(new[] { Id(User("carol")) }, store.Results.Keys);
            Assert.Equal("Senior Account Executive", store.Results.Values.Single().User.Properties["title"]);
            Assert.Equal(1, store.RecordsAudited);
            Assert.Equal(0, store.TotalRecords);
            Assert.Equal(worker.GetHighestCommittedUsn(), next.HighestCommittedUsn);
            Assert.True(long.Parse(next.HighestCommittedUsn) > long.Parse(bookmark.HighestCommittedUsn));
        }
    }
}
