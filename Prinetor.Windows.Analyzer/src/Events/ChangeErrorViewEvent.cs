/*
 * Requests a switch to the error view, carrying a message and the exception behind it.
 */
using System;

namespace Prinetor.Windows.Analyzer.Events
{
    public class ChangeErrorViewEvent : ChangeViewEvent
    {
        public ChangeErrorViewEvent(string message, Exception ex) : base(Views.Error)
        {
            Message = message;
            Ex = ex;
        }

        public string Message { get; set; }

        public Exception Ex { get; set; }
    }
}
