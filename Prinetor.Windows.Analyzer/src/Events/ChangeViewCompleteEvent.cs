/*
 * Requests a switch to the completion view, handing over the audit store and audience collection
 * given to the constructor; both properties remain settable afterwards.
 */
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Shared.Workers.Audit;

namespace Prinetor.Windows.Analyzer.Events
{
    internal class ChangeViewCompleteEvent : ChangeViewEvent
    {
        public ChangeViewCompleteEvent(FileSystemAuditStore auditResultsStore, AudienceCollection audiences)
            : base(Views.Complete)
        {
            AuditResultsStore = auditResultsStore;
            Audiences = audiences;
        }

        public FileSystemAuditStore AuditResultsStore { get; set; }

        public AudienceCollection Audiences { get; set; }
    }
}
