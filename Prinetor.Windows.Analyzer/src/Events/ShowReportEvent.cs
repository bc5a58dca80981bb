using Prinetor.Windows.Shared.Models;

namespace Prinetor.Windows.Analyzer.Events
{
    /// <summary>
    /// This event is fired when we need to show the admin a report on their audit.
    /// </summary>
    public class ShowReportEvent : ChangeViewEvent
    {
        /// <summary>
        /// Targets the report view; the statistics are stored as given, and null is not rejected.
        /// </summary>
        public ShowReportEvent(AuditStats statistics) : base(Views.Report)
        {
            Statistics = statistics;
        }

        /// <summary>
        /// The statistics to show in the report
        /// </summary>
        public AuditStats Statistics { get; set; }
    }
}
