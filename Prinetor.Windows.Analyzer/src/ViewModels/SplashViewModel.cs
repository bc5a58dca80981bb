/*
 * Splash screen that waits about three seconds after its view loads, then opens the main shell
 * window and closes itself. The wait runs on a DispatcherTimer, so the tick and the creation of
 * the shell happen on the UI thread.
 */
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System;
using System.Windows.Threading;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    class SplashViewModel : ViewModelBase
    {
        private readonly DispatcherTimer dispatcherTimer = new DispatcherTimer();
        private string name;
        private ShellViewModel _shellWindow;
        private bool isOutOfDate;

        public SplashViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
        }

        /// <summary>
        /// The delay is measured against a fresh clock read, so span is slightly under three
        /// seconds; if either check finds the deadline already passed, the shell opens at once.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);

            var timeToClose = DateTime.UtcNow;

            timeToClose = timeToClose.AddSeconds(3);

            // Check we aren't clobbering the time in some way
            if (timeToClose < DateTime.UtcNow)
            {
                Close();
                return;
            }

            var span = timeToClose.Subtract(DateTime.UtcNow);

            // Check the timespan is large enough
            if (span.TotalSeconds <= 0)
            {
                Close();
                return;
            }

            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = span;
            dispatcherTimer.Start();
        }

        /// <summary>
        /// A DispatcherTimer repeats until it is stopped, so stopping it first keeps Close from
        /// running again on a later tick.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            dispatcherTimer.Stop();
            Close();
        }

        /// <summary>
        /// Builds the shell directly and passes isOutOfDate to choose its first screen.
        /// </summary>
        private void Close()
        {
            _shellWindow = new ShellViewModel(WindowManager, EventAggregator, SettingsWorker, MessageBox, isOutOfDate);
            WindowManager.ShowWindow(_shellWindow);
            TryClose();
        }



    }
}
