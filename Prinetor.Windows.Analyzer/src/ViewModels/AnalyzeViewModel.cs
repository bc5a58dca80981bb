using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Analyzer.Models;
using Prinetor.Windows.Shared.Helpers;
using Prinetor.Windows.Shared.Models;
using Prinetor.Windows.Shared.Workers.Audit;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using Newtonsoft.Json.Schema;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Security;
using System.Threading;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    /// <summary>
    /// Audits the directory against the default rules on a background thread, with the connection
    /// the shell sets before activating it, and hands the results on to the report screen.
    /// </summary>
    [Export(typeof(AnalyzeViewModel))]
    class AnalyzeViewModel : ViewModelBase
    {
        private const string AuditFileName = "audit.json";
        private readonly ThreadMessageQueue<BasicThreadMessages> _messageQueue = new ThreadMessageQueue<BasicThreadMessages>();
        private AudienceCollection _audiences;
        private FileSystemAuditStore _store;
        private int _usersAnalyzed;
        private string _statusMessage;
        private bool _isRunning;
        private bool _isPaused;
        private bool _isComplete;

        [ImportingConstructor]
        public AnalyzeViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
        }

        public string Server { get; set; }

        public string Domain { get; set; }

        public string Username { get; set; }

        public SecureString Password { get; set; }

        public string BaseDN { get; set; }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);

            Thread analysis = new Thread(() =>
            {
                this.Analyze();
            });
            analysis.IsBackground = true;
            _isRunning = true;
            Refresh();
            analysis.Start();
        }

        /// <summary>
        /// Runs on the background thread, so the screen changes are marshalled to the UI thread. Any
        /// failure, the schema licence refusal of the AdWorker included, goes to the error screen.
        /// </summary>
        public void Analyze()
        {
            try
            {
                // No organisation is known before sign-in, so the master audience has an empty id.
                _audiences = AudienceCollectionFactory.GetDefaultAudienceCollection(JSchema.Parse(Resources.AdUserSchema), Guid.Empty.ToString());
                if (!string.IsNullOrEmpty(BaseDN))
                {
                    _audiences.Audiences.First(a => a.Master).AddScope(new OU() { DistinguishedName = BaseDN, Name = BaseDN });
                }

                var adWorker = new AdWorker(Server, Username, Domain, Password, _messageQueue);
                adWorker.AuditProgress += (sender, e) =>
                {
                    StatusMessage = (e as AuditProgressAuditedUserEventArgs)?.UserName;
                    Interlocked.Increment(ref _usersAnalyzed);
                    NotifyOfPropertyChange(() => ProgressMessage);
                };

                _store = new FileSystemAuditStore(SettingsWorker.AppFileStore, AuditFileName);
                adWorker.FullAudit(_audiences, SettingsWorker.Settings.LdapQuery, _store);
                if (SettingsWorker.Settings.SaveAuditResultFiles)
                {
                    _store.Flush();
                }

                _isRunning = false;
                _isComplete = true;
                Refresh();
            }
            catch (Exception ex)
            {
                EventAggregator.PublishOnUIThread(new ChangeErrorViewEvent("Analysis failed", ex));
            }
        }

        public string AnalysisProgress
        {
            get
            {
                if (_isComplete)
                {
                    return "Analysis complete";
                }

                return _isPaused ? "Analysis paused" : "Analyzing your directory...";
            }
        }

        /// <summary>
        /// The number of users is known only at the end, so the bar fills when the analysis completes.
        /// </summary>
        public int Progress
        {
            get { return _isComplete ? 100 : 0; }
        }

        public string ProgressMessage
        {
            get { return string.Format("{0} users analyzed", _usersAnalyzed); }
        }

        /// <summary>
        /// The last user analyzed.
        /// </summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                NotifyOfPropertyChange(() => StatusMessage);
            }
        }

        public string StatusMessage2
        {
            get { return _isComplete ? "Press Next to create your report." : string.Empty; }
        }

        /// <summary>
        /// The audit reads the queue between pages of users, so it stops at the end of the current
        /// page.
        /// </summary>
        public void Pause()
        {
            _messageQueue.Enqueue(BasicThreadMessages.Pause);
            _isPaused = true;
            Refresh();
        }

        public bool CanPause
        {
            get { return _isRunning && !_isPaused; }
        }

        public void Continue()
        {
            _messageQueue.Enqueue(BasicThreadMessages.Continue);
            _isPaused = false;
            Refresh();
        }

        public bool CanContinue
        {
            get { return _isRunning && _isPaused; }
        }

        public void Next()
        {
            EventAggregator.PublishOnUIThread(new ChangeViewCompleteEvent(_store, _audiences));
        }

        public bool CanNext
        {
            get { return _isComplete; }
        }

        public void Back()
        {
            EventAggregator.PublishOnUIThread(new ChangeViewEvent(ChangeViewEvent.Views.DirectoryConnection));
        }

        /// <summary>
        /// Going back is allowed only when no audit is running.
        /// </summary>
        public bool CanBack
        {
            get { return !_isRunning; }
        }
    }
}
