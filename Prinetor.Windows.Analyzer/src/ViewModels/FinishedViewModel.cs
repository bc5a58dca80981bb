/*
 * Final screen after a report is produced. Offline is set by the shell from
 * ChangeViewFinishedEvent before activation and chooses between saved-locally wording and
 * sent-by-email wording for Title and Subtext.
 */
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System.ComponentModel.Composition;
using System.Windows;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    [Export(typeof(FinishedViewModel))]
    class FinishedViewModel : ViewModelBase
    {
        [ImportingConstructor]
        public FinishedViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
        }

        /// <summary>
        /// Must be set before the view reads Title and Subtext. None of these raise change notice,
        /// so a later change would not appear on screen.
        /// </summary>
        public bool Offline { get; set; }

        /// <summary>
        /// Ends the whole application, not just this screen.
        /// </summary>
        public void Close()
        {
            Application.Current.Shutdown();
        }

        public string Title
        {
            get
            {
                if( Offline )
                {
                    return "Your report has been saved!";
                }

                return "Your report is on the way!";
            }
        }

        public string Subtext
        {
            get
            {
                if(Offline)
                {
                    return "If the report didn't open automatically you can open the report in your web browser by double clicking it.";
                }

                return "A link to your custom report will be sent to your email.";
            }
        }

        /// <summary>
        /// The same text is used in both modes.
        /// </summary>
        public string Subtext2
        {
            get { return "You can safely close this app now and go about your day."; }
        }
    }
}
