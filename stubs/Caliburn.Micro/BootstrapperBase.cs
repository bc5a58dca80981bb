// Stand-in for Caliburn.Micro 3, written for this project from its callers (not the real source).
// WPF-dependent: hooks the WPF Application.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]
[assembly: XmlnsPrefix("http://www.caliburnproject.org", "cal")]

namespace Caliburn.Micro
{
    /// <summary>
    /// Application start-up: Initialize runs Configure, points IoC at GetInstance/GetAllInstances/BuildUp,
    /// and (when useApplication) hooks Application.Current's Startup, Exit and DispatcherUnhandledException.
    /// </summary>
    public class BootstrapperBase
    {
        readonly bool useApplication;
        bool isInitialized;

        protected BootstrapperBase(bool useApplication = true)
        {
            this.useApplication = useApplication;
        }

        /// <summary>The hooked application, or null when there is none.</summary>
        protected Application Application { get; set; }

        public void Initialize()
        {
            if (isInitialized) return;
            isInitialized = true;

            Configure();
            IoC.GetInstance = GetInstance;
            IoC.GetAllInstances = GetAllInstances;
            IoC.BuildUp = BuildUp;

            if (useApplication && (Application = Application.Current) != null)
            {
                Application.Startup += OnStartup;
                Application.DispatcherUnhandledException += OnUnhandledException;
                Application.Exit += OnExit;
            }
        }

        protected virtual void Configure() { }

        protected virtual object GetInstance(Type service, string key) =>
            Activator.CreateInstance(service == typeof(IWindowManager) ? typeof(WindowManager) : service);

        protected virtual IEnumerable<object> GetAllInstances(Type service) => new[] { Activator.CreateInstance(service) };

        protected virtual void BuildUp(object instance) { }

        protected virtual void OnStartup(object sender, StartupEventArgs e) { }

        protected virtual void OnExit(object sender, EventArgs e) { }

        protected virtual void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) { }

        /// <summary>Resolves the view model through IoC and shows its view as a window (see WindowManager.ShowWindow).</summary>
        protected void DisplayRootViewFor(Type viewModelType, IDictionary<string, object> settings = null) =>
            IoC.Get<IWindowManager>().ShowWindow(IoC.GetInstance(viewModelType, null), null, settings);

        protected void DisplayRootViewFor<TViewModel>(IDictionary<string, object> settings = null) =>
            DisplayRootViewFor(typeof(TViewModel), settings);
    }
}
