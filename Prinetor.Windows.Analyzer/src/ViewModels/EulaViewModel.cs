using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System.ComponentModel.Composition;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    /// <summary>
    /// First screen of the flow. The view loads the licence text itself; accepting it moves on to
    /// the email entry.
    /// </summary>
    [Export(typeof(EulaViewModel))]
    class EulaViewModel : ViewModelBase
    {
        [ImportingConstructor]
        public EulaViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
        }

        public void Accept()
        {
            EventAggregator.PublishOnUIThread(new ChangeViewEvent(ChangeViewEvent.Views.CodeEntry));
        }
    }
}
