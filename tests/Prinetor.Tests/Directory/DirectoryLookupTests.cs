using System;
using System.Linq;
using Prinetor.Windows.Shared.Workers.Audit;
using Xunit;
using static Prinetor.Tests.Ldap.DirectoryStandIn;
using static Prinetor.Windows.Shared.Workers.Audit.AdWorker;

namespace Prinetor.Tests.Ldap
{
    public class DirectoryLookupTests : IClassFixture<DirectoryStandIn>
    {
        private static readonly string[] Props = { "title", "department" };
        private readonly DirectoryStandIn _dir;
        public DirectoryLookupTests(DirectoryStandIn dir) => _dir = dir;

        [Fact]
        public void The_rootDSE_gives_the_default_naming_context_and_the_highest_committed_usn()
        {
            var worker = _dir.Worker();
            var highest = Data["entries"].Select(e => e["attributes"]).Max(a => (long?)a["uSNChanged"] ?? 0);

            Assert.Equal(BaseDn, worker.GetDefaultDn());
            Assert.Equal(highest.ToString(), worker.GetHighestCommittedUsn());
        }

        [Fact]
        public void GetUser_by_email_upn_dn_and_guid_returns_the_user_with_its_manager()
        {
            var carol = User("carol");
            var manager = Entries("user").Single(u => Dn(u) == (string)carol["manager"]);
            var worker = _dir.Worker();

            var found = new[]
            {
                worker.GetUser(SearchProperty.Email, (string)carol["mail"], Props, BaseDn, BasicUserAttributes),
                worker.GetUser(SearchProperty.Upn, (string)carol["userPrincipalName"], Props, BaseDn, BasicUserAttributes),
                worker.GetUser(SearchProperty.DistinguishedName, Dn(carol), Props, BaseDn, BasicUserAttributes),
                worker.GetUser(GuidOf(carol), Props, BaseDn, BasicUserAttributes),
            };

            Assert.All(found, user =>
            {
                Assert.Equal(GuidOf(carol), user.ObjectGuid);
                Assert.Equal((string)carol["title"], user.Properties["title"]);
                Assert.Equal(GuidOf(manager), user.Manager.ObjectGuid);
                Assert.Equal((string)manager["mail"], user.Manager.Email);
                // Only one level: the manager's own manager is not looked up.
                Assert.Equal((string)manager["manager"], user.Manager.ManagerDistinguishedName);
                Assert.Null(user.Manager.Manager);
            });
        }

        [Fact]
        public void The_manager_is_left_unset_without_a_manager_or_manager_properties()
        {
            var worker = _dir.Worker();
            var topUser = Entries("user").First(u => u["manager"] == null);

            Assert.Null(worker.GetUser(GuidOf(topUser), Props, BaseDn, BasicUserAttributes).Manager);
            Assert.Null(worker.GetUser(GuidOf(User("carol")), Props, BaseDn, new string[0]).Manager);
        }

        [Fact]
        public void An_unknown_user_is_an_AdException()
        {
            var worker = _dir.Worker();

            Assert.Throws<AdException>(() => worker.GetUser(SearchProperty.Email, "nobody@corp.example.com", Props, BaseDn, BasicUserAttributes));
            Assert.Throws<AdException>(() => worker.GetUser(Guid.NewGuid(), Props, BaseDn, BasicUserAttributes));
        }

        [Theory]
        [InlineData("grace", "givenName")]
        [InlineData("bob", "sn")]
        public void FindUsers_finds_by_the_start_of_a_name(string sam, string attribute)
        {
            var term = ((string)User(sam)[attribute]).Substring(0, 3).ToLower();
            var expected = Entries("user").Where(u => new[] { "givenName", "sn", "mail" }
                .Any(a => ((string)u[a] ?? "").StartsWith(term, StringComparison.OrdinalIgnoreCase))).Select(Dn);

            Assert.Equal(expected.OrderBy(d => d), _dir.Worker().FindUsers(term, BaseDn, 10).Select(u => u.DistinguishedName).OrderBy(d => d));
        }

        [Fact]
        public void FindUsers_with_two_words_finds_either_and_keeps_the_first_past_the_size_limit()
        {
            var worker = _dir.Worker();
            var carol = User("carol");
            var dave = User("dave");

            var both = worker.FindUsers((string)carol["givenName"] + " " + (string)dave["sn"], BaseDn, 10);
            Assert.Equal(new[] { Dn(carol), Dn(dave) }.OrderBy(d => d), both.Select(u => u.DistinguishedName).OrderBy(d => d));

            Assert.Single(worker.FindUsers((string)carol["givenName"] + " " + (string)dave["sn"], BaseDn, 1));
            // Filter characters in the term are matched literally.
            Assert.Empty(worker.FindUsers("*", BaseDn, 10));
        }

        [Fact]
        public void FindOUs_lists_every_OU_over_several_pages()
        {
            var pagesBefore = _dir.Pages("organizationalUnit");

            var ous = _dir.Worker().FindOUs(BaseDn);

            Assert.Equal(Entries("organizationalUnit").Select(Dn).OrderBy(d => d), ous.Select(o => o.DistinguishedName).OrderBy(d => d));
            Assert.True(_dir.Pages("organizationalUnit") - pagesBefore > 1);
        }

        [Fact]
        public void FindOUs_with_a_term_finds_an_OU_by_part_of_its_name()
        {
            var sales = Ou("Sales");

            var found = _dir.Worker().FindOUs(((string)sales["name"]).Substring(1, 3), BaseDn, 10);

            Assert.Equal(Dn(sales), found.Single().DistinguishedName);
            Assert.Equal((string)sales["name"], found.Single().Name);
        }

        [Fact]
        public void FindAttributes_walks_the_user_classes_and_offers_only_text_and_number_attributes()
        {
            var worker = _dir.Worker();

            Assert.Contains("telephoneNumber", worker.FindAttributes("tele").Select(a => a.DisplayName));
            Assert.Contains("description", worker.FindAttributes("DESC").Select(a => a.DisplayName));
            Assert.DoesNotContain("manager", worker.FindAttributes("man").Select(a => a.DisplayName));
            Assert.DoesNotContain("distinguishedName", worker.FindAttributes("dis").Select(a => a.DisplayName));
            Assert.Empty(worker.FindAttributes("thumb"));
            Assert.Throws<ArgumentException>(() => worker.FindAttributes(""));
        }
    }
}
