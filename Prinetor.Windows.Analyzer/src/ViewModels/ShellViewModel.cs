/*
 * Main window conductor that shows one screen at a time and switches screens on ChangeViewEvent
 * messages from the event aggregator. It starts on the new-version screen when the splash passes
 * isAppOutOfDate and on the EULA screen otherwise. Handle maps each view kind to a view model
 * taken from IoC and copies any data carried by the matching event subtype before activating it.
 * Closing the shell shuts the application down; while an analysis or report generation is active,
 * closing asks for confirmation first.
 */
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    [Export(typeof(ShellViewModel))]
    class ShellViewModel : ViewModelBase, IGuardClose
    {
        /// <summary>
        /// Subscribing here routes published ChangeViewEvent messages, such as the one from
        /// DirectoryConnectionViewModel, into Handle.
        /// </summary>
        [ImportingConstructor]
        public ShellViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox, bool isAppOutOfDate = false) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
            // Subscribe to our command messages
            EventAggregator.Subscribe(this);

            // Set the Window title in the taskbar
            Title = "Valridor";

            if (isAppOutOfDate)
            {
                ActivateItem(IoC.Get<NewVersionViewModel>());
            }
            else
            {
                ActivateItem(IoC.Get<EulaViewModel>());
            }
        }

        /// <summary>
        /// Deactivation with close true means the shell itself is closing, so the whole application
        /// exits; plain deactivation leaves the application running.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            if (close)
            {
                Application.Current.Shutdown();
            }
        }


        // Caliburn.Micro interface
        public override void Handle(ChangeViewEvent message)
        {
            // Each case that takes data casts with as to the subtype that carries it, so the
            // message's View must match its actual type or the cast yields null. Properties are
            // copied before ActivateItem so the new screen already has them when it activates.
            switch (message.View)
            {
                case ChangeViewEvent.Views.CodeEntry:
                    ActivateItem(IoC.Get<CodeEntryViewModel>());
                    break;

                case ChangeViewEvent.Views.DirectoryConnection:
                    ActivateItem(IoC.Get<DirectoryConnectionViewModel>());
                    break;

                case ChangeViewEvent.Views.Analysis:
                    var analyzeView = IoC.Get<AnalyzeViewModel>();
                    var parameters = message as ChangeViewAnalyzeEvent;
                    analyzeView.Domain = parameters.Domain;
                    analyzeView.Username = parameters.Username;
                    analyzeView.Password = parameters.Password;
                    analyzeView.Server = parameters.Server;
                    analyzeView.BaseDN = parameters.BaseDN;
                    ActivateItem(analyzeView);
                    break;

                case ChangeViewEvent.Views.Finished:
                    var finishedParameters = message as ChangeViewFinishedEvent;
                    var finishedView = IoC.Get<FinishedViewModel>();
                    finishedView.Offline = finishedParameters.Offline;
                    ActivateItem(finishedView);
                    break;

                case ChangeViewEvent.Views.Complete:
                    var generateView = IoC.Get<GenerateViewModel>();
                    var parametersGenerate = message as ChangeViewCompleteEvent;
                    generateView.AuditResultsStore = parametersGenerate.AuditResultsStore;
                    generateView.Audiences = parametersGenerate.Audiences;
                    ActivateItem(generateView);
                    break;

                case ChangeViewEvent.Views.Error:
                    var errorView = IoC.Get<ErrorViewModel>();
                    var parametersError = message as ChangeErrorViewEvent;
                    errorView.Message = parametersError.Message;
                    errorView.Exception = parametersError.Ex;
                    ActivateItem(errorView);
                    break;

                case ChangeViewEvent.Views.BlockedAccount:
                    var blockedView = IoC.Get<BlockedAccountViewModel>();
                    ActivateItem(blockedView);
                    break;

                case ChangeViewEvent.Views.Message:
                    var messageView = IoC.Get<MessageViewModel>();
                    var parametersMessage = message as ChangeMessageViewEvent;
                    messageView.TitleMessage = parametersMessage.Title;
                    messageView.Messages = parametersMessage.Messages;
                    ActivateItem(messageView);
                    break;

                // Opens a separate window through the window manager instead of replacing the
                // active screen.
                case ChangeViewEvent.Views.Report:
                    var reportView = IoC.Get<ErrorViewModel>();
                    var reportParameters = (ShowReportEvent)message;
                    WindowManager.ShowWindow(reportView);
                    break;
            }

            // Called after the switch so the base class traces the view change.
            base.Handle(message);
        }

        /// <summary>
        /// Passing false to the callback cancels the close. The ShellView window, found by type
        /// name, owns the dialog; if no such window exists, SingleOrDefault yields null.
        /// </summary>
        void IGuardClose.CanClose(System.Action<bool> callback)
        {
            var result = true;

            if(ActiveItem is AnalyzeViewModel || ActiveItem is GenerateViewModel)
            {
                var view = Application.Current.Windows
                    .OfType<Window>()
                    .SingleOrDefault(w => w.GetType().Name == "ShellView");

                result = MessageBox.ConfirmOkCancel(view, "Exit?", "If you exit, the analysis will stop and you will not receive your report.");
            }

            callback(result);
        }
    }
}
