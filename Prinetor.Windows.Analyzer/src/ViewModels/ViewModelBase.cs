/*
 * Common base for the app's view models. It holds the shared services each constructor passes in
 * and, as a Conductor<Screen>, can activate one child screen at a time. Handle only traces the
 * view switch; derived classes override it and call base to keep that trace.
 */
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System.Diagnostics;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    class ViewModelBase : Conductor<Screen>, IHandle<ChangeViewEvent>
    {
        protected readonly IWindowManager WindowManager;
        protected readonly IEventAggregator EventAggregator;
        protected readonly ISettingsWorker SettingsWorker;
        protected readonly IMessageBox MessageBox;

        public ViewModelBase(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox)
        {
            this.WindowManager = windowManager;
            this.EventAggregator = eventAggregator;
            this.SettingsWorker = settingsWorker;
            this.MessageBox = messageBox;
        }

        public virtual void Handle(ChangeViewEvent message)
        {
            Trace.WriteLine("View switch: " + message.View.ToString());
        }

        public string Title { get; set; }
    }
}
