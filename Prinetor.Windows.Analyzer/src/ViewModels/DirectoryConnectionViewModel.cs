/*
 * View model for the screen where the user chooses how to reach Active Directory before analysis.
 * It uses either the machine's own domain with a domain controller found automatically or, while
 * the advanced panel shows, a server, domain, username, password and base DN the user types.
 * Loading the view fills the list of the domain's controllers, and picking one copies its name
 * into the custom server. Analyze packs the chosen values into a ChangeViewAnalyzeEvent and
 * publishes it. Every setter that feeds validation also raises change notice for CanAnalyze, so
 * the button follows the input.
 */
using Prinetor.Windows.Analyzer.Helpers;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Shared.Workers.Settings;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Net.NetworkInformation;
using System.Security;

namespace Prinetor.Windows.Analyzer.ViewModels
{
    [Export(typeof(DirectoryConnectionViewModel))]
    class DirectoryConnectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Last server picked from ADServers; its setter mirrors it into CustomServer.
        /// </summary>
        private string _selectedADServer;
        private List<string> _serverList = new List<string>();
        private bool _isAdvancedShowing;
        private bool _isSpinnerShowing;
        private bool _isDirectoryNotDetected;
        private bool _isServerNotDetected;

        private string _baseDN = string.Empty;
        private string _customDomain = string.Empty;
        private string _customServer = string.Empty;
        private string _customUsername = string.Empty;

        /// <summary>
        /// Starts empty so CanAnalyze can read its Length before the user types a password.
        /// </summary>
        private SecureString _customPassword = new SecureString();

        /// <summary>
        /// Server is queried here to prefill the custom server with the detected controller. On
        /// failure that value is empty and IsServerNotDetected becomes true.
        /// </summary>
        [ImportingConstructor]
        public DirectoryConnectionViewModel(IWindowManager windowManager, IEventAggregator eventAggregator, ISettingsWorker settingsWorker, IMessageBox messageBox) :
            base(windowManager, eventAggregator, settingsWorker, messageBox)
        {
            CustomServer = Server;
            BaseDN = "";
            CustomUsername = Environment.UserName;
            CustomDomain = Environment.UserDomainName;
        }

        /// <summary>
        /// With no controller found, the custom fields are shown at once, because the automatic
        /// path cannot pass CanAnalyze.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);

            if (string.IsNullOrEmpty(Server))
            {
                IsAdvancedShowing = true;
            }

