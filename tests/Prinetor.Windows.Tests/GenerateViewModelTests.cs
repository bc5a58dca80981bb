/*
 * Checks GenerateViewModel.Save against the ServiceStandIn process in three cases: upload
 * accepted, service stopped and upload refused. Every test starts from the same two audit results
 * in a file store, one complete and one missing its title. So the expected counts are two users
 * audited and one with errors. Save reports its outcome only as a screen-change event, so
 * ScreenRequests must be subscribed before Save runs.
 */
using System.IO;
using System.Linq;
using Caliburn.Micro;
using Newtonsoft.Json.Schema;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Models;
using Prinetor.Windows.Analyzer.ViewModels;
using Prinetor.Windows.Analyzer.Workers;
using Prinetor.Windows.Shared.Workers.Audit;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Prinetor.Windows.Tests.Support;
using Xunit;

namespace Prinetor.Windows.Tests
{
    /// <summary>
    /// Shares the process with the other service tests, so Stop and Start must leave it running.
    /// </summary>
    [Collection("service")]
    public class GenerateViewModelTests
    {
        private readonly ServiceStandIn _service;
        private readonly EventAggregator _eventAggregator = new EventAggregator();
        private readonly SettingsWorker _settings;
        private readonly GenerateViewModel _screen;

        /// <summary>
        /// The report screen as the analysis leaves it: two users under the default rules, one
        /// without a title.
        /// </summary>
        public GenerateViewModelTests(ServiceStandIn service)
        {
            _service = service;
            _service.Control("reset");
            Folders.UseTempAppData();
            _settings = new SettingsWorker();
            _settings.Settings.UserEmailAddress = "ann@corp.example.com";

            var audiences = AudienceCollectionFactory.GetDefaultAudienceCollection(JSchema.Parse(Resources.AdUserSchema), "0d5b7e1c-6a51-4b43-9c87-1d4f0e5a6b01");
            // Both counts are 2, which the online test expects back as records and recordCount.
            var store = new FileSystemAuditStore(_settings.AppFileStore, "audit.json") { RecordsAudited = 2, TotalRecords = 2 };
            store.AddResult(Results.Check(audiences.Audiences[0], ("givenname", "Ann"), ("sn", "Lee"), ("mail", "ann@corp.example.com"), ("title", "Clerk"),
                ("department", "Sales"), ("manager", "CN=Bob,DC=corp,DC=example,DC=com")));
            // This user has no title, so it carries the single error the report counts.
            store.AddResult(Results.Check(audiences.Audiences[0], ("givenname", "Bob"), ("sn", "Stone"), ("mail", "bob@corp.example.com"),
                ("department", "Sales"), ("manager", "CN=Cy,DC=corp,DC=example,DC=com")));
            _screen = new GenerateViewModel(null, _eventAggregator, new PrinetorWorker(_settings), _settings, null) { AuditResultsStore = store, Audiences = audiences };
        }

        [Fact]
        public void Save_uploads_the_results_and_asks_for_the_finished_screen_online()
        {
            var screens = new ScreenRequests(_eventAggregator);
            _screen.Save();

            Assert.False(screens.Next<ChangeViewFinishedEvent>().Offline);
            var audit = _service.State()["audits"].Single();
            Assert.Equal("FINISHED", (string)audit["state"]);
            // records and recordCount both carry the 2 set on the store.
            Assert.Equal(2, (int)audit["records"]);
            Assert.Equal(2, (int)audit["recordCount"]);
        }

        [Fact]
        public void With_no_service_Save_writes_the_offline_report_and_asks_for_the_finished_screen_offline()
        {
            var screens = new ScreenRequests(_eventAggregator);
            // With the process stopped every call to the service fails, so Save must fall back to
            // the offline report.
            _service.Stop();
            try
            {
                _screen.Save();
                Assert.True(screens.Next<ChangeViewFinishedEvent>().Offline);
            }
            finally
            {
                // Restarted in finally, so a failed assert does not leave the shared process down
                // for later tests.
                _service.Start();
            }

            var report = File.ReadAllText(Path.Combine(_settings.AppFileStore, "report.html"));
            // These stats follow from the fixture: two users audited, and Bob's missing title is
            // the only error.
            Assert.Contains("var stats = {\"usersAudited\":2,\"usersWithErrors\":1,\"errorsByAttribute\":{\"title\":1}};", report);
            Assert.Contains(Resources.ReportScript, report);
        }

        [Fact]
        public void A_refused_upload_goes_to_the_error_screen()
        {
            // Answers POST requests under /audits with status 500.
            _service.Control("refuse", new { method = "POST", pathPrefix = "/audits", status = 500 });
            var screens = new ScreenRequests(_eventAggregator);
            _screen.Save();

            // A failed upload, unlike an unreachable service, ends on the error screen and not on
            // the offline report.
            Assert.IsType<PrinetorWorkerException>(screens.Next<ChangeErrorViewEvent>().Ex);
        }
    }
}
