/*
 * Requests a switch to the analysis view; the constructor leaves server, domain, base DN, user
 * name and SecureString password unset for the sender to fill.
 */
using System.Security;

namespace Prinetor.Windows.Analyzer.Events
{
    internal class ChangeViewAnalyzeEvent : ChangeViewEvent
    {
        public ChangeViewAnalyzeEvent() : base(Views.Analysis)
        {
        }
        
        public string Server { get; set; }

        public string Domain { get; set; }

        public string BaseDN { get; set; }

        public string Username { get; set; }

        public SecureString Password { get; set; }
    }
}
