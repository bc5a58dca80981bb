/*
 * Sets up Caliburn.Micro for the analyzer app. Configure fills a SimpleContainer with shared
 * services and view models. The GetInstance, GetAllInstances and BuildUp overrides route the
 * framework's lookups through that container. Startup shows the splash view as the root. Unhandled
 * dispatcher exceptions do not end the app: they are published as an error event on the UI thread
 * and then marked handled.
 */
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.ViewModels;
using Prinetor.Windows.Analyzer.Workers;
using Prinetor.Windows.Shared;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
namespace Prinetor.Windows.Analyzer
{
    public class AnalyzerBootstrapper : BootstrapperBase
    {
        SimpleContainer container;

        public AnalyzerBootstrapper()
            : base(true)
        {
            // Initialize runs the framework start-up, which calls Configure, so the container is
            // filled before any view model is resolved.
            Initialize();


            Log.SetupBasicLoggerConfig(false);
        }

        protected override void Configure()
        {
            this.container = new SimpleContainer();

            this.container.Singleton<IWindowManager, WindowManager>();
            this.container.Singleton<IEventAggregator, EventAggregator>();

            // Singletons are created once and shared by every consumer, so the workers and the
            // settings they hold are the same across all view models.
            this.container.Singleton<PrinetorWorker>();
            this.container.Singleton<HubSpotWorker>();
            this.container.Singleton<ISettingsWorker, SettingsWorker>();
            this.container.Singleton<IMessageBox, StandardMessageBox>();

            //Analyze flow
            this.container.PerRequest<SplashViewModel>();
            this.container.PerRequest<EulaViewModel>();
            this.container.PerRequest<AnalyzeViewModel>();
            this.container.PerRequest<CodeEntryViewModel>();
            // This is the only view model registered as a singleton, so its state is kept when the
            // user navigates away and back. The PerRequest ones are built fresh on each resolve.
            this.container.Singleton<DirectoryConnectionViewModel>();
            this.container.PerRequest<FinishedViewModel>();

            //Container Views
            this.container.PerRequest<ShellViewModel>();

            //Content
            this.container.PerRequest<ErrorViewModel>();
            this.container.PerRequest<GenerateViewModel>();

            //Others/Old
            this.container.PerRequest<BlockedAccountViewModel>();
            this.container.PerRequest<NewVersionViewModel>();

            this.container.PerRequest<MessageViewModel>();
        }

        /// <summary>
        /// A null result from the container becomes an exception here, so callers never receive
        /// null for an unregistered service.
        /// </summary>
        protected override object GetInstance(Type service, string key)
        {
            var instance = this.container.GetInstance(service, key);
            if (instance != null)
                return instance;
            throw new Exception("Could not locate any instances.");
        }

        protected override IEnumerable<object> GetAllInstances(Type service)
        {
            return this.container.GetAllInstances(service);
        }

        protected override void BuildUp(object instance)
        {
            this.container.BuildUp(instance);
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            DisplayRootViewFor<SplashViewModel>();
        }

        #region Overrides of BootstrapperBase

        /// <summary>
        /// IoC.Get resolves the aggregator through GetInstance above. Setting Handled stops WPF
        /// from ending the process after the error event is published.
        /// </summary>
        protected override void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Caliburn.Micro.IoC.Get<IEventAggregator>().PublishOnUIThread(new ChangeErrorViewEvent("Unhandled Exception", e.Exception));
            e.Handled = true;
        }

        #endregion
    }
}
