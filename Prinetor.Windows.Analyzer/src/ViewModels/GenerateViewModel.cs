using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Shared;
using Prinetor.Windows.Shared.Models;
using Prinetor.Windows.Shared.Workers.Audit;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    /// <summary>
    /// Sends the results the shell sets before activation to the service, which emails a link to
    /// the report. When the service cannot be reached, the report is saved on this computer
    /// instead.
    /// </summary>
    [Export(typeof(GenerateViewModel))]
    class GenerateViewModel : ViewModelBase
    {
        private const string ReportFileName = "report.html";
        private readonly PrinetorWorker _prinetorWorker;
        private bool _isSpinnerShowing = false;

        [ImportingConstructor]
        public GenerateViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, PrinetorWorker prinetorWorker, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
            _prinetorWorker = prinetorWorker;
        }

        public FileSystemAuditStore AuditResultsStore { get; set; }

        public AudienceCollection Audiences { get; set; }

        public void Save()
        {
            Thread generation = new Thread(() =>
            {
                this.Generate();
            });
            generation.Start();
            // The spinner also disables Save through CanSave, so one report is made at a time.
            IsSpinnerShowing = true;
        }

        /// <summary>
        /// Runs on the background thread, so the view change is marshalled to the UI thread.
        /// </summary>
        public void Generate()
        {
            try
            {
                var results = AuditResultsStore.Results.Values.ToList();
                var offline = !Upload(results);
                if (offline)
                {
                    SaveOfflineReport(results);
                }
                EventAggregator.PublishOnUIThread(new ChangeViewFinishedEvent(offline));
            }
            catch (Exception ex)
            {
                EventAggregator.PublishOnUIThread(new ChangeErrorViewEvent("Report failed", ex));
            }
        }

        /// <summary>
        /// Signs in with the email given on the email screen and uploads the results. Returns false
        /// when the service cannot be reached; any other failure is thrown.
        /// </summary>
        private bool Upload(IList<AuditResult> results)
        {
            try
            {
                _prinetorWorker.Authenticate(SettingsWorker.Settings.UserEmailAddress);
                _prinetorWorker.CreateUploadFinalizeAudit(Audiences, results, AuditResultsStore.RecordsAudited, AuditResultsStore.TotalRecords, false);
                return true;
            }
            catch (Exception ex) when (ex is PrinetorWorkerApiConnectionException || ex.InnerException is PrinetorWorkerApiConnectionException)
            {
                Log.Logger.Warn(string.Format("Service not reached, saving the report offline. Message: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Writes the statistics and the script that renders them into the report page, in the app
        /// file store, and opens it. A page that does not open is only logged: the finished screen
        /// tells where it is.
        /// </summary>
        private void SaveOfflineReport(IEnumerable<AuditResult> results)
        {
            var report = Resources.ReportTemplate
                .Replace("{{STATS}}", JsonConvert.SerializeObject(new AuditStats(results)))
                .Replace("{{SCRIPT}}", Resources.ReportScript);
            SettingsWorker.SaveFile(ReportFileName, report);

            var path = Path.Combine(SettingsWorker.AppFileStore, ReportFileName);
            try
            {
                Process.Start(path);
            }
            catch (Exception e)
            {
                Log.Logger.Warn(string.Format("Failed to open report {0}. Message: {1}", path, e.Message));
            }
        }

        public bool CanSave
        {
            get { return !IsSpinnerShowing; }
        }

        public bool IsSpinnerShowing
        {
            get { return _isSpinnerShowing; }
            set
            {
                _isSpinnerShowing = value;
                NotifyOfPropertyChange(() => IsSpinnerShowing);
                NotifyOfPropertyChange(() => CanSave);
            }
        }
    }
}
