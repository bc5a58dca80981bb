/*
 * Holds the exception the shell sets and shows its message and stack trace. EmailSupport sends
 * both to support, and Close shuts the application down.
 */
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System;
using System.ComponentModel.Composition;
using System.Windows;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    /// <summary>
    /// Shows the exception the shell sets before activating it. The flow does not go on from here.
    /// </summary>
    [Export(typeof(ErrorViewModel))]
    class ErrorViewModel : ViewModelBase
    {
        [ImportingConstructor]
        public ErrorViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
        }

        public string Message { get; set; }

        public Exception Exception { get; set; }

        public string ErrorText
        {
            // ErrorText and Stack are both null while no exception is set.
            get { return Exception?.Message; }
        }

        public string Stack
        {
            get { return Exception?.StackTrace; }
        }

        public void EmailSupport()
        {
            // Concatenating null gives an empty string, so with no exception the body is a single
            // newline.
            SupportEmail.Open("Valridor Analyzer error", ErrorText + Environment.NewLine + Stack);
        }

        public void Close()
        {
            Application.Current.Shutdown();
        }
    }
}
