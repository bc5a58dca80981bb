/*
 * Requests a switch to the finished view, carrying the Offline flag given to the constructor.
 */
namespace Prinetor.Windows.Analyzer.Events
{
    internal class ChangeViewFinishedEvent : ChangeViewEvent
    {
        public ChangeViewFinishedEvent(bool offline) : base(Views.Finished)
        {
            Offline = offline;
        }

        public bool Offline { get; set; }
    }
}
