using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System.ComponentModel.Composition;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    /// <summary>
    /// Tells the user the account cannot be used; Back returns to the email entry to try another.
    /// </summary>
    [Export(typeof(BlockedAccountViewModel))]
    class BlockedAccountViewModel : ViewModelBase
    {
        [ImportingConstructor]
        public BlockedAccountViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
        }

        public void Back()
        {
            EventAggregator.PublishOnUIThread(new ChangeViewEvent(ChangeViewEvent.Views.CodeEntry));
        }
    }
}
