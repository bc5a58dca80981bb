/*
 * Requests a switch to the message view, carrying a title and the array of message lines.
 */
namespace Prinetor.Windows.Analyzer.Events
{
    public class ChangeMessageViewEvent : ChangeViewEvent
    {
        public ChangeMessageViewEvent(string title, string[] messages) : base(Views.Message)
        {
            Title = title;
            Messages = messages;
        }

        public string Title { get; set; }

        public string[] Messages { get; set; }
    }
}