            LoadADServers();
        }

        /// <summary>
        /// The set of values sent depends only on IsAdvancedShowing at the time of the call. In the
        /// automatic path Username and Password are not assigned, and BaseDN is forced empty.
        /// </summary>
        public void Analyze()
        {
            var analyzeEvent = new ChangeViewAnalyzeEvent();

            if (IsAdvancedShowing)
            {
                analyzeEvent.Server = CustomServer;
                analyzeEvent.Domain = CustomDomain;
                analyzeEvent.Username = CustomUsername;
                analyzeEvent.Password = CustomPassword;
                analyzeEvent.BaseDN = BaseDN;
            }
            else
            {
                analyzeEvent.Server = Server;
                analyzeEvent.Domain = Domain;
                analyzeEvent.BaseDN = string.Empty;
            }

            // ShellViewModel receives this and copies these fields into AnalyzeViewModel.
            EventAggregator.PublishOnUIThread(analyzeEvent);
        }

        public string Username
        {
            get { return Environment.UserName; }
        }

        /// <summary>
        /// Reads the machine's domain name from the network settings on every access. As a side
        /// effect it sets IsDirectoryNotDetected when the name is null or empty, so each read
        /// refreshes that flag.
        /// </summary>
        public string Domain
        {
            get
            {
                var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;

                if (string.IsNullOrEmpty(domainName))
                {
                    IsDirectoryNotDetected = true;
                    return domainName;
                }

                IsDirectoryNotDetected = false;
                return domainName;
            }
        }

        /// <summary>
        /// Each read asks Active Directory for the current domain and one of its controllers,
        /// disposes both, and returns that controller's name. Any exception yields an empty string
        /// and sets IsServerNotDetected; success clears it.
        /// </summary>
        public string Server
        {
            get
            {
                try
                {
                    using (var domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain())
                    using (var domainController = domain.FindDomainController())
                    {
                        IsServerNotDetected = false;
                        return domainController.Name;
                    }
                }
                catch (Exception)
                {
                    IsServerNotDetected = true;
                    return string.Empty;
                }
            }
        }

        public List<string> ADServers
        {
            get { return _serverList; }
            set
            {
                _serverList = value;
                NotifyOfPropertyChange(() => ADServers);
            }
        }

        public string SelectedADServer
        {
            get { return _selectedADServer; }
            set
            {
                _selectedADServer = value;
                CustomServer = value;
                NotifyOfPropertyChange(() => SelectedADServer);
            }
        }

        /// <summary>
        /// Collects the name of every controller in the current domain, disposing each one after
        /// reading it. The list is published only if the whole walk succeeds; any exception is
        /// swallowed and the previous list, empty at first, stays in place.
        /// </summary>
        private void LoadADServers()
        {
            try
            {
                var serverList = new List<string>();

                using (var currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain())
                {
                    foreach (DomainController server in currentDomain.DomainControllers)
                    {
                        serverList.Add(server.Name);
                        server.Dispose();
                    }
                }

                ADServers = serverList;
            }
            catch (Exception)
            {

            }
        }


        public string MachineName
        {
            get { return Environment.MachineName; }
        }

       

        public string BaseDN
        {
            get { return _baseDN; }
            set
            {
                _baseDN = value;
                NotifyOfPropertyChange(() => BaseDN);
                NotifyOfPropertyChange(() => CanAnalyze);
            }
        }

        public string CustomDomain
        {
            get { return _customDomain; }
            set
            {
                _customDomain = value;
                NotifyOfPropertyChange(() => CustomDomain);
                NotifyOfPropertyChange(() => CanAnalyze);
            }
        }

        public string CustomServer
        {
            get { return _customServer; }
            set
            {
                _customServer = value;
                NotifyOfPropertyChange(() => CustomServer);
                NotifyOfPropertyChange(() => CanAnalyze);
            }
        }

        public string CustomUsername
        {
            get { return _customUsername; }
            set
            {
                _customUsername = value;
                NotifyOfPropertyChange(() => CustomUsername);
                NotifyOfPropertyChange(() => CanAnalyze);
            }
        }
        /// <summary>
        /// The getter is private, so CanAnalyze and Analyze can read the password but a binding
        /// cannot read it back out.
        /// </summary>
        public SecureString CustomPassword
        {
            private get { return _customPassword; }
            set
            {
                _customPassword = value;
                NotifyOfPropertyChange(() => CustomPassword);
                NotifyOfPropertyChange(() => CanAnalyze);
            }
        }

        public bool IsAdvancedShowing
        {
            get { return _isAdvancedShowing; }
            set
            {
                _isAdvancedShowing = value;
                NotifyOfPropertyChange(() => IsAdvancedShowing);
                NotifyOfPropertyChange(() => CanAnalyze);
            }
        }

        /// <summary>
        /// Advanced mode needs a server, domain, username and a non-empty password; automatic mode
        /// needs a detected server and domain. Because Server and Domain query the system and set
        /// the detection flags, every evaluation in automatic mode repeats those lookups. Example:
        /// advanced mode with every text field filled but a password of length 0 returns false.
        /// Valid input is still blocked while the spinner shows.
        /// </summary>
        public bool CanAnalyze
        {
            get
            {
                // Sanitise our inputs
                if (IsAdvancedShowing)
                {
                    if (string.IsNullOrEmpty(CustomServer) || string.IsNullOrEmpty(CustomDomain) ||
                        string.IsNullOrEmpty(CustomUsername) || CustomPassword.Length == 0)
                    {
                        return false;
                    }

                }

                if (!IsAdvancedShowing)
                {
                    if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Domain))
                    {
                        return false;
                    }

                }

                return !IsSpinnerShowing;
            }
        }

        public bool IsSpinnerShowing
        {
            get { return _isSpinnerShowing; }
            set
            {
                _isSpinnerShowing = value;
                NotifyOfPropertyChange(() => IsSpinnerShowing);
                NotifyOfPropertyChange(() => CanAnalyze);
            }
        }

        public bool IsDirectoryNotDetected
        {
            get { return _isDirectoryNotDetected; }
            set
            {
                _isDirectoryNotDetected = value;
                NotifyOfPropertyChange(() => IsDirectoryNotDetected);
            }
        }

        /// <summary>
        /// Also notifies IsServerDetected, which is derived from this flag and has no backing
        /// field.
        /// </summary>
        public bool IsServerNotDetected
        {
            get { return _isServerNotDetected; }
            set
            {
                _isServerNotDetected = value;
                NotifyOfPropertyChange(() => IsServerNotDetected);
                NotifyOfPropertyChange(() => IsServerDetected);
            }
        }

        public bool IsServerDetected
        {
            get { return !IsServerNotDetected; }
        }

    }
}
