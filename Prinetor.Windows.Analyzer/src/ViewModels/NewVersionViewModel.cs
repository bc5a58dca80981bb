using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System.ComponentModel.Composition;
using System.Diagnostics;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    /// <summary>
    /// Shown instead of the EULA when this version is out of date; the flow does not go on from
    /// here.
    /// </summary>
    [Export(typeof(NewVersionViewModel))]
    class NewVersionViewModel : ViewModelBase
    {
        private const string DownloadUrl = "https://www.service.example/download";

        [ImportingConstructor]
        public NewVersionViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
        }

        /// <summary>
        /// Opens the download page in the default browser.
        /// </summary>
        public void Download()
        {
            Process.Start(DownloadUrl);
        }
    }
}
