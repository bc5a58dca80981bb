using System;

namespace Prinetor.Windows.Analyzer.Events
{
    /// <summary>
    /// Switches to the error view, carrying the exception that caused it.
    /// </summary>
    public class ChangeErrorViewEvent : ChangeViewEvent
    {
        public ChangeErrorViewEvent(string message, Exception ex) : base(Views.Error)
        {
            Ex = ex;
        }

        public Exception Ex { get; set; }
    }
}
