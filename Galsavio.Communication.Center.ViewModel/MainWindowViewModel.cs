/*
 * Drives the main window. It holds the page view models, a parallel collection of named navigation
 * commands and the page currently shown, and it switches pages only after the current page agrees
 * to be left. Initialize subscribes to the proxy's connection and message events, which drive a
 * taskbar balloon. It then creates the timers, sets up the connection state handler and starts the
 * startup page's background tasks. Mediator message sinks react to license changes and to plugins
 * being installed or removed by adding or removing pages, commands and resource dictionaries.
 * Under a trial license a one-second timer counts down an hour in the header text and ends the
 * process when the time runs out or the clock goes backwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AutoUpdateDLL;
using Galsavio.Communication.Center.Balloon_Controls;
using Galsavio.Communication.Center.Communication;
using Galsavio.Communication.Center.Controls.Controls.DynamicListView;
using Galsavio.Communication.Center.Core;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.ExtensionMethod;
using Galsavio.Communication.Center.Core.PropertyObserver;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.Core.ViewModels.Bases;
using Galsavio.Communication.Center.Core.Plugin;
using Galsavio.Communication.Center.Core.Threading;
using Galsavio.Communication.Center.Proxy;
using Galsavio.Communication.Center.Core.Messaging.Mediator;
using DataContractLibrary;
using Galsavio.Communication.Center.SerialEngine;
using Galsavio.Communication.Center.Utility;
using Hardcodet.Wpf.TaskbarNotification;
using DialogResult=System.Windows.Forms.DialogResult;

namespace Galsavio.Communication.Center.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Restored when a trial becomes a full license; while a trial runs, the trial timer
        /// overwrites it every second.
        /// </summary>
        private string _topBorderHeaderText = "Galsavio Communication Center";

        /// <summary>
        /// Pairs of a menu key and the command that opens a page; ExecuteFindCommand looks entries
        /// up by key, and plugin entries use the plugin view model's DisplayName as their key.
        /// </summary>
        private DispatcherNotifiedObservableCollection<KeyValuePair<String, RelayCommand>> _commands;
        /// <summary>
        /// Filled in the constructor, and the order matters because Initialize shows Pages[0],
        /// which CreatePages makes the DefaultStartupViewModel.
        /// </summary>
        private DispatcherNotifiedObservableCollection<PageViewModel> _pages;

        private PageViewModel _currentPage;
        private Timer _trialTimer;
        /// <summary>
        /// Moment the trial ends, set one hour after InitializeTimers runs.
        /// </summary>
        private DateTime _trialExpired;
        /// <summary>
        /// Time of the previous trial tick; a tick that finds the clock earlier than this treats it
        /// as the clock having been set back.
        /// </summary>
        private DateTime _previousDateTime;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread's message loop; this one closes the
        /// connection balloon 3 seconds after it is started.
        /// </summary>
        private System.Windows.Forms.Timer _communicationPopupTimer;
        private bool _isBusy;

        #endregion // Fields

        #region Constructor

        public MainWindowViewModel()
        {
            base.DisplayName = "Galsavio Communication Center";
            FindCommand = new RelayCommand(
                (x) =>
                {
                    ExecuteFindCommand(x);
                });

            // Pages are built eagerly, so Pages[0] already exists when Initialize runs.
            _pages = CreatePages();
        }

        #endregion // Constructor

        #region Public Properties

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                NotifyPropertyChanged(new PropertyChangedEventArgs("IsBusy"));
            }
        }

        public List<MenuItem> MenuOptions
        {
            // Returns a new empty list on every read, so no menu items come from here.
            get { return new List<MenuItem>(); }
        }
        #endregion // Public Properties

        #region Methods

        /// <summary>
        /// Write-only. A non-null list opens a modal list dialog whose two columns read each
        /// DictionaryEntry's Key and Value. Null does nothing, while an empty list still opens the
        /// dialog with no rows.
        /// </summary>
        public List<System.Collections.DictionaryEntry> ConfigurationErrors
        {
            set
            {
                if (value != null)
                {
                    var listScreenContext = new ColumnConfig
                    {
                        Columns = new []
                        {
                            new Column()
                            {
                                Header = "Configuration Group",
                                DataField = "Key"
                            },
                            new Column()
                            {
                                Header = "Configuration Error",
                                DataField = "Value"
                            }
                        }
                    };

                    var listViewModel = new ListScreenViewModel<System.Collections.DictionaryEntry>(
                        listScreenContext, 
                        value, 
                        "Configuration Validation Errors", 
                        "Galsavio Communication Center could not validate the configuration\r\n" + 
                        "The configuration lines below indicates which values has errors.\r\n\r\n" + 
                        "Please verify your configuration!");

                    // The dialog is looked up by the "ListScreen" key through the visualizer
                    // service resolved from ServiceProvider.
                    ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("ListScreen", listViewModel);
                }
            }
        }

        /// <summary>
        /// Shows the startup page, ensures the commands exist, subscribes to proxy events and
        /// creates the timers. It then creates the connection state handler and asks it to set up
        /// communication on the window's dispatcher.
        /// </summary>
        public void Initialize()
        {
            // Pages[0] is the DefaultStartupViewModel because CreatePages adds it first.
            CurrentPage = Pages[0];

            //Create Commands, unless the view has already read them
            if (_commands == null)
                CreateCommands();

            ProxySingleton.Instance.CommunicationEvents += Instance_CommunicationEvents;

            ProxySingleton.Instance.MessageReceived += Instance_MessageReceived;

            // Init Timers
            InitializeTimers();

            // The handler has to be created here, before ConnectionStateHandler.Instance is used
            // by SetCommunication below and later by LoadConfiguration.
            ConnectionStateHandler.CreateConnectionStateHandler(ServerConfiguration, this.UserActivationInfo);
            // Send is the highest dispatcher priority. A failure is shown in a message box instead
            // of leaving Initialize, so the background tasks below still start.
            ParentWindow.InvokeIfRequired(() =>
            {
                try
                {
                    ConnectionStateHandler.Instance.SetCommunication();
                }
                catch(Exception ex)
                {
                    ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message);
                }
            }, System.Windows.Threading.DispatcherPriority.Send);

            // Found by type rather than by index; RunBackgroundTasks is called on the result
            // directly, so a startup page must be present in Pages.
            var defaultViewModel = Pages.FirstOrDefault(VM => VM is DefaultStartupViewModel) as DefaultStartupViewModel;
            defaultViewModel.RunBackgroundTasks();
        }

        /// <summary>
        /// Disposes every page, then stops and disposes whichever timers were created; the trial
        /// timer exists only under a trial license that has not since been upgraded.
        /// </summary>
        protected override void OnDispose()
        {
            // Dispose all the related viewmodels
            foreach (var vm in _pages)
            {
                vm.Dispose();
            }

            if (_communicationPopupTimer != null)
            {
                _communicationPopupTimer.Enabled = false;
                _communicationPopupTimer.Dispose();
            }

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Disposing MainWindowViewModel"));

            if (_trialTimer != null)
            {
                _trialTimer.Enabled = false;
                _trialTimer.Dispose();
            }
        }

        /// <summary>
        /// Only refreshes the text of a balloon already opened by a TerminalConnected event. When
        /// no balloon is shown, or its child is not a CommunicationPopup, the message is dropped.
        /// </summary>
        private void Instance_MessageReceived(object sender, string args)
        {
            if (ServerConfiguration.IsPopupEnabled)
            {
                TaskBarIcon.InvokeIfRequired(() =>
                {
                    if (TaskBarIcon.CustomBalloon != null)
                    {
                        var customPopup = TaskBarIcon.CustomBalloon.Child as CommunicationPopup;

                        if (customPopup != null)
                            customPopup.UpdateText(args);
                    }
                }, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Controls the balloon's lifetime: a connect opens or refreshes it, and a disconnect
        /// starts the close timer. Nothing happens when popups are disabled in the server
        /// configuration.
        /// </summary>
        private void Instance_CommunicationEvents(object sender, CommunicationEventArgs args)
        {
            if (ServerConfiguration.IsPopupEnabled)
            {
                if (args.CommunicationEventType == CommunicationEventType.TerminalConnected)
                {
                    ParentWindow.InvokeIfRequired(() =>
                    {
                        // Stores the connect time as display text made of day, full month name,
                        // year and 24-hour time.
                        CurrentStatus.Instance.TimeForLastConnectedClient = DateTime.Now.ToString("dd. MMMM - yyyy HH:mm:ss");

                        // Check if the CustomPopup exists, and if it does update the text
                        if (TaskBarIcon.CustomBalloon != null)
                        {
                            // Stopping the timer here keeps an earlier disconnect from
                            // closing the balloon just after the text has been refreshed.
                            _communicationPopupTimer.Enabled = false;
                            _communicationPopupTimer.Stop();
                            var customPopup = TaskBarIcon.CustomBalloon.Child as CommunicationPopup;

                            if (customPopup != null)
                                customPopup.UpdateText(args.Message);
                        }
                        else
                        {
                            // A new popup is built from the event args because no balloon is open
                            // to update.
                            var communicationPopup = new CommunicationPopup(args);

                            // No timeout is passed, so the balloon stays open until
                            // CommunicationPopupTimer_Tick closes it.
                            TaskBarIcon.ShowCustomBalloon(communicationPopup, PopupAnimation.Slide, null);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                
                // Each disconnect restarts the 3 second close timer, so the balloon
                // disappears 3 seconds after the latest disconnect.
                if (args.CommunicationEventType == CommunicationEventType.TerminalDisconnected)
                {
                    // DataBind is a lower dispatcher priority than the Normal used for connects,
                    // so when both are waiting in the queue the connect runs first.
                    ParentWindow.InvokeIfRequired(() =>
                    {
                        _communicationPopupTimer.Enabled = true;
                        _communicationPopupTimer.Start();
                    }, System.Windows.Threading.DispatcherPriority.DataBind);
                }
            }
        }

        /// <summary>
        /// Handles a license change published through the mediator. A non-trial license stops the
        /// trial countdown, restores the header and adds the plugin manager. The info is then
        /// forwarded to the proxy whenever ServiceUtility.BelmeVikStatus reports Running, trial or
        /// not.
        /// </summary>
        [MediatorMessageSink("LicenseInformationChanged", ParameterType=typeof(UserActivationInfo))]
        void LicenseInformationChangedMessageSink(UserActivationInfo info)
        {
            if (!info.IsTrial)
            {
                // The null check makes a repeated non-trial message a no-op here, because the
                // timer field is cleared the first time.
                if (_trialTimer != null)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Disabling Timers"));
                    _trialTimer.Enabled = false;
                    _trialTimer.Dispose();
                    _trialTimer = null;
                    TopBorderHeaderText = "Galsavio Communication Center";
                    // AddPluginManagerIfPossible tests this.UserActivationInfo, not the info
                    // passed in, so the plugin manager appears only if that property already
                    // reports a non-trial license.
                    AddPluginManagerIfPossible();
                }
            }

            if (ServiceUtility.BelmeVikStatus == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                // The proxy call runs on a BackgroundWorker thread, off the calling thread. No
                // completion handler is attached, so its result or exception is not observed here.
                var worker = new BackgroundWorker();
                worker.DoWork += (o, s) =>
                {
                    ProxySingleton.Instance.LicenseInformationChanged(info);
                };
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Closing and disabling together leave the timer idle until the next TerminalDisconnected event
        /// starts it again.
        /// </summary>
        void CommunicationPopupTimer_Tick(object sender, EventArgs e)
        {
            TaskBarIcon.CloseBalloon();
            _communicationPopupTimer.Enabled = false;
        }

        /// <summary>
        /// Creates the 3 second popup timer without starting it. Only for a trial license does it
        /// also start a one-second countdown that ends one hour from now.
        /// </summary>
        private void InitializeTimers()
        {
            this._communicationPopupTimer = new System.Windows.Forms.Timer();
            _communicationPopupTimer.Interval = 3000; // 3 seconds (visible time)
            _communicationPopupTimer.Tick += new EventHandler(CommunicationPopupTimer_Tick);

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Timers"));

            if (this.UserActivationInfo.LicenseType == LicenseType.Trial)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Timers - Trial discovered!"));

                _trialExpired = DateTime.Now.AddHours(1.00); //leave running for one hour
                _previousDateTime = DateTime.Now;

                // System.Timers.Timer raises Elapsed on a thread-pool thread when no synchronizing
                // object is set, so TrialTimer_Tick does not run on the UI thread.
                _trialTimer = new Timer();
                _trialTimer.Elapsed += new ElapsedEventHandler(TrialTimer_Tick);
                _trialTimer.Interval = 1000;   //1 second
                _trialTimer.Enabled = true;

                _trialTimer.Start();
            }
        }

        /// <summary>
        /// Runs every second during a trial. It exits the process with code -1 if the clock went
        /// backwards since the previous tick. Otherwise it shows the remaining time as mm:ss in the
        /// header and exits once the end time has passed.
        /// </summary>
        private void TrialTimer_Tick(object sender, ElapsedEventArgs e)
        {
            // Check for timetravel
            if (_previousDateTime.CompareTo(DateTime.Now) == 1)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "The 1 hour trial time has expired"));
                Environment.Exit(-1);
            }

            // Example: with 7 minutes 5 seconds left, Minutes is 7 and Seconds is 5, padded below
            // to "07:05". Only Minutes and Seconds are read, which is enough because the remainder
            // starts under one hour.
            TimeSpan remainderTime = _trialExpired.Subtract(DateTime.Now);

            string value = "";
            value = "Galsavio Communication Center - TRIAL VERSION - ";
            // Adds a leading zero to single digits only; 12 minutes stays "12".
            value += (remainderTime.Minutes >= 10 ? remainderTime.Minutes.ToString() : "0" + remainderTime.Minutes);
            value += ":";
            value += (remainderTime.Seconds >= 10 ? remainderTime.Seconds.ToString() : "0" + remainderTime.Seconds);
            TopBorderHeaderText = value;

            // -1 means the end time lies before now; at exactly the end time this check passes and
            // the next tick exits.
            if (_trialExpired.CompareTo(DateTime.Now) == -1)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "The 1 hour trial time has expired"));
                Environment.Exit(-1);
            }

            // Recorded last, so the next tick's backward-clock check compares against this tick's
            // time.
            _previousDateTime = DateTime.Now;
        }

        #endregion // Methods

        public string TopBorderHeaderText
        {
            get { return _topBorderHeaderText; }
            set
            {
                _topBorderHeaderText = value;
                NotifyPropertyChanged(_topBorderHeaderTextChangeArgs);
            }
        }
        /// <summary>
        /// Change args are created once and shared by all instances, built from the property
        /// expression.
        /// </summary>
        static readonly PropertyChangedEventArgs _topBorderHeaderTextChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.TopBorderHeaderText);

        #region Commands collection

        /// <summary>
        /// Builds the commands on first read, so either the view or Initialize may trigger
        /// creation, but only once.
        /// </summary>
        public DispatcherNotifiedObservableCollection<KeyValuePair<String, RelayCommand>> Commands
        {
            get
            {
                if (_commands == null)
                    CreateCommands();
                return _commands;
            }
        }

        /// <summary>
        /// Gets the collection of viewmodels
        /// </summary>
        public DispatcherNotifiedObservableCollection<PageViewModel> Pages
        {
            get
            {
                // Only reached if _pages is null, because the constructor already fills it.
                if (_pages == null)
                    _pages = CreatePages();
                return _pages;
            }
        }

        /// <summary>
        /// Switching clears IsCurrentPage on the old page before setting it on the new one.
        /// Assigning the page already shown returns early without raising PropertyChanged, and null
        /// is accepted, leaving no page marked.
        /// </summary>
        public PageViewModel CurrentPage
        {
            get { return _currentPage; }

            set
            {
                if (value == _currentPage)
                    return;

                if (_currentPage != null) _currentPage.IsCurrentPage = false;

                _currentPage = value;

                if (_currentPage != null) _currentPage.IsCurrentPage = true;

                NotifyPropertyChanged(_currentPageChangeArgs);
            }
        }
        static readonly PropertyChangedEventArgs _currentPageChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CurrentPage);

        /// <summary>
        /// Builds the five fixed pages; their order decides which page Pages[0] returns.
        /// </summary>
        private DispatcherNotifiedObservableCollection<PageViewModel> CreatePages()
        {
            var pages = new DispatcherNotifiedObservableCollection<PageViewModel>();

            pages.Add(new DefaultStartupViewModel());
            pages.Add(new SettingsViewModel());
            pages.Add(new MonitorViewModel());
            pages.Add(new DeviceManagementViewModel());
            pages.Add(new AboutViewModel());

            return pages;
        }
        /// <summary>
        /// Creates five fixed commands whose keys are the strings ExecuteFindCommand matches;
        /// "Monitor" opens the MonitorViewModel through ShowLogView. The plugin manager command is
        /// appended last when the license allows it.
        /// </summary>
        private void CreateCommands()
        {
            #region Default gui

            _commands = new DispatcherNotifiedObservableCollection<KeyValuePair<string, RelayCommand>>();

            _commands.Add(new KeyValuePair<string, RelayCommand>("Default Main", new RelayCommand(param => ShowDefaultStartup())));
            _commands.Add(new KeyValuePair<string, RelayCommand>("Settings", new RelayCommand((param => ShowSettings()))));
            _commands.Add(new KeyValuePair<string, RelayCommand>("Monitor", new RelayCommand((param => ShowLogView()))));
            _commands.Add(new KeyValuePair<string, RelayCommand>("Device Management", new RelayCommand((param => ShowDeviceManagement()))));
            _commands.Add(new KeyValuePair<string, RelayCommand>("About", new RelayCommand((param => ShowAboutView()))));
            #endregion // Default gui

            AddPluginManagerIfPossible();
        }

        /// <summary>
        /// Adds the plugin manager page and its "Plugin Manager" command for a non-trial license
        /// only; a PluginManagerViewModel already in Pages prevents a second one.
        /// </summary>
        private void AddPluginManagerIfPossible()
        {
            if (!this.UserActivationInfo.IsTrial)
            {
                var plugInsPresent = Pages.FirstOrDefault(x => x is PluginManagerViewModel);

                if (plugInsPresent == null)
                {
                    // The additions run on the window's dispatcher at DataBind priority. Change
                    // notifications for Commands and Pages are raised before the plugins load,
                    // then installed plugins are loaded and the server is queried for new or
                    // updated ones.
                    ParentWindow.InvokeIfRequired(() =>
                    {
                        var pluginManagerViewModel = new PluginManagerViewModel();

                        // Create command to open the pluginManager
                        Commands.Add(new KeyValuePair<string, RelayCommand>("Plugin Manager", new RelayCommand((param => ShowPluginManager()))));

                        // Add the pluginManager to the view
                        Pages.Add(pluginManagerViewModel);

                        NotifyPropertyChanged(new PropertyChangedEventArgs("Commands"));
                        NotifyPropertyChanged(new PropertyChangedEventArgs("Pages"));

                        // load all known plugins
                        pluginManagerViewModel.LoadInstalledPlugins();

                        // Scan cloud for new available or updated plugins
                        pluginManagerViewModel.ExecuteRefreshPluginInformationFromServer();

                    }, System.Windows.Threading.DispatcherPriority.DataBind);
                }
            }
        }

        /// <summary>
        /// Runs the command whose key equals menu.ToString(), unless that text equals the current
        /// page's DisplayName, so choosing the page already shown does nothing. An unknown key
        /// makes First throw; that, or any error from the command, is shown in a message box.
        /// </summary>
        private void ExecuteFindCommand(object menu)
        {
            try
            {
                if (_currentPage == null || menu.ToString() != _currentPage.DisplayName)
                    _commands.First(z => z.Key == menu.ToString()).Value.Execute(null);
            }
            catch(Exception ex)
            {
                ViewModelBase.ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Opens the support dialog modally with a fresh view model each time.
        /// </summary>
        public void ExecuteSupportHelp()
        {
            var diagService = ServiceProvider.Resolve<IUIVisualizerService>();
            var supportViewModel = new Galsavio.Communication.Center.ViewModel.SupportHelpPopupViewModel();

            diagService.ShowDialog("SupportHelpPopup", supportViewModel);
        }

        /// <summary>
        /// Adds the plugin's page and a command keyed by its view model's DisplayName, then merges
        /// its resource dictionary into the application resources. That command sets CurrentPage
        /// directly, without asking the current page through CanExitCurrentPage.
        /// </summary>
        [MediatorMessageSink("UIPluginInstalled", ParameterType=typeof(IUIPlugin))]
        void UIPluginInstalledMessageSink(IUIPlugin plugin)
        {
            Pages.Add(plugin.ViewModel);

            Commands.Add(new KeyValuePair<string, RelayCommand>(
                plugin.ViewModel.DisplayName, 
                new RelayCommand((x) =>
                    {
                        CurrentPage = plugin.ViewModel;
                    })));

            // Add the plugin's ResourceDictionary
            Application.Current.Resources.MergedDictionaries.Add(plugin.ResourceDictionary);
        }

        /// <summary>
        /// Reverses UIPluginInstalledMessageSink by removing the page, the command found by
        /// DisplayName and the resource dictionary. A null plugin is ignored, but a plugin with no
        /// matching command makes First throw.
        /// </summary>
        [MediatorMessageSink("UIPluginUninstalled", ParameterType = typeof(IUIPlugin))]
        void UIPluginUninstalledMessageSink(IUIPlugin plugin)
        {
            if (plugin != null)
            {
                Pages.Remove(plugin.ViewModel);

                Commands.Remove(
                    Commands.First(
                        x => x.Key == plugin.ViewModel.DisplayName
                    )
                );

                // Remove the plugin's ResourceDictionary
                Application.Current.Resources.MergedDictionaries.Remove(plugin.ResourceDictionary);
            }
        }

        /// <summary>
        /// Reloads the server configuration through the connection state handler, which Initialize
        /// must have created first.
        /// </summary>
        internal void LoadConfiguration()
        {
            ConnectionStateHandler.Instance.LoadAndUpdateConfiguration(ServerConfiguration);
        }

        /// <summary>
        /// Returns false when the current page implements INavigateableHelper and reports that it
        /// cannot exit. When it can, OnExitCurrentView is called before returning true, so callers
        /// should switch pages right after a true result. Pages without the interface can always be
        /// left.
        /// </summary>
        public bool CanExitCurrentPage()
        {
            // Validate if the current page can exit
            bool canExitPage = true;
            if (CurrentPage is INavigateableHelper)
            {
                canExitPage = ( (INavigateableHelper)CurrentPage ).CanExitCurrentView;

                if (canExitPage)
                    ( CurrentPage as INavigateableHelper ).OnExitCurrentView();
            }
            else
                canExitPage = true;

            return canExitPage;
        }

        /// <summary>
        /// Each Show method finds its page by type in Pages and switches to it only if the current
        /// page can be left.
        /// </summary>
        private void ShowPluginManager()
        {
            if (CanExitCurrentPage())
            {
                // Get the plugin manager viewModel
                var pluginManagerVM = Pages.FirstOrDefault(vm => vm is PluginManagerViewModel) as PluginManagerViewModel;

                CurrentPage = pluginManagerVM;
            }
        }
        /// <summary>
        /// Reloads the configuration before showing the About page. A load failure is logged and
        /// shown, and the page is shown anyway.
        /// </summary>
        private void ShowAboutView()
        {
            if (CanExitCurrentPage())
            {
                // Get the about viewModel
                var aboutVM = Pages.FirstOrDefault(vm => vm is AboutViewModel) as AboutViewModel;

                // Load the configuration
                try
                {
                    LoadConfiguration();
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "Error while loading the configuration, for the settings view.", ex));
                    ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message);
                }

                CurrentPage = aboutVM;
            }
        }

        /// <summary>
        /// Switches to the monitor page without reloading the configuration.
        /// </summary>
        private void ShowLogView()
        {
            if (CanExitCurrentPage())
            {
                // Get the monitor viewModel
                var monitorVM = Pages.FirstOrDefault(vm => vm is MonitorViewModel) as MonitorViewModel;

                CurrentPage = monitorVM;
            }
        }

        /// <summary>
        /// Reloads the configuration so the settings page reflects current values. A failure is
        /// logged and shown in a message box, and the page is still shown.
        /// </summary>
        private void ShowSettings()
        {
            if (CanExitCurrentPage())
            {
                // Get the settings viewModel
                var settingsVM = Pages.FirstOrDefault(vm => vm is SettingsViewModel) as SettingsViewModel;

                // Load the configuration
                try
                {
                    LoadConfiguration();
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "Error while loading the configuration, for the settings view.", ex));
                    ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message);
                }
                
                CurrentPage = settingsVM;
            }
        }
        /// <summary>
        /// Same reload-then-switch sequence as ShowSettings, ending on the startup page.
        /// </summary>
        private void ShowDefaultStartup()
        {
            if (CanExitCurrentPage())
            {
                // Get the default startup viewModel
                var defaultVM = Pages.FirstOrDefault(VM => VM is DefaultStartupViewModel) as DefaultStartupViewModel;

                // Load the configuration
                try
                {
                    LoadConfiguration();
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "Error while loading the configuration, for the settings view.", ex));
                    ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message);
                }

                CurrentPage = defaultVM;
            }
        }

        /// <summary>
        /// Refreshes the licenses on the device management page before showing it; unlike the
        /// configuration reloads, an error from LoadLicenses is not caught here.
        /// </summary>
        private void ShowDeviceManagement()
        {
            if (CanExitCurrentPage())
            {
                // Get the device management viewModel
                var deviceVM = Pages.FirstOrDefault(vm => vm is DeviceManagementViewModel) as DeviceManagementViewModel;

                deviceVM.LoadLicenses();

                CurrentPage = deviceVM;
            }
        }

        #endregion // Commands collection

        #region FindCommand

        /// <summary>
        /// Created in the constructor; it passes its parameter to ExecuteFindCommand, where the
        /// parameter's ToString text is matched against the command keys.
        /// </summary>
        public RelayCommand FindCommand { get; private set; }

        #endregion
    }
}
