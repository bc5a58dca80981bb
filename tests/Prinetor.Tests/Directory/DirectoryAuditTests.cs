using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Schema;
using Prinetor.Tests.Support;
using Prinetor.Windows.Shared.Helpers;
using Prinetor.Windows.Shared.Workers.Audit;
using Xunit;
using static Prinetor.Tests.Ldap.DirectoryStandIn;

namespace Prinetor.Tests.Ldap
{
    public class DirectoryAuditTests : IClassFixture<DirectoryStandIn>
    {
        private readonly DirectoryStandIn _dir;
        public DirectoryAuditTests(DirectoryStandIn dir) => _dir = dir;

        private static FileSystemAuditStore Store() => new FileSystemAuditStore(Path.GetTempPath(), "unused.json");

        // Enabled users with a mail address, as the analyzer's default query asks.
        private static string[] Audited(string underDn = null) => Entries("user")
            .Where(u => ((int)u["userAccountControl"] & 2) == 0 && u["mail"] != null)
            .Where(u => underDn == null || Dn(u).EndsWith("," + underDn))
            .Select(Id).OrderBy(g => g).ToArray();

        [Fact]
        public void The_constructor_is_refused_by_the_licence_check()
        {
            Assert.Throws<JSchemaException>(() => new AdWorker(_dir.Server));
        }

        [Fact]
        public void Full_audit_checks_each_queried_user_against_every_audience_over_several_pages()
        {
            var audiences = Audiences();
            var store = Store();
            var pagesBefore = _dir.Pages("(mail=*)");

            _dir.Worker().FullAudit(audiences, DefaultQuery, store);

            var expected = Audited();
            Assert.Equal(expected, store.Results.Keys.OrderBy(k => k));
            Assert.Equal(expected.Length, store.RecordsAudited);
            Assert.Equal(expected.Length, store.TotalRecords);
            Assert.True(_dir.Pages("(mail=*)") - pagesBefore > 1);
            Assert.All(store.Results.Values, r => Assert.True(r.User.Properties.ContainsKey("department")));

            // A user without a title fails the required rule once per audience; the rest pass.
            var untitled = Entries("user").Where(u => u["title"] == null).Select(Id).ToList();
            Assert.Contains(Id(User("dave")), untitled);
            foreach (var (guid, result) in store.Results)
            {
                Assert.Equal(untitled.Contains(guid) ? audiences.Audiences.Select(a => a.AudienceId) : new string[0],
                    result.Errors.Select(e => e.Audience.Single().AudienceId));
                Assert.All(result.Errors, e => Assert.Equal(new[] { "title" }, (IEnumerable<string>)e.Value));
                Assert.All(result.Errors, e => Assert.Equal(ErrorType.Required, e.ErrorType));
            }
        }

        [Fact]
        public void Nested_scopes_are_pruned_so_each_user_is_audited_and_counted_once()
        {
            string staff = Dn(Ou("Staff")), sales = Dn(Ou("Sales"));
            var store = Store();
            var worker = _dir.Worker();
            var seen = new ConcurrentBag<string>();
            worker.AuditProgress += (_, e) => seen.Add(((AuditProgressAuditedUserEventArgs)e).UserName);

            worker.FullAudit(Audiences(staff, sales), DefaultQuery, store);

            var expected = Audited(staff);
            Assert.Contains(Audited(sales)[0], expected);
            Assert.Equal(expected, store.Results.Keys.OrderBy(k => k));
            Assert.Equal(expected.Length, store.RecordsAudited);
            Assert.Equal(expected.Length, seen.Count);
            Assert.Equal(expected.Length, seen.Distinct().Count());
        }

        [Fact]
        public async Task Pause_holds_the_audit_between_pages_until_continue()
        {
            var queue = new ThreadMessageQueue<BasicThreadMessages>();
            var store = Store();
            queue.Enqueue(BasicThreadMessages.Pause);
            var pagesBefore = _dir.Pages("(mail=*)");

            var audit = Task.Run(() => _dir.Worker(queue).FullAudit(Audiences(), DefaultQuery, store));

            await Task.WhenAny(audit, Task.Delay(1000));
            Assert.False(audit.IsCompleted);
            var firstPage = store.Results.Count;
            await Task.Delay(300);
            Assert.Equal(firstPage, store.Results.Count);
            Assert.Equal(1, _dir.Pages("(mail=*)") - pagesBefore);
            Assert.InRange(firstPage, 1, Audited().Length - 1);

            queue.Enqueue(BasicThreadMessages.Continue);
            Assert.Same(audit, await Task.WhenAny(audit, Task.Delay(10000)));
            await audit;
            Assert.Equal(Audited().Length, store.Results.Count);
        }

        [Fact]
        public void An_audit_without_a_master_audience_is_an_AuditWorkerException()
        {
            var audiences = Audiences();
            audiences.Audiences[0].Master = false;

            var ex = Assert.Throws<AuditWorkerException>(() => _dir.Worker().FullAudit(audiences, DefaultQuery, Store()));
            Assert.IsType<InvalidOperationException>(ex.InnerException);
        }

        [Fact]
        public void An_audit_with_no_directory_listening_is_an_AuditWorkerConnectionException()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var server = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Assert.Throws<AuditWorkerConnectionException>(() => AdWorkerBehindLicence.Create(server).FullAudit(Audiences(), DefaultQuery, Store()));
        }

        [Fact]
        public void A_directory_lost_in_the_middle_of_the_audit_is_an_AuditWorkerConnectionException()
        {
            var dir = new DirectoryStandIn();
            var worker = dir.Worker();
            var stopped = 0;
            // The stand-in stops at the first audited user, before the next page is asked for.
            worker.AuditProgress += (_, e) => { if (Interlocked.Exchange(ref stopped, 1) == 0) dir.Dispose(); };

            Assert.Throws<AuditWorkerConnectionException>(() => worker.FullAudit(Audiences(), DefaultQuery, Store()));
        }
    }
}
