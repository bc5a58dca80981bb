/*
 * Holds a title and an array of lines the shell sets. The view reads the first three lines through
 * Message to Message3, while the support email carries the title and every line.
 */
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    /// <summary>
    /// Shows a title and up to three lines, set by the shell before activation; lines past the
    /// third are not shown.
    /// </summary>
    [Export(typeof(MessageViewModel))]
    class MessageViewModel : ViewModelBase
    {
        [ImportingConstructor]
        public MessageViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
        }

        public string TitleMessage { get; set; }

        public string[] Messages { get; set; }

        public string Message
        {
            // ElementAtOrDefault gives null for a missing index, so a one-line array leaves
            // Message2 and Message3 null, and a null array leaves all three null.
            get { return Messages?.ElementAtOrDefault(0); }
        }

        public string Message2
        {
            get { return Messages?.ElementAtOrDefault(1); }
        }

        public string Message3
        {
            get { return Messages?.ElementAtOrDefault(2); }
        }

        public void EmailSupport()
        {
            // Lines past the third go into the body too, joined by newlines; a null array gives an
            // empty body.
            SupportEmail.Open(TitleMessage, string.Join(Environment.NewLine, Messages ?? new string[] { }));
        }

        public void Close()
        {
            Application.Current.Shutdown();
        }
    }
}
