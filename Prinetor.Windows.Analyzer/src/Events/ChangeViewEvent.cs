/*
 * Base for view-switch events: every instance carries its target view from the Views enum and a
 * new, empty string-keyed property bag for values a subclass does not model.
 */
using System.Collections.Generic;

namespace Prinetor.Windows.Analyzer.Events
{
    public class ChangeViewEvent
    {
        public ChangeViewEvent(Views view)
        {
            View = view;
            Properties = new Dictionary<string, object>();
        }

        public Views View { get; set; }

        public Dictionary<string, object> Properties { get; set; } 

        public enum Views
        {
            CodeEntry,
            DirectoryConnection,
            Analysis,
            Finished,
            Error,
            Complete,
            BlockedAccount,
            Message,
            Report
        }
    }
}
