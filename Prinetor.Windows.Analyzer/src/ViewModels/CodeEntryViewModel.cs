/*
 * Backs an email entry view. The address is loaded from the shared settings and written back on
 * every change. CanSubmit validates it each time it is read and sets StatusMessage to explain any
 * rejection. Submit passes the address to the contact worker on a new thread and shows a spinner.
 * Once that call returns or throws, a view-change event moves the UI to the directory connection
 * view.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Workers;
using Prinetor.Windows.Shared.Helpers;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    [Export(typeof(CodeEntryViewModel))]
    internal class CodeEntryViewModel : ViewModelBase
    {
        private readonly PrinetorWorker _prinetorWorker;
        private readonly HubSpotWorker _hubSpotWorker;
        private string _statusMessage;
        private bool _isSpinnerShowing = false;
        private string _emailAddress = string.Empty;
        /// <summary>
        /// CanSubmit compares these, ignoring case, with the text after the last '@', and refuses a
        /// match with the work-email message.
        /// </summary>
        private string[] _invalidDomains =
        {
            "hotmail.com", "gmail.com", "yahoo.com", "live.com", "aol.com", "gmx.com", "gmx.us", "zoho.com", "lycos.com",
            "inbox.com", "hushmail.com", "hushmail.me", "hush.com", "hush.ai", "mac.hush.com", "mac.com", "me.com", "icloud.com"
        };

        [ImportingConstructor]
        public CodeEntryViewModel(IWindowManager windowManager,
                                   IEventAggregator eventAggregator,
                                   PrinetorWorker prinetorWorker,
                                   HubSpotWorker hubSpotWorker,
                                   ISettingsWorker settingsWorker,
                                   IMessageBox messageBox)
            : base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
            _prinetorWorker = prinetorWorker;
            _hubSpotWorker = hubSpotWorker;
            // Assigns the field directly rather than through the setter, so no change notification
            // fires during construction.
            _emailAddress = SettingsWorker.Settings.UserEmailAddress;
        }

        public void Submit()
        {
            // CaptureContact waits for the worker call, so it runs off the UI thread. Setting the
            // spinner after Start also turns CanSubmit false through the IsSpinnerShowing setter,
            // which blocks a second submission.
            Thread submissions = new Thread(() =>
            {
                this.CaptureContact();
            });
            submissions.Start();
            IsSpinnerShowing = true;
        }

        public void CaptureContact()
        {
            try
            {
                // Any exception from the capture is discarded, so the view change below is
                // published whether or not the capture succeeds.
                _hubSpotWorker.CaptureContact(EmailAddress);
            }
            catch (Exception)
            {
            }
            // When called from Submit this runs on the worker thread, so the event is published on
            // the UI thread.
            EventAggregator.PublishOnUIThread(new ChangeViewEvent(ChangeViewEvent.Views.DirectoryConnection));
        }

        public string EmailAddress
        {
            get { return _emailAddress; }
            set
            {
                _emailAddress = value;
                SettingsWorker.Settings.UserEmailAddress = value;
                NotifyOfPropertyChange(() => EmailAddress);
                // CanSubmit depends on the address. Notifying it makes the view read it again,
                // which also refreshes StatusMessage.
                NotifyOfPropertyChange(() => CanSubmit);
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                NotifyOfPropertyChange(() => StatusMessage);
            }
        }

        public bool CanSubmit
        {
            get
            {
                // An empty or null address returns false before any check and leaves StatusMessage
                // unchanged.
                if (string.IsNullOrEmpty(EmailAddress))
                {
                    return false;
                }

                if (_invalidDomains.Contains(this.EmailAddress.Split('@').Last(), StringComparer.OrdinalIgnoreCase))
                {
                    StatusMessage = "Please use your work email address.";
                    return false;
                }

                if (!EmailHelper.IsValid(this.EmailAddress))
                {
                    StatusMessage = "Please enter a valid email address.";
                    return false;
                }

                // This comes after the validation checks, so an invalid address still shows its
                // message while a submission is running.
                if (IsSpinnerShowing)
                {
                    return false;
                }
                StatusMessage = "";
                return true;
            }
        }

        public bool IsSpinnerShowing
        {
            get { return _isSpinnerShowing; }
            set
            {
                _isSpinnerShowing = value;
                NotifyOfPropertyChange(() => IsSpinnerShowing);
                NotifyOfPropertyChange(() => CanSubmit);
            }
        }
    }
}
