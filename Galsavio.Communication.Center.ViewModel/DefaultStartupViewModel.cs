/*
 * Backs a status page that shows the communication mode, service health, connected clients,
 * license expiry and auto-update settings. Most getters read ServerConfiguration, ServiceUtility
 * and UserActivationInfo each time they are called, and stay current only through the change
 * notices raised by the event handlers and setters. Two BackgroundTaskManager instances are built
 * in the constructor but started only by RunBackgroundTasks, which the LicenseInformationChanged
 * message sink also calls. One fetches the license expiry date and turns it into DaysLeft and a
 * display date. The other sends installed plugin versions to AutoUpdateManager and opens the
 * update dialog on the window's dispatcher when anything newer exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AutoUpdateDLL;
using AutoUpdateDLL.com.galsavio.www;
using PluginAutoUpdateInformation = AutoUpdateDLL.com.galsavio.www.PluginAutoUpdateInformation;
using DataContractLibrary;
using Galsavio.Communication.Center.Communication;
using Galsavio.Communication.Center.Core;
using Galsavio.Communication.Center.Core.GalsavioLicenseServer;
using Galsavio.Communication.Center.Core.ExtensionMethod;
using Galsavio.Communication.Center.Core.Messaging.Mediator;
using Galsavio.Communication.Center.Core.PropertyObserver;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using Galsavio.Communication.Center.Core.Threading;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.License;
using Galsavio.Communication.Center.Proxy;
using Galsavio.Communication.Center.SerialEngine;
using Galsavio.Communication.Center.Utility;

namespace Galsavio.Communication.Center.ViewModel
{
    /// <summary>
    /// Properties build a new string or BitmapImage on each read instead of caching, so a value is
    /// only as fresh as the last PropertyChanged raised for it.
    /// </summary>
    public class DefaultStartupViewModel : PageViewModel
    {
        #region Private Fields

        /// <summary>
        /// Last count pushed by ActiveConnectionsChanged; NumberOfTerminalsConnected reads it.
        /// </summary>
        private int _activeConnections;
        /// <summary>
        /// Meaning set by the expire-date callback: -1 when no date could be retrieved, 0 when
        /// expired, otherwise whole days remaining (at least 1).
        /// </summary>
        private int _daysLeft;
        /// <summary>
        /// Holds the formatted expiry date or fallback text; the getter hides it behind loading
        /// text while IsLoadingData is true.
        /// </summary>
        private string _autoUpdateExpireDate;
        /// <summary>
        /// Produces the raw "dd-MM-yyyy" string from the license server, or null on failure.
        /// </summary>
        private BackgroundTaskManager<string>
            _backgroundWorkerExpireDate;

        /// <summary>
        /// Produces the auto-update result, or null when the check threw.
        /// </summary>
        private BackgroundTaskManager<AutoUpdateResult> _backgroundWorkerCheckForUpdates;
        /// <summary>
        /// True from the start of the expiry fetch until its completion callback runs.
        /// </summary>
        private bool _isLoadingData;

        #endregion

        #region Constructor

        public DefaultStartupViewModel()
        {
            DisplayName = "Default Main";
            // Raised once at construction so a binding reads the service state before any change
            // event arrives.
            NotifyPropertyChanged(_currentServiceStatusChangeArgs);

            // Subscribe to events
            ProxySingleton.Instance.ActiveConnectionsChanged += Instance_ActiveConnectionsChanged;
            // The same handler is attached to two sources, so a change reported by either
            // refreshes the status text and the WIFI image.
            ConnectionStateHandler.ServiceStateChanged += Instance_ServiceStateChanged;

            // Both workers are only configured here; nothing runs until RunBackgroundTasks is
            // called.
            SetupCheckForUpdatesBackgroundWorker();
            SetupExpireDateBackgroundWorker();

            // Subscribe to service state changes
            var state = ServiceUtility.MonitoredServices
                .FirstOrDefault(s => s.GetType() == typeof(BelmeVikState));

            // Matches on the exact runtime type via GetType equality, so a subclass of
            // BelmeVikState would not be picked.
            state.ServiceStateChanged += Instance_ServiceStateChanged;
        }

        private void SetupExpireDateBackgroundWorker()
        {
            // The first delegate fetches the date string, and the second receives that value as x
            // and updates the page properties.
            _backgroundWorkerExpireDate = new BackgroundTaskManager<string>(
                () =>
                {
                    // Makes the AutoUpdateExpireDate getter return the loading text; no change
                    // notice is raised here.
                    IsLoadingData = true;

                    try
                    {
                        // The client is disposed as soon as the single call returns.
                        using (var svc = new Core.GalsavioLicenseServer.GalsavioLicenseServer())
                        {
                            svc.Proxy = GetProxy();
                            var result = svc.GetExpireDate(UserActivationInfo.LicenseKey);
                            return result;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure collapses to null, which the completion maps to DaysLeft -1.
                        return null;
                    }
                },
                x =>
                {
                    // Cleared before the properties below are set, so their notifications make
                    // bindings read the stored date instead of the loading text.
                    IsLoadingData = false;
                    // Covers both a thrown call (null) and an empty reply from the server.
                    if (string.IsNullOrEmpty(x))
                    {
                        // -1 is the value LicenseInformationToolTip reports as "could not
                        // retrieve"; passing null to AutoUpdateExpireDate makes its setter store
                        // the fallback text.
                        DaysLeft = -1;
                        AutoUpdateExpireDate = null;
                        return;
                    }

                    // The exact pattern must match, for example two-digit day, two-digit month and
                    // four-digit year separated by dashes; the parsed value is midnight at the
                    // start of that day.
                    var expireDate = DateTime.ParseExact(x, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                    var timeSpan = expireDate.Subtract(DateTime.Now);
                    // TimeSpan.Days truncates toward zero: 40.5 days left gives 40; 10 hours left
                    // gives Days 0 but positive TotalSeconds, so the next branch reports 1; any
                    // past time gives 0.
                    if (timeSpan.Days > 0)
                    {
                        DaysLeft = timeSpan.Days;
                    }
                    else if (timeSpan.TotalSeconds > 0)
                    {
                        DaysLeft = 1;
                    }
                    else
                    {
                        DaysLeft = 0;
                    }
                    // The string is parsed again for display; ToString without a culture uses the
                    // current culture's month name.
                    AutoUpdateExpireDate = DateTime.ParseExact(x, "dd-MM-yyyy", CultureInfo.InvariantCulture).ToString("dd. MMMM - yyyy");
                }
                );
        }

        private void SetupCheckForUpdatesBackgroundWorker()
        {
            _backgroundWorkerCheckForUpdates = new BackgroundTaskManager<AutoUpdateResult>(
                () =>
                {
                    try
                    {
                        List<PluginAutoUpdateInformation> plugins = null;

                        // plugins stays null when nothing is installed, and that null is passed on
                        // to CheckAutoUpdate.
                        if (PluginLicenseHandler.HasPluginInstalled && PluginLicenseHandler.InstalledPlugins_Static != null)
                        {
                            plugins = new List<PluginAutoUpdateInformation>();
                            // Plugins flagged as Windows services are left out of the list sent to
                            // the update check.
                            PluginLicenseHandler.InstalledPlugins_Static.Where(x => !x.IsWindowsService).ToList().ForEach(x =>
                            {
                                plugins.Add(new PluginAutoUpdateInformation
                                {
                                    PluginId = x.DecryptedModuleId,
                                    Version = x.PluginVersion,
                                    PluginName = x.PluginName
                                });
                            });
                        }

                        // Sends the license key, machine ID and installed version together with
                        // the plugin list; the returned result goes to the completion callback
                        // below.
                        return AutoUpdateManager.CheckAutoUpdate(
                            GetProxy(),
                            UserActivationInfo.LicenseKey,
                            UserActivationInfo.MachineID,
                            UserActivationInfo.CurrentInstalledVersion,
                            false,
                            plugins);
                    }
                    catch (Exception exception)
                    {
                        // Logged at Error level; returning null makes the completion callback do
                        // nothing.
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exception.Message, exception));
                        return null;
                    }
                },
                result =>
                {
                    #region Validate valid result

                    // A failed check returns here, so LastUpdateCheck keeps its previous value.
                    if (result == null) return;

                    #endregion

                    #region Set the last AutoCheck Date

                    // Recorded only when a result came back, whether or not it contains updates.
                    CurrentStatus.Instance.LastUpdateCheck = DateTime.Now.ToString("dd. MMMM - yyyy HH:mm:ss");

                    #endregion

                    #region Check if there are any updates

                    // True only when the list is non-null, non-empty and at least one entry has
                    // HasUpdate set.
                    var hasPluginUpdates = result.PluginAutoUpdateResult != null && result.PluginAutoUpdateResult.Count != 0 &&
                                           result.PluginAutoUpdateResult.FirstOrDefault(x => x.HasUpdate) != null;

                    if (result.NewVersionExists || hasPluginUpdates)
                    {
                        try
                        {
                            // InvokeIfRequired runs the dialog on the parent window's dispatcher
                            // at DataBind priority.
                            ParentWindow.InvokeIfRequired(() =>
                            ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("AutoUpdateWithPluginsWindow", new AutoUpdateViewModel(result)), DispatcherPriority.DataBind);
                        }
                        catch (Exception ex)
                        {
                            // A dialog failure is logged at Debug level and then shown to the user
                            // as an error box, also on the dispatcher.
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, ex.Message, ex));
                            ParentWindow.InvokeIfRequired(() =>
                            ViewModelBase.ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message), DispatcherPriority.DataBind);
                        }
                    }
                    #endregion

                });
        }

        /// <summary>
        /// Checks run in a fixed order and each branch returns, so at most one dialog appears:
        /// expired license, unreachable server, nothing new, then the update dialog. The dialogs
        /// are shown here without dispatcher marshalling, unlike the startup callback above.
        /// </summary>
        private void HandleAutoUpdateResult(AutoUpdateResult result)
        {
            #region Validate valid result

            if (result == null) return;

            #endregion

            #region Check if there are any updates

            var hasPluginUpdates = result.PluginAutoUpdateResult != null && result.PluginAutoUpdateResult.Count != 0 &&
                                   result.PluginAutoUpdateResult.FirstOrDefault(x => x.HasUpdate) != null;

            // Expiry takes precedence even when the result also reports new versions.
            if (result.IsLicenseExpired)
            {
                ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("LicenseExpiredForm", new LicenseExpiredViewModel());
                return;
            }

            // Reported only after the expiry check has passed.
            if (result.CouldNotReachDestination)
            {
                ViewModelBase.ServiceProvider.Resolve<IMessageBoxService>().ShowError("It was not possible to reach Galsavio Updater Service\n\nPlease verify that you are connected to the Internet and try again");
                return;
            }

            // Shown only when neither the application nor any plugin has a newer version.
            if (!result.NewVersionExists && !hasPluginUpdates)
            {
                ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("NoUpdateWindow", new NoUpdateViewModel());
                return;
            }
            ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("AutoUpdateWithPluginsWindow", new AutoUpdateViewModel(result));

            #endregion
        }

        internal void RunBackgroundTasks()
        {
            // The expiry fetch starts on every call, regardless of configuration or license type.
            _backgroundWorkerExpireDate.RunBackgroundTask();

            // The update check needs the startup option enabled and a non-trial activation; trial
            // is read from IsTrial here, while the display properties compare LicenseType with
            // Trial.
            if (ServerConfiguration.CheckForUpdatesAtStartup && !UserActivationInfo.IsTrial)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "GUI: Checking for system updates...", null));
                _backgroundWorkerCheckForUpdates.RunBackgroundTask();
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The status argument is ignored; the notified getters read ServiceUtility again.
        /// </summary>
        private void Instance_ServiceStateChanged(ServiceControllerStatus status)
        {
            NotifyPropertyChanged(_currentServiceStatusChangeArgs);
            NotifyPropertyChanged(_WIFIServiceStatusImageChangeArgs);
        }

        /// <summary>
        /// Called by the mediator for the named message; it replaces the activation info and reruns
        /// both tasks so expiry and updates reflect the new license.
        /// </summary>
        [MediatorMessageSink("LicenseInformationChanged", ParameterType = typeof(UserActivationInfo))]
        private void LicenseInformationChangedMessageSink(UserActivationInfo info)
        {
            UserActivationInfo = info;
            RunBackgroundTasks();
        }

        #endregion

        #region Properties
        
        /// <summary>
        /// The setter raises no change notice, so the loading text shows only when another
        /// notification makes bindings read AutoUpdateExpireDate again.
        /// </summary>
        private bool IsLoadingData
        {
            get { return _isLoadingData; }
            set
            {
                _isLoadingData = value;
            }
        }

        #region USB

        /// <summary>
        /// Each read raises the tooltip notification so the tooltip refreshes together with the
        /// image; ServerConfiguration.IsShutDown selects the stopped or running image.
        /// </summary>
        public BitmapImage USBServiceStatusImage
        {
            get
            {
                NotifyPropertyChanged(_USBServiceStatusImageToolTipChangeArgs);
                if (ServerConfiguration.IsShutDown)
                {
                    return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/ServiceStopped.png"));
                }
                return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/ServiceRunning.png"));
            }
        }

        public Visibility USBServerStatusVisibility
        {
            get
            {
                // Uses case-sensitive ordinal string equality, so only the exact text "USB" shows
                // this element.
                if (ServerConfiguration.CommunicationType != "USB")
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public string USBServiceStatusImageToolTip
        {
            get
            {
                if (ServerConfiguration.IsShutDown)
                {
                    return "Service is running but communication is down\n\nPlease verify your configuration or refer to log files";
                }
                return "Service is running and listening for incoming clients";
            }
        }


        #endregion

        #region WIFI

        /// <summary>
        /// Three states: service running and communication up, service running but communication
        /// shut down, or service not running.
        /// </summary>
        public string WIFIServiceStatusImageToolTip
        {
            get
            {
                if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
                {
                    if (ServerConfiguration.IsShutDown)
                    {
                        return "Service is running but communication is down\n\nPlease verify your configuration or refer to log files";
                    }
                    return "Service is running and listening for incoming clients";
                }
                return "Service is not running\nYou need to start the service in order to use TCP / IP connection";
            }
        }

        /// <summary>
        /// Mirrors the WIFI tooltip: a running service with communication down shows the stopped
        /// image, a running service with communication up shows the running image, and any other
        /// service status shows the warning image.
        /// </summary>
        public BitmapImage WIFIServiceStatusImage
        {
            get
            {

                // Raised on every read so the tooltip is rebuilt whenever the image is.
                NotifyPropertyChanged(_WIFIServiceStatusImageToolTipChangeArgs);
                if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
                {
                    if (ServerConfiguration.IsShutDown)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/ServiceStopped.png"));
                    }
                    return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/ServiceRunning.png"));
                }
                return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/ServiceWarning.png"));
            }
        }

        public Visibility WIFIServerStatusVisibility
        {
            get
            {
                if (ServerConfiguration.CommunicationType != "WIFI")
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        #endregion

        #region License Information

        /// <summary>
        /// Trial wins regardless of DaysLeft; otherwise positive days, then -1, and anything else,
        /// including the default 0 before the fetch completes, reads as expired.
        /// </summary>
        public string LicenseInformationToolTip
        {
            get
            {
                if (UserActivationInfo.LicenseType == LicenseType.Trial)
                {
                    return "Your license does not implement autoupdate";
                }
                if (DaysLeft > 0)
                {
                    return "Your license will expire in: " + DaysLeft + " day(s)";
                }
                if (DaysLeft == -1)
                {
                    return "It was not possible to retreive the expire date";
                }
                return "Your license is expired";
            }
        }

        public BitmapImage LicenseInformationStatusImage
        {
            get
            {
                // No image while the date is unset or the getter is returning the loading text;
                // that literal must stay identical to the one in AutoUpdateExpireDate.
                if (AutoUpdateExpireDate == null || AutoUpdateExpireDate == "Retreiving expire date from server...") return null;
                // More than 31 days shows the accept image; everything else, including the -1
                // failure case, shows the exclamation mark.
                if (DaysLeft > 31)
                    return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/Accept.png"));
                return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/ExclamationMark.png"));
            }
        }

        #endregion

        #region IsEnabled

        public FontWeight WIFIFontWeight
        {
            get
            {
                if (ServerConfiguration.CommunicationType == "WIFI")
                    return FontWeights.Bold;
                return FontWeights.Normal;
            }
        }

        public FontWeight USBFontWeight
        {
            get
            {
                if (ServerConfiguration.CommunicationType == "USB")
                    return FontWeights.Bold;
                return FontWeights.Normal;
            }
        }

        public string IsUSB
        {
            get
            {
                if (ServerConfiguration.CommunicationType == "USB")
                    return "Enabled";
                return "Disabled";
            }
        }

        public string IsWIFI
        {
            get
            {
                // When WIFI is active, the text shows the configured IP and port, for example
                // "Enabled (ip : port)".
                if (ServerConfiguration.CommunicationType == "WIFI")
                    return "Enabled (" + ServerConfiguration.ServerIP + " : " + ServerConfiguration.ServerPort + ")";
                // The LITE message takes precedence over plain "Disabled" whenever WIFI is not the
                // active type.
                if (UserActivationInfo.LicenseType == LicenseType.Lite)
                    return "Not enabled in LITE Edition";
                return "Disabled";
            }
        }

        #endregion

        #region IsPopup enabled

        public string IsPopupEnabled
        {
            get
            {
                if (ServerConfiguration.IsPopupEnabled)
                {
                    return "Enabled";
                }
                return "Disabled";
            }
        }

        #endregion

        #region Getting information from events

        /// <summary>
        /// Private, but its setter is the single place that refreshes the days text, the license
        /// tooltip and the license image; it notifies even when the value is unchanged.
        /// </summary>
        private int DaysLeft
        {
            get { return _daysLeft; }
            set
            {
                _daysLeft = value;

                NotifyPropertyChanged(_daysLeftChangeArgs);
                NotifyPropertyChanged(_licenseInformationStatusToolTipChangeArgs);
                NotifyPropertyChanged(_licenseInformationStatusImageChangeArgs);
            }
        }

        public string AutoUpdateExpireDate
        {
            get
            {
                // Loading text overrides the stored value for the whole time the fetch runs.
                if (IsLoadingData)
                {
                    return "Retreiving expire date from server...";
                }
                return _autoUpdateExpireDate;
            }
            set
            {
                // Null or empty is replaced by fallback text, so after the first set the field is
                // never null and LicenseInformationStatusImage can show an image.
                if (string.IsNullOrEmpty(value))
                {
                    value = "Could not retreive expire date from server...";
                }
                _autoUpdateExpireDate = value;
                NotifyPropertyChanged(_autoUpdateExpireDateChangeArgs);
                NotifyPropertyChanged(_licenseInformationStatusImageChangeArgs);
            }
        }

        /// <summary>
        /// Called with the new connection count; stored first so the notified getter reads the
        /// updated value.
        /// </summary>
        private void Instance_ActiveConnectionsChanged(object sender, int args)
        {
            _activeConnections = args;
            NotifyPropertyChanged(_NumberOfTerminalsConnectedChangeArgs);
        }

        public string NumberOfTerminalsConnected
        {
            get
            {
                return "Connected Clients: " + _activeConnections;
            }
        }

        public string CommunicationType
        {
            get
            {
                return "Communication Type: " + ServerConfiguration.CommunicationType;
            }
        }

        public string CurrentServiceStatus
        {
            get
            {
                // Returns the enum member name of the current BelmeVikStatus, for example
                // "Running".
                return (ServiceUtility.BelmeVikStatus).ToString();
            }
        }

        public string ServerIp
        {
            get { return "Server IP: " + ServerConfiguration.ServerIP; }
        }

        public string ServerPort
        {
            get { return "Server Port: " + ServerConfiguration.ServerPort; }
        }

        #endregion

        #region Configuration / Information Checks

        public string AutoUpdateStatus
        {
            get
            {
                // Trial is checked first, so the startup-check option is not shown for trial
                // licenses.
                if (UserActivationInfo.LicenseType == LicenseType.Trial)
                {
                    return "Not enabled in Trial version";
                }
                return "Check for updates on startup " + (ServerConfiguration.CheckForUpdatesAtStartup ? "enabled" : "disabled");
            }
        }

        /// <summary>
        /// Exposes the shared singleton so bindings can show LastUpdateCheck set by the update
        /// callback.
        /// </summary>
        public CurrentStatus CurrentStatus
        {
            get { return CurrentStatus.Instance; }
        }

        #endregion

        #region Property Strings

        /// <summary>
        /// Static and built once from property selector expressions; static initializers run before
        /// any instance constructor, so these are ready for the NotifyPropertyChanged call in the
        /// constructor.
        /// </summary>
        private static PropertyChangedEventArgs _USBServiceStatusImageToolTipChangeArgs = ObservableHelper.CreateArgs<DefaultStartupViewModel>(x => x.USBServiceStatusImageToolTip);
        private static PropertyChangedEventArgs _WIFIServiceStatusImageToolTipChangeArgs = ObservableHelper.CreateArgs<DefaultStartupViewModel>(x => x.WIFIServiceStatusImageToolTip);
        private static PropertyChangedEventArgs _WIFIServiceStatusImageChangeArgs = ObservableHelper.CreateArgs<DefaultStartupViewModel>(x => x.WIFIServiceStatusImage);
        private static PropertyChangedEventArgs _daysLeftChangeArgs = ObservableHelper.CreateArgs<DefaultStartupViewModel>(x => x.DaysLeft);
        private static PropertyChangedEventArgs _licenseInformationStatusToolTipChangeArgs = ObservableHelper.CreateArgs<DefaultStartupViewModel>(x => x.LicenseInformationToolTip);
        private static PropertyChangedEventArgs _licenseInformationStatusImageChangeArgs = ObservableHelper.CreateArgs<DefaultStartupViewModel>(x => x.LicenseInformationStatusImage);
        private static PropertyChangedEventArgs _autoUpdateExpireDateChangeArgs = ObservableHelper.CreateArgs<DefaultStartupViewModel>(x => x.AutoUpdateExpireDate);
        private static PropertyChangedEventArgs _NumberOfTerminalsConnectedChangeArgs = ObservableHelper.CreateArgs<DefaultStartupViewModel>(x => x.NumberOfTerminalsConnected);
        private static PropertyChangedEventArgs _currentServiceStatusChangeArgs = ObservableHelper.CreateArgs<DefaultStartupViewModel>(x => x.CurrentServiceStatus);

        #endregion

        #endregion

    }
}
