/*
 * Runs AnalyzeViewModel.Analyze up to the AdWorker licence refusal. It also checks that the
 * default audience collection passes a complete user and reports the attributes a flawed user
 * lacks or gets wrong.
 */
using System.Linq;
using Caliburn.Micro;
using Newtonsoft.Json.Schema;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Models;
using Prinetor.Windows.Analyzer.ViewModels;
using Prinetor.Windows.Analyzer.Workers;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Tests.Support;
using Xunit;

namespace Prinetor.Windows.Tests
{
    public class AnalyzeViewModelTests
    {
        [Fact]
        public void Analyze_sends_the_licence_refusal_of_the_AdWorker_to_the_error_screen()
        {
            // Must run before SettingsWorker is made, so that its files go to a fresh temporary
            // folder.
            Folders.UseTempAppData();
            var eventAggregator = new EventAggregator();
            // Subscribed before Analyze, so no screen change is missed, whichever thread raises
            // it.
            var screens = new ScreenRequests(eventAggregator);
            var screen = new AnalyzeViewModel(null, eventAggregator, new SettingsWorker(), null) { Server = "dc1.corp.example.com", BaseDN = "OU=Staff,DC=corp,DC=example,DC=com" };

            screen.Analyze();

            Assert.IsType<JSchemaException>(screens.Next<ChangeErrorViewEvent>().Ex);
            // The rules were made before the refusal, scoped to the BaseDN given.
            var audiences = (AudienceCollection)typeof(AnalyzeViewModel).GetField("_audiences", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(screen);
            Assert.Equal(new[] { "OU=Staff,DC=corp,DC=example,DC=com" }, audiences.Audiences.Single(a => a.Master).RawScopes);
        }

        [Fact]
        public void The_default_rules_pass_a_complete_user_and_flag_missing_or_malformed_attributes()
        {
            // The same schema resource and id string that GenerateViewModelTests builds its
            // audiences from.
            var audiences = AudienceCollectionFactory.GetDefaultAudienceCollection(JSchema.Parse(Resources.AdUserSchema), "0d5b7e1c-6a51-4b43-9c87-1d4f0e5a6b01");
            var master = audiences.Audiences.Single();
            Assert.True(master.Master);
            Assert.Equal(AudienceCollection.ResourceType.aduser, audiences.Resource);
            Assert.Equal(new[] { "objectguid" }, audiences.Identifiers);

            // Seven attributes. The flawed user below also omits telephonenumber, and that is not
            // reported, so the default rules do not require it.
            var complete = Results.Check(master, ("givenname", "Ann"), ("sn", "Lee"), ("mail", "ann@corp.example.com"), ("title", "Clerk"),
                ("department", "Sales"), ("telephonenumber", "+1 555 0100"), ("manager", "CN=Bob,DC=corp,DC=example,DC=com"));
            Assert.Empty(complete.Errors);

            var flawed = Results.Check(master, ("givenname", ""), ("sn", "Lee"), ("mail", "ann at corp"), ("title", "Clerk"), ("department", "Sales"));
            // The empty givenname and the malformed mail are flagged along with the missing
            // manager; keys are sorted so the order AuditStats keeps does not matter.
            Assert.Equal(new[] { "givenname", "mail", "manager" }, new Prinetor.Windows.Shared.Models.AuditStats(new[] { flawed }).ErrorsByAttribute.Keys.OrderBy(k => k));
        }
    }
}
