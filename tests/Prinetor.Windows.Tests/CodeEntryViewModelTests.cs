/*
 * Checks CodeEntryViewModel against the ServiceStandIn process. Submit posts the address as a
 * contact form and moves on to the directory connection screen, even when the post is refused.
 * CanSubmit and StatusMessage accept only well-formed work addresses.
 */
using System.Linq;
using Caliburn.Micro;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Analyzer.ViewModels;
using Prinetor.Windows.Analyzer.Workers;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Prinetor.Windows.Tests.Support;
using Xunit;

namespace Prinetor.Windows.Tests
{
    /// <summary>
    /// Shares the one ServiceStandIn process with the other classes in this collection; their tests
    /// never run in parallel.
    /// </summary>
    [Collection("service")]
    public class CodeEntryViewModelTests
    {
        private readonly ServiceStandIn _service;
        private readonly EventAggregator _eventAggregator = new EventAggregator();
        private readonly CodeEntryViewModel _screen;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with reset
        /// ServiceStandIn state and its own settings folder.
        /// </summary>
        public CodeEntryViewModelTests(ServiceStandIn service)
        {
            _service = service;
            _service.Control("reset");
            Folders.UseTempAppData();
            var settings = new SettingsWorker();
            _screen = new CodeEntryViewModel(null, _eventAggregator, new PrinetorWorker(settings), new HubSpotWorker(settings), settings, null);
        }

        [Fact]
        public void Submit_posts_the_contact_to_HubSpot_then_asks_for_the_directory_connection()
        {
            var screens = new ScreenRequests(_eventAggregator);
            _screen.EmailAddress = "ann@corp.example.com";
            _screen.Submit();

            Assert.Equal(ChangeViewEvent.Views.DirectoryConnection, screens.Next<ChangeViewEvent>().View);
            // Single fails unless exactly one form post reached the service.
            var post = _service.State()["hubSpotPosts"].Single();
            Assert.Equal("ann@corp.example.com", (string)post["fields"]["email"]);
            Assert.Equal("Valridor Analyzer", (string)post["fields"]["lead_source"]);
        }

        [Fact]
        public void A_refused_post_still_moves_on()
        {
            // The service rejects form posts under /uploads/form until the next reset.
            _service.Control("refuse", new { method = "POST", pathPrefix = "/uploads/form" });
            var screens = new ScreenRequests(_eventAggregator);
            _screen.EmailAddress = "ann@corp.example.com";
            _screen.Submit();

            Assert.Equal(ChangeViewEvent.Views.DirectoryConnection, screens.Next<ChangeViewEvent>().View);
            // The refused post is the only request recorded.
            Assert.True((bool)_service.State()["requests"].Single()["refused"]);
        }

        /// <summary>
        /// A personal mail domain and an address without a dotted domain are refused with different
        /// messages; an empty address gives no message at all.
        /// </summary>
        [Theory]
        [InlineData("Pat@GMAIL.com", false, "Please use your work email address.")]
        [InlineData("ann@corp", false, "Please enter a valid email address.")]
        [InlineData("ann@acme.com", true, "")]
        [InlineData("", false, null)]
        public void CanSubmit_takes_only_a_valid_work_address(string address, bool canSubmit, string message)
        {
            // Setting the address alone updates both CanSubmit and StatusMessage.
            _screen.EmailAddress = address;

            Assert.Equal(canSubmit, _screen.CanSubmit);
            Assert.Equal(message, _screen.StatusMessage);
        }
    }
}
