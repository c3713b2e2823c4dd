/*
 * Backs the settings page by keeping editable string copies of paths, port and timeouts,
 * validating them in the IDataErrorInfo indexer and writing accepted values into the shared
 * ServerConfiguration returned by Config. Commands start and stop the BelmeVik service on a
 * thread-pool worker, guarded by _isExecutingStartStopCommand, and service state events re-raise
 * the status image and button bindings. Applying requires a running service, then syncs run-file
 * listeners, hands Config to ConnectionStateHandler, saves, and updates autostart and logging.
 * Three ordered listener lists (Before, Between, After) are edited through one popup view model,
 * whose results return through mediator message sinks.
 */
namespace Galsavio.Communication.Center.ViewModel
{
    #region Using Directives

    using Core.Commands;
    using Core.ExtensionMethod;
    using Core.Messaging.Mediator;
    using Core.Plugin;
    using Core.Process;
    using Core.PropertyObserver;
    using Core.ServiceInterfaces;
    using Core.ViewModels;
    using Communication;
    using DataContractLibrary;
    using License;
    using Proxy;
    using SerialEngine;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using OpenNETCF.Desktop.Communication;
    using Utility;

    #endregion Using Directives

    /// <summary>
    /// Settings ViewModel class
    /// </summary>
    public class SettingsViewModel : PageViewModel, IDataErrorInfo
    {
    #region Constructors

        /// <summary>
        /// Builds one PropertyChangedEventArgs per notifying property from a lambda selecting that
        /// property and caches it in the static fields, so every instance raises notifications with
        /// the same objects. A property that needs notifying must get both a static field and a
        /// line here, or its field stays null.
        /// </summary>
        static SettingsViewModel()
        {
            _importParameterToUseChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.ImportParameterToUse);
            _exportParameterToUseChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.ExportParameterToUse);
            _startServiceButtonVisibleStatusChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.StartServiceButtonVisibleStatus);
            _stopServiceButtonVisibleStatusChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.StopServiceButtonVisibleStatus);
            _importPathChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.ImportPath);
            _exportPathChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.ExportPath);
            _clientAutoUpdatePathChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.ClientAutoUpdatePath);
            _firmwarePathChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.FirmwarePath);
            _clientLogFilesPathChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.ClientLogFilesPath);
            _serverPortChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.ServerPort);
            _runProcessBeforeTimeoutChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.RunFileProcessBeforeTimeout);
            _runProcessBetweenTimeoutChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.RunFileProcessBetweenTimeout);
            _runProcessAfterTimeoutChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.RunFileProcessAfterTimeout);
            _repairServiceButtonVisibilityChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.RepairServiceButtonVisibility);
            _serviceStatusImageChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.ServiceStatusImage);
            _serviceStatusImageToolTipChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.ServiceStatusImageToolTip);
            _selectedRegisteredRunProcessBeforeChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.SelectedRegisteredRunProcessBefore);
            _selectedRegisteredRunProcessBetweenChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.SelectedRegisteredRunProcessBetween);
            _selectedRegisteredRunProcessAfterChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.SelectedRegisteredRunProcessAfter);
            _isErrorLogLevelChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.IsErrorLogLevel);
            _isDebugLogLevelChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.IsDebugLogLevel);
            _isNoneLogLevelChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.IsNoneLogLevel);
            _isWIFIChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.IsWIFI);
            _isUSBChangeArgs = ObservableHelper.CreateArgs<SettingsViewModel>(x => x.IsUSB);
        }

        /// <summary>
        /// Order matters here: the parameter dictionary must exist and be filled by
        /// CreateParameters before UpdateLocalConfigurationSettings matches the stored import and
        /// export keys against it, and the commands are wired last, after the local copies hold
        /// Config's values.
        /// </summary>
        public SettingsViewModel()
        {
            this._messageBoxService = ServiceProvider.Resolve<IMessageBoxService>();

            base.DisplayName = "Settings";
            // Created before CreateParameters, which adds to it; UpdateLocalConfigurationSettings
            // searches it a few steps later.
            this._availableParameters = new Dictionary<string, string>();

            //--
            // Register Process Manager VM
            this._registerProcessListenerVM = new RegisterProcessListenerViewModel();

            this.CreateParameters();

            // -- State change event for the communication service
            ConnectionStateHandler.ServiceStateChanged += new Action<ServiceControllerStatus>(this.Instance_ServiceStateChanged);
            // The same handler is attached to the monitor for BelmeVik, found by its runtime type
            // among ServiceUtility.MonitoredServices, so a change reported by either source
            // refreshes the status bindings.
            ServiceUtility.MonitoredServices.FirstOrDefault(s => s.GetType() == typeof(BelmeVikState)).ServiceStateChanged += new Action<ServiceControllerStatus>(this.Instance_ServiceStateChanged);

            // Only the string-typed edit properties need copying; the log-level and communication
            // flags read Config directly on every get.
            this.UpdateLocalConfigurationSettings();

            this.SetupCommands();
        }

        /// <summary>
        /// Wires each command to its Execute method and, where given, to a CanExecute predicate.
        /// Commands created without a predicate, or with x =&gt; true, are always enabled. The
        /// listener-list commands pass the WPF command parameter straight through as a
        /// ProcessListenerType name.
        /// </summary>
        private void SetupCommands()
        {
            this.BrowseClientPathCommand = new RelayCommand(x => this.ExecuteBrowseClientPathCommand());

            this.BrowseExportPathCommand = new RelayCommand(x => this.ExecuteBrowseExportPathCommand());

            this.BrowseImportPathCommand = new RelayCommand(x => this.ExecuteBrowseImportPathCommand());

            this.BrowseLogFilePathCommand = new RelayCommand(x => this.ExecuteBrowseLogFilePathCommand());

            this.BrowseClientLogFilePathCommand = new RelayCommand(x => this.ExecuteBrowseClientLogFilePathCommand());

            this.BrowseTerminalFirmwarePathCommand = new RelayCommand(x => this.ExecuteBrowseTerminalFirmwarePath());

            this.BrowseRunProcessBeforePathCommand = new RelayCommand(x => this.ExecuteBrowseRunProcessBeforePathCommand());

            this.BrowseRunProcessBetweenPathCommand = new RelayCommand(x => this.ExecuteBrowseRunProcessBetweenPathCommand());

            this.BrowseRunProcessAfterPathCommand = new RelayCommand(x => this.ExecuteBrowseRunProcessAfterPathCommand());

            this.StartServiceCommand = new RelayCommand(
                x => this.ExecuteStartServiceCommand(),
                x => this.CanExecuteStartServiceCommand());

            this.StopServiceCommand = new RelayCommand(
                x => this.ExecuteStopServiceCommand(),
                x => this.CanExecuteStopServiceCommand());

            // The log severity commands behave like radio buttons: each sets its own flag only
            // while another level is active, and that flag's setter rewrites Config.LogLevel and
            // raises all three flags so the other buttons update.
            this.ChangeLogSeverityToError = new RelayCommand(x => { if (this.IsDebugLogLevel || this.IsNoneLogLevel) { this.IsErrorLogLevel = true; } });

            this.ChangeLogSeverityToDebug = new RelayCommand(x => { if (this.IsErrorLogLevel || this.IsNoneLogLevel) { this.IsDebugLogLevel = true; } });

            this.ChangeLogSeverityToNone = new RelayCommand(x => { if (this.IsDebugLogLevel || this.IsErrorLogLevel) { this.IsNoneLogLevel = true; } });

            // Same radio pattern for communication type. Both flags read the same Config string,
            // so setting IsUSB to true while WIFI is active also makes IsWIFI false without
            // touching it.
            this.ChangeCommunicationTypeToWIFI = new RelayCommand(x => { if (!this.IsWIFI) { this.IsWIFI = true; } });

            this.ChangeCommunicationTypeToUSB = new RelayCommand(x => { if (this.IsWIFI) { this.IsUSB = true; } });

            // The imported-file mode toggles assign straight on Config; whether the opposite flag
            // is cleared is up to ServerConfiguration's own setters.
            this.ChangeImportedFilesToOverwrite = new RelayCommand(x => { if (this.Config.AppendImportedFiles) { this.Config.OverwriteImportedFiles = true; } });

            this.ChangeImportedFilesToAppend = new RelayCommand(x => { if (this.Config.OverwriteImportedFiles) { this.Config.AppendImportedFiles = true; } });

            // -- TAB PAGE BUTTONS [1]
            this.RestoreSettingsCommand = new RelayCommand(
                x => this.ExecuteRestoreSettingsCommand(),
                x => this.Config.IsDirty);

            // Import, export, repair and direct-connection commands carry an always-true
            // predicate, so they stay enabled regardless of service or license state.
            this.ImportSettingsCommand = new RelayCommand(
                x => this.ExecuteImportSettingsCommand(),
                x => true);

            this.ExportSettingsCommand = new RelayCommand(
                x => this.ExecuteExportSettingsCommand(),
                x => true);

            this.RepairServiceCommand = new RelayCommand(
                x => this.ExecuteRepairServiceCommand(),
                x => true);

            this.ShowDirectConnectionSettingsCommand = new RelayCommand(
                x => this.ExecuteShowDirectConnectionSettingsCommand(),
                x => true);

            // Apply is enabled only while Config has unsaved changes and neither this page's
            // Errors table nor Config.Errors holds any entry; a single failing field, such as a
            // bad port, keeps it disabled.
            this.ApplySettingsCommand = new RelayCommand(
                x => this.ExecuteApplySettingsCommand(),
                x => this.CanExecuteApplySettingsCommand());

            // Register has no predicate. Its parameter must be the exact name of a
            // ProcessListenerType member, e.g. "Between", because the handler parses it with
            // Enum.Parse and throws on anything else.
            this.RegisterRunProcessCommand = new RelayCommand(x => this.ExecuteRegisterRunProcessCommand(x));

            // These predicates parse the same parameter each time WPF requeries, so the enabled
            // state tracks the selection in the list named by the parameter.
            this.UnregisterRunProcessCommand = new RelayCommand(
                x => this.ExecuteUnregisterRunProcessCommand(x),
                x => this.CanExecuteUnregisterRunProcessCommand(x));

            this.MoveRegisteredProcessUpCommand = new RelayCommand(
                x => this.ExecuteMoveRegisteredProcessUpCommand(x),
                x => this.CanExecuteMoveRegisteredProcessUpCommand(x));

            this.MoveRegisteredProcessDownCommand = new RelayCommand(
                x => this.ExecuteMoveRegisteredProcessDownCommand(x),
                x => this.CanExecuteMoveRegisteredProcessDownCommand(x));

            this.DoubleClickRunProcessListenersCommand = new RelayCommand(
                x => this.ExecuteDoubleClickRunProcessListenersCommand(x),
                x => this.CanExecuteDoubleClickRunProcessListenersCommand(x));
        }

        /// <summary>
        /// Fills the key-to-label table behind the import and export parameter pickers; the keys
        /// are what Config stores and the labels are what the picker shows. Dictionary.Add throws
        /// on a duplicate key, so this runs once per instance, from the constructor.
        /// </summary>
        private void CreateParameters()
        {
            //--
            // Available Parameters
            this._availableParameters.Add("PARAM0", "Serial number");
            this._availableParameters.Add("PARAM1", "User Id");
            this._availableParameters.Add("PARAM2", "Store Id");
            this._availableParameters.Add("PARAM5", "User defined1");
            this._availableParameters.Add("PARAM6", "User defined2");
            this._availableParameters.Add("PARAM7", "User defined3");
        }

        /// <summary>
        /// Mediator callback for license changes. The activation info is stored on the base class
        /// first, because every license-gated getter on this page reads it. A trial license with
        /// WIFI selected is forced to USB, and the page is then reloaded through the restore path
        /// in every case.
        /// </summary>
        [MediatorMessageSink("LicenseInformationChanged", ParameterType = typeof(UserActivationInfo))]
        private void LicenseInformationChangedMessageSink(UserActivationInfo info)
        {
            // -- Set info
            base.UserActivationInfo = info;

            // -- Set CommunicationType to USB if license is trial
            if (info.LicenseType == LicenseType.Trial && this.Config.CommunicationType == "WIFI")
            {
                // IsWIFI is true at this point, so the command's guard passes and it sets IsUSB,
                // which raises both flag notifications for the radio buttons.
                this.ChangeCommunicationTypeToUSB.Execute(null);
                this.Config.CommunicationType = "USB";
                // The switch is saved before ExecuteRestoreSettingsCommand below calls
                // Config.Restore, so it is already persisted when the restore runs.
                this.Config.Save();
            }

            // -- Reset settings
            this.ExecuteRestoreSettingsCommand();
        }

        /// <summary>
        /// Copies Config into the string edit properties, each setter raising its own notification.
        /// The parameter pickers are matched by key; when no key equals the stored one,
        /// FirstOrDefault yields a pair with a null key and label, and the setter writes that null
        /// key straight back into Config.
        /// </summary>
        private void UpdateLocalConfigurationSettings()
        {
            this.ImportPath = this.Config.ImportPath;
            this.ExportPath = this.Config.ExportPath;
            this.ClientAutoUpdatePath = this.Config.ClientAutoUpdatePath;
            this.FirmwarePath = this.Config.FirmwarePath;
            this.ClientLogFilesPath = this.Config.ClientLogFilesPath;

            this.ImportParameterToUse = this._availableParameters.FirstOrDefault(x => x.Key.Equals(this.Config.ImportParameterToUse));
            this.ExportParameterToUse = this._availableParameters.FirstOrDefault(x => x.Key.Equals(this.Config.ExportParameterToUse));

            // The port is kept as text; the indexer parses it and only writes back to
            // Config.ServerPort when IsInt accepts it.
            this.ServerPort = this.Config.ServerPort.ToString();

            // -- Timeouts are stored in milliseconds and shown in seconds
            this.RunFileProcessBeforeTimeout = (this.Config.RunFileProcessBeforeTimeout / 1000).ToString();
            // Integer division truncates toward zero: 30000 ms shows as "30", 1500 ms as "1", 999
            // ms as "0".
            this.RunFileProcessBetweenTimeout = (this.Config.RunFileProcessBetweenTimeout / 1000).ToString();
            this.RunFileProcessAfterTimeout = (this.Config.RunFileProcessAfterTimeout / 1000).ToString();
        }

        /// <summary>
        /// Handler for both service monitors. The status argument is not used; the four
        /// status-dependent properties are re-raised so their getters re-read
        /// ServiceUtility.BelmeVikStatus and the current IsShutDown flag.
        /// </summary>
        private void Instance_ServiceStateChanged(ServiceControllerStatus status)
        {
            base.NotifyPropertyChanged(_serviceStatusImageChangeArgs);
            base.NotifyPropertyChanged(_serviceStatusImageToolTipChangeArgs);
            base.NotifyPropertyChanged(_startServiceButtonVisibleStatusChangeArgs);
            base.NotifyPropertyChanged(_stopServiceButtonVisibleStatusChangeArgs);
        }

        #endregion Constructors

    #region Properties

        /// <summary>
        /// Gets tooltip for UseParameterForImportedFiles
        /// </summary>
        public string UseParameterForImportedFilesToolTip
        {
            get
            {
                // Both tooltips depend only on IsUniqueImportExportSupported, so they switch text
                // when the license changes; the example shows a client value becoming a subfolder
                // name under the chosen import folder.
                return this.IsUniqueImportExportSupported ? "Check this to use unique directories for the imported files. The parameter has to be the same as defined in the client.\n\nEG. Client parameter = ‘Serial number’ with value ‘D00200000’ will result in files will be placed in [ImportFolder]\\D00200000" : "This feature is only available with a Pro, Standard or Enterprise license";
            }
        }

        /// <summary>
        /// Gets tooltip for UseParameterForExportFiles
        /// </summary>
        public string UseParameterForExportFilesToolTip
        {
            get
            {
                return this.IsUniqueImportExportSupported ? "Check this to use unique directories for the exported files. The parameter has to be the same as defined in the client.\n\nEG. Client parameter = ‘Serial number’ with value ‘D00200000’ will result in files will be placed in [ExportFolder]\\D00200000" : "This feature is only available with a Pro, Standard or Enterprise license";
            }
        }

        /// <summary>
        /// Gets if update is enabled
        /// </summary>
        public bool IsCheckForUpdatesEnabled
        {
            get
            {
                // Only a Custom license disables update checks; every other LicenseType value,
                // Trial included, returns true.
                return base.UserActivationInfo.LicenseType == LicenseType.Custom ? false : true;
            }
        }

        /// <summary>
        /// Gets Errors
        /// </summary>
        public Dictionary<string, string> Errors
        {
            get { return this._errors; }
        }

        /// <summary>
        /// Gets or sets ImportParameterToUse
        /// </summary>
        public KeyValuePair<string, string>? ImportParameterToUse
        {
            get
            {
                return this._importParameterToUse;
            }

            // Each assignment writes the pair's Key into Config, so Config holds the key (e.g.
            // "PARAM1") and never the label. Value is read without a check, so the setter needs a
            // non-null pair.
            set
            {
                this._importParameterToUse = value;
                this.Config.ImportParameterToUse = this._importParameterToUse.Value.Key;
                base.NotifyPropertyChanged(_importParameterToUseChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets ExportParameterToUse
        /// </summary>
        public KeyValuePair<string, string>? ExportParameterToUse
        {
            get
            {
                return _exportParameterToUse;
            }

            // Same rule as ImportParameterToUse: Config.ExportParameterToUse receives the key of
            // the assigned pair.
            set
            {
                _exportParameterToUse = value;
                this.Config.ExportParameterToUse = _exportParameterToUse.Value.Key;
                base.NotifyPropertyChanged(_exportParameterToUseChangeArgs);
            }
        }

        /// <summary>
        /// Gets visibility property for starting the service
        /// </summary>
        public Visibility StartServiceButtonVisibleStatus
        {
            // Trial licenses hide both service buttons. Otherwise exactly one of the pair is
            // visible: Start for any status other than Running (Stopped, StartPending, StopPending
            // and so on), Stop only when Running.
            get
            {
                if (base.UserActivationInfo.LicenseType == LicenseType.Trial)
                {
                    return Visibility.Collapsed;
                }

                if (ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets visibility property for stopping the service
        /// </summary>
        public Visibility StopServiceButtonVisibleStatus
        {
            // Mirror of StartServiceButtonVisibleStatus: the two getters never return Visible at
            // the same time.
            get
            {
                if (base.UserActivationInfo.LicenseType == LicenseType.Trial)
                {
                    return Visibility.Collapsed;
                }

                if (ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Gets if process manager tab is visible
        /// </summary>
        public bool IsProcessManagerTabVisible
        {
            get
            {
                // Needs both a non-trial license and an installed plugin as reported by
                // PluginLicenseHandler; IsProcessTabEnabled below checks only the license.
                return !base.UserActivationInfo.IsTrial && PluginLicenseHandler.HasPluginInstalled;
            }
        }

        /// <summary>
        /// Gets if import / export using device id is supported
        /// </summary>
        public bool IsUniqueImportExportSupported
        {
            get
            {
                // Compares the LicenseType member name with a case-insensitive prefix test, so any
                // member whose name starts with Pro, Standard or Enterprise qualifies, while Trial
                // and Custom do not.
                return (base.UserActivationInfo.LicenseType.ToString().StartsWith("Pro", StringComparison.OrdinalIgnoreCase) ||
                        base.UserActivationInfo.LicenseType.ToString().StartsWith("Standard", StringComparison.OrdinalIgnoreCase) ||
                        base.UserActivationInfo.LicenseType.ToString().StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Gets or sets Import Path
        /// </summary>
        public string ImportPath
        {
            get
            {
                return this._importPath;
            }

            // Setting a path only updates the local copy and notifies. Config.ImportPath changes
            // when the IDataErrorInfo indexer is asked about "ImportPath", which copies the text
            // across even when it fails validation.
            set
            {
                this._importPath = value;
                base.NotifyPropertyChanged(_importPathChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets Export Path
        /// </summary>
        public string ExportPath
        {
            get
            {
                return this._exportPath;
            }

            set
            {
                // Like ImportPath, the value reaches Config.ExportPath only through the indexer's
                // "ExportPath" case.
                this._exportPath = value;
                base.NotifyPropertyChanged(_exportPathChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets Client Autoupdate Path
        /// </summary>
        public string ClientAutoUpdatePath
        {
            get
            {
                return this._clientAutoupdatePath;
            }

            set
            {
                // Reaches Config.ClientAutoUpdatePath only through the indexer's
                // "ClientAutoUpdatePath" case, which also checks that the folder exists.
                this._clientAutoupdatePath = value;
                base.NotifyPropertyChanged(_clientAutoUpdatePathChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets Firmware Path
        /// </summary>
        public string FirmwarePath
        {
            get
            {
                return this._firmwarePath;
            }

            set
            {
                // Reaches Config.FirmwarePath only through the indexer's "FirmwarePath" case.
                this._firmwarePath = value;
                base.NotifyPropertyChanged(_firmwarePathChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets ClientLogFilesPath
        /// </summary>
        public string ClientLogFilesPath
        {
            get
            {
                return this._clientLogFilePath;
            }

            set
            {
                // Reaches Config.ClientLogFilesPath only through the indexer's
                // "ClientLogFilesPath" case.
                this._clientLogFilePath = value;
                base.NotifyPropertyChanged(_clientLogFilesPathChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets ServerPort
        /// </summary>
        public string ServerPort
        {
            get
            {
                return this._serverPort;
            }

            set
            {
                // Text of any form is accepted here; the indexer decides whether Config.ServerPort
                // is updated.
                this._serverPort = value;
                base.NotifyPropertyChanged(_serverPortChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets run before timeout
        /// </summary>
        public string RunFileProcessBeforeTimeout
        {
            get
            {
                return this._runProcessBeforeTimeout;
            }

            set
            {
                // Holds seconds as text; the indexer validates it and stores the value times 1000
                // in Config, e.g. "20" becomes 20000.
                this._runProcessBeforeTimeout = value;
                base.NotifyPropertyChanged(_runProcessBeforeTimeoutChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets run between import and export timeout
        /// </summary>
        public string RunFileProcessBetweenTimeout
        {
            get
            {
                return this._runProcessBetweenTimeout;
            }

            set
            {
                // Same seconds-to-milliseconds path as the before timeout, through the indexer's
                // "RunFileProcessBetweenTimeout" case.
                this._runProcessBetweenTimeout = value;
                base.NotifyPropertyChanged(_runProcessBetweenTimeoutChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets run after timeout
        /// </summary>
        public string RunFileProcessAfterTimeout
        {
            get
            {
                return this._runProcessAfterTimeout;
            }

            set
            {
                // Same seconds-to-milliseconds path, through the indexer's
                // "RunFileProcessAfterTimeout" case.
                this._runProcessAfterTimeout = value;
                base.NotifyPropertyChanged(_runProcessAfterTimeoutChangeArgs);
            }
        }

    #endregion Properties

    #region Methods

        /// <summary>
        /// Start is allowed only when no start or stop is in flight, the service is neither Running
        /// nor StartPending, and WIFI is the selected communication type; with USB selected both
        /// service commands stay disabled.
        /// </summary>
        private bool CanExecuteStartServiceCommand()
        {
            return !this._isExecutingStartStopCommand &&
                ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running &&
                ServiceUtility.BelmeVikStatus != ServiceControllerStatus.StartPending &&
                this.IsWIFI;
        }

        /// <summary>
        /// The busy flag is set synchronously, before the work is queued, so both CanExecute
        /// predicates turn false at once and the wait loop in ExecuteApplySettingsCommand sees the
        /// flag even if the worker has not started yet.
        /// </summary>
        private void ExecuteStartServiceCommand()
        {
            this._isExecutingStartStopCommand = true;

            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    ServiceUtility.StartBelmeVik();

                    // Connect runs only after StartBelmeVik returns without throwing; if starting
                    // fails, no connection attempt is made and the exception goes to the catch
                    // block.
                    ProxySingleton.Instance.Connect();
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                    // Shown through the parent window's dispatcher because this code runs on a
                    // thread-pool thread, not the UI thread.
                    ViewModelBase.ParentWindow.InvokeIfRequired(
                        new Action(() =>
                        {
                            this._messageBoxService.ShowError(ex.Message);
                        }), System.Windows.Threading.DispatcherPriority.DataBind);
                }
                finally
                {
                    // Cleared before the requery so that re-evaluated CanExecute predicates see
                    // the operation as finished, whether it succeeded or failed.
                    this._isExecutingStartStopCommand = false;

                    // InvalidateRequerySuggested is marshalled to the UI thread so WPF
                    // re-evaluates CanExecute now instead of waiting for the next input event.
                    ViewModelBase.ParentWindow.InvokeIfRequired(() => CommandManager.InvalidateRequerySuggested(), System.Windows.Threading.DispatcherPriority.DataBind);

                    // Re-raised after every attempt, including failed ones, so the icon and
                    // buttons reflect the service state the attempt left behind.
                    base.NotifyPropertyChanged(_serviceStatusImageChangeArgs);
                    base.NotifyPropertyChanged(_startServiceButtonVisibleStatusChangeArgs);
                    base.NotifyPropertyChanged(_stopServiceButtonVisibleStatusChangeArgs);
                }
            });
        }

        private bool CanExecuteStopServiceCommand()
        {
            // Stop is allowed only when no start or stop is in flight, the service is neither
            // Stopped nor StopPending, and WIFI is the selected type.
            return !this._isExecutingStartStopCommand &&
                ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Stopped &&
                ServiceUtility.BelmeVikStatus != ServiceControllerStatus.StopPending &&
                this.IsWIFI;
        }

        private void ExecuteStopServiceCommand()
        {
            // The confirmation is asked only when the stored communication type is WIFI. Answering
            // No returns before the busy flag is touched, so nothing changes.
            if (ViewModelBase.ServerConfiguration.CommunicationType == "WIFI")
            {
                var result = this._messageBoxService.ShowYesNo("Are you sure you want to stop the service?\n\nTCP / IP communication cannot be used if service is stopped", CustomDialogIcons.Warning);

                if (result == CustomDialogResults.No)
                {
                    return;
                }
            }

            // Set before queueing for the same reason as in ExecuteStartServiceCommand: the wait
            // loop and both predicates must see the operation at once.
            this._isExecutingStartStopCommand = true;

            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    // Teardown is the start path reversed: the proxy disconnects first, then the
                    // service stops. If Disconnect throws, StopBelmeVik is skipped and the error
                    // is shown.
                    ProxySingleton.Instance.Disconnect();
                    ServiceUtility.StopBelmeVik();
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                    ViewModelBase.ParentWindow.InvokeIfRequired(
                        new Action(() =>
                        {
                            this._messageBoxService.ShowError(ex.Message);
                        }), System.Windows.Threading.DispatcherPriority.DataBind);
                }
                finally
                {
                    this._isExecutingStartStopCommand = false;

                    ViewModelBase.ParentWindow.InvokeIfRequired(() => CommandManager.InvalidateRequerySuggested(), System.Windows.Threading.DispatcherPriority.DataBind);

                    base.NotifyPropertyChanged(_serviceStatusImageChangeArgs);
                    base.NotifyPropertyChanged(_startServiceButtonVisibleStatusChangeArgs);
                    base.NotifyPropertyChanged(_stopServiceButtonVisibleStatusChangeArgs);
                }
            });
        }

        /// <summary>
        /// Gets visibility indicator for repair service button
        /// </summary>
        public Visibility RepairServiceButtonVisibility
        {
            get
            {
                // Visible only in one combination: service Running while ServerConfiguration
                // reports IsShutDown. Any other status, or IsShutDown false, collapses the button.
                if (!ViewModelBase.ServerConfiguration.IsShutDown || ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Gets service status image
        /// </summary>
        public BitmapImage ServiceStatusImage
        {
            // Each read builds a new BitmapImage from a pack URI into the application's own
            // resources and also raises the tooltip change, so a tooltip binding re-reads along
            // with the image. Trial returns null, showing no icon.
            get
            {
                base.NotifyPropertyChanged(_serviceStatusImageToolTipChangeArgs);

                if (base.UserActivationInfo.LicenseType == LicenseType.Trial)
                {
                    return null;
                }

                // Running with IsShutDown gives the stopped icon, Running otherwise gives the
                // running icon, and every other status falls through to the warning icon.
                if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
                {
                    if (ViewModelBase.ServerConfiguration.IsShutDown)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/ServiceStopped.png"));
                    }
                    else
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/ServiceRunning.png"));
                    }
                }

                return new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/ServiceWarning.png"));
            }
        }

        /// <summary>
        /// Gets service status image tooltip
        /// </summary>
        public string ServiceStatusImageToolTip
        {
            get
            {
                // Same branches as ServiceStatusImage but without the trial check, so a trial
                // license still gets text here while its icon is null.
                if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
                {
                    if (ViewModelBase.ServerConfiguration.IsShutDown)
                    {
                        return "Service is running but communication is down\n\nPlease verify your configuration or refer to log files";
                    }
                    else
                    {
                        return "Service is running and listening for incoming clients";
                    }
                }

                return "Service is not running\nYou need to start the service in order to use TCP / Ip connection";
            }
        }

        /// <summary>
        /// This covers the flags read by the radio-style bindings after a restore or import.
        /// </summary>
        private void RaiseNotifyPropertyChanged()
        {
            // -- Notify property changed
            base.NotifyPropertyChanged(_isWIFIChangeArgs);
            // IsWIFI and IsUSB, like the three log-level flags, have no backing fields and read
            // Config, so a restore or import changes them without any setter running; these raises
            // make the bindings re-read.
            base.NotifyPropertyChanged(_isUSBChangeArgs);
            base.NotifyPropertyChanged(_isErrorLogLevelChangeArgs);
            base.NotifyPropertyChanged(_isDebugLogLevelChangeArgs);
            base.NotifyPropertyChanged(_isNoneLogLevelChangeArgs);
        }

        /// <summary>
        /// Gets restore settings command
        /// </summary>
        public RelayCommand RestoreSettingsCommand { get; set; }

        /// <summary>
        /// Order matters: Config.Restore runs first, then the local string copies are reloaded from
        /// Config, then the Config-backed flags are re-raised; reloading before the restore would
        /// show the values being discarded.
        /// </summary>
        private void ExecuteRestoreSettingsCommand()
        {
            this.Config.Restore();
            this.UpdateLocalConfigurationSettings();
            this.RaiseNotifyPropertyChanged();
        }

        /// <summary>
        /// Gets import settings command
        /// </summary>
        public RelayCommand ImportSettingsCommand { get; set; }

        /// <summary>
        /// Two catch levels: the outer one covers resolving and showing the open-file dialog, the
        /// inner one covers loading, importing and applying the chosen file. A cancelled dialog,
        /// with a false or null result, does nothing.
        /// </summary>
        private void ExecuteImportSettingsCommand()
        {
            try
            {
                IOpenFileService openFileDialogService = ServiceProvider.Resolve<IOpenFileService>();
                openFileDialogService.Title = "Please select settings file to import";
                openFileDialogService.Filter = "Configuration File (*.xml)|*.xml";

                bool? result = openFileDialogService.ShowDialog();

                if (result.HasValue && result.Value)
                {
                    try
                    {
                        ServerConfiguration importedConfiguration = ServerConfigurationManager.LoadConfiguration(openFileDialogService.FileName);
                        // The loaded object is marked clean before Import merges it into the live
                        // configuration.
                        importedConfiguration.IsDirty = false;

                        // Validation errors do not stop the import: the error screen opens modally
                        // whenever the list is non-null, and the import, reload, notify and apply
                        // steps follow after it closes.
                        if (importedConfiguration.ValidationErrors != null)
                        {
                            // --
                            // Display the imported configuration errors screen
                            ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("ConfigurationErrorScreen", new ConfigurationErrorScreenViewModel(importedConfiguration.ValidationErrors));
                        }

                        // -- Import
                        this.Config.Import(importedConfiguration, updateCommunication: true);

                        // -- Update settings
                        this.UpdateLocalConfigurationSettings();

                        // -- Notify property changed
                        this.RaiseNotifyPropertyChanged();

                        // -- Apply Settings
                        this.ApplySettingsCommand.Execute(null);

                        // -- Give userfeedback
                        this._messageBoxService.ShowInformation("Settings imported - OK!");
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                        // Any failure after a file was chosen is logged, reported, and followed by
                        // RestoreSettingsCommand, which also reloads the local fields and flags.
                        this._messageBoxService.ShowError("An error occured while importing configuration\n\nPlease check the configuration for any errors or refer to log file");

                        this.RestoreSettingsCommand.Execute(null);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Import Settings Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets export settings command
        /// </summary>
        public RelayCommand ExportSettingsCommand { get; set; }

        /// <summary>
        /// Exports ViewModelBase.ServerConfiguration, the same object Config returns, so edits
        /// already copied into it by the validation indexer are written even if they were never
        /// applied.
        /// </summary>
        private void ExecuteExportSettingsCommand()
        {
            try
            {
                // A cancelled save dialog leaves nothing written; write failures are caught by the
                // inner handler, dialog failures by the outer one.
                ISaveFileService saveFileService = ServiceProvider.Resolve<ISaveFileService>();
                saveFileService.Title = "Please select target path";
                saveFileService.Filter = "Configuration File (*.xml)|*.xml";

                bool? result = saveFileService.ShowDialog();

                if (result.HasValue && result.Value)
                {
                    try
                    {
                        // -- Export settings to defined path
                        ServerConfigurationManager.ExportSettings(ViewModelBase.ServerConfiguration, saveFileService.FileName);

                        // -- Give userfeedback
                        this._messageBoxService.ShowInformation("Settings exported - OK!");
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                        this._messageBoxService.ShowError("An error occured while exporting configuration\nPlease refer to log file for more information");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Export Settings Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets repair service command
        /// </summary>
        public RelayCommand RepairServiceCommand { get; set; }

        /// <summary>
        /// Restarts the trial timer on the proxy, reloads the configuration into the connection
        /// handler from Config, and opens the error screen only when there is at least one
        /// validation error.
        /// </summary>
        private void ExecuteRepairServiceCommand()
        {
            try
            {
                ProxySingleton.Instance.RestartTrialTimer();
                ConnectionStateHandler.Instance.LoadAndUpdateConfiguration(Config);

                if (ViewModelBase.ServerConfiguration.ValidationErrors != null && ViewModelBase.ServerConfiguration.ValidationErrors.Count > 0)
                {
                    // --
                    // Display the imported configuration errors screen
                    ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("ConfigurationErrorScreen", new ConfigurationErrorScreenViewModel(ViewModelBase.ServerConfiguration.ValidationErrors));
                }
            }
            catch (Exception ex)
            {
                // The finally block below runs whether or not the proxy or handler calls threw, so
                // the four status properties are always re-raised after a repair attempt.
                this._messageBoxService.ShowError(ex.Message);
            }
            finally
            {
                base.NotifyPropertyChanged(_serviceStatusImageChangeArgs);
                base.NotifyPropertyChanged(_startServiceButtonVisibleStatusChangeArgs);
                base.NotifyPropertyChanged(_stopServiceButtonVisibleStatusChangeArgs);
                base.NotifyPropertyChanged(_repairServiceButtonVisibilityChangeArgs);
            }
        }

        /// <summary>
        /// Gets show direct connection settings command
        /// </summary>
        public RelayCommand ShowDirectConnectionSettingsCommand { get; set; }

        private void ExecuteShowDirectConnectionSettingsCommand()
        {
            // The Vista-or-later check runs first and returns. Only on earlier systems is
            // ServerInformation.IsActiveSyncInstalled consulted, and then a RAPI object opens its
            // communication settings dialog.
            if (ServerInformation.IsWindowsVista)
            {
                this._messageBoxService.ShowError("This method is not supported in Windows Vista, Windows 7, Windows 8 or Windows 10.\n\nPlease verify your Windows Mobile Device Center Settings for more info");
                return;
            }

            if (ServerInformation.IsActiveSyncInstalled)
            {
                RAPI rapiObject = new RAPI();
                rapiObject.ActiveSync.ShowCommSettings();
            }
            else
            {
                this._messageBoxService.ShowError("This is not possible when Microsoft ActiveSync is not installed.\n\nPlease verify that Microsoft ActiveSync is installed, else Reinstall.");
            }
        }

        /// <summary>
        /// Gets apply settings command
        /// </summary>
        public RelayCommand ApplySettingsCommand { get; set; }

        /// <summary>
        /// Parameterless overload used by ApplySettingsCommand and by the import path; the success
        /// message is always shown here.
        /// </summary>
        private void ExecuteApplySettingsCommand()
        {
            this.ExecuteApplySettingsCommand(false);
        }

        /// <summary>
        /// The service must be Running before saving. If it is not, the user may start it;
        /// StartServiceCommand sets the busy flag before returning, so the loop below waits for the
        /// worker's finally block. The status is checked again afterwards because the start can
        /// fail.
        /// </summary>
        private void ExecuteApplySettingsCommand(bool suppressConfigurationSavedMessage)
        {
            #region Wait for service to startup

            // -- Verify that the communication service is running and enabled
            if (ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running)
            {
                var result = this._messageBoxService.ShowYesNo("Galsavio Communication Center Service has to run to perform this operation\n\nDo you want to start the service now?", CustomDialogIcons.Question);
                if (result == CustomDialogResults.Yes)
                {
                    this.StartServiceCommand.Execute(null);
                }
                else
                {
                    // Declining the start leaves Config unsaved and its dirty state unchanged.
                    this._messageBoxService.ShowError("It was not possible to save the configuration");
                    return;
                }
            }

            // -- Wait for service to be available before running save
            while (this._isExecutingStartStopCommand)
            {
                // Polls every 100 ms on the calling thread; the loop ends only when a start or
                // stop worker clears _isExecutingStartStopCommand in its finally block.
                Thread.Sleep(100);
            }

            // -- Verify that the communication service is running and enabled
            if (ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running)
            {
                // Reached when the start failed or the service is in any state other than Running
                // once the busy flag clears.
                this._messageBoxService.ShowError("It was not possible to save the configuration");
                return;
            }

            #endregion Wait for service to startup

            try
            {
                // Listener lists are synced with the run-file checkboxes first, so the
                // configuration handed to ConnectionStateHandler and then saved already holds the
                // matching entries.
                this.UpdateRegisteredProcessListeners();
                ConnectionStateHandler.Instance.UpdateConfiguration(this.Config);
                this.Config.Save();
                // Runs after Save; it may save Config again itself if changing autostart fails.
                this.HandleAutoStartConfiguration();

                if (!suppressConfigurationSavedMessage)
                {
                    this._messageBoxService.ShowInformation("Configuration was successfully saved");
                }

                // Logger settings are applied last. If any earlier step throws, they stay as they
                // were and the success message is not shown.
                this.UpdateLogSettings();
            }
            catch (ArgumentException ex)
            {
                this._messageBoxService.ShowError(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Keeps each stage's listener list in step with its RunFileProcess flag. Checked and
        /// absent adds one entry for the built-in run-file process; unchecked and present removes
        /// the first matching entry; the other two combinations leave the list as is.
        /// </summary>
        private void UpdateRegisteredProcessListeners()
        {
            // -- Run file process before process has been checked
            var runFileListener = this.Config.RegisteredRunProcessBeforeListeners.FirstOrDefault(x => x.ListenerName == RunFileProcess.IdentifierName);
            if (runFileListener == null && this.Config.RunFileProcessBefore)
            {
                var runProcess = new RunFileProcess();
                // A new RunFileProcess instance supplies the listener name and the name of its
                // first action; Actions[0] requires that it defines at least one action.
                this.Config.RegisteredRunProcessBeforeListeners.Add(new RegisteredListener { ListenerName = runProcess.ListenerName, Action = runProcess.Actions[0].Name });
            }
            else if (runFileListener != null && !this.Config.RunFileProcessBefore)
            {
                this.Config.RegisteredRunProcessBeforeListeners.Remove(runFileListener);
            }

            // -- Run file process between process has been checked
            runFileListener = this.Config.RegisteredRunProcessBetweenListeners.FirstOrDefault(x => x.ListenerName == RunFileProcess.IdentifierName);
            if (runFileListener == null && this.Config.RunFileProcessBetween)
            {
                var runProcess = new RunFileProcess();
                this.Config.RegisteredRunProcessBetweenListeners.Add(new RegisteredListener { ListenerName = runProcess.ListenerName, Action = runProcess.Actions[0].Name });
            }
            else if (runFileListener != null && !this.Config.RunFileProcessBetween)
            {
                this.Config.RegisteredRunProcessBetweenListeners.Remove(runFileListener);
            }

            // -- Run file process after process has been checked
            runFileListener = this.Config.RegisteredRunProcessAfterListeners.FirstOrDefault(x => x.ListenerName == RunFileProcess.IdentifierName);
            if (runFileListener == null && this.Config.RunFileProcessAfter)
            {
                var runProcess = new RunFileProcess();
                this.Config.RegisteredRunProcessAfterListeners.Add(new RegisteredListener { ListenerName = runProcess.ListenerName, Action = runProcess.Actions[0].Name });
            }
            else if (runFileListener != null && !this.Config.RunFileProcessAfter)
            {
                this.Config.RegisteredRunProcessAfterListeners.Remove(runFileListener);
            }
        }

        /// <summary>
        /// Maps the stored string onto Logger levels: "Debug" becomes Verbose, and every other
        /// value, "Error" and "None" included, becomes Error. The log file path is copied
        /// unchanged.
        /// </summary>
        private void UpdateLogSettings()
        {
            var settings = Logger.Instance.GetLogSettings();
            settings.LogLevel = this.Config.LogLevel == "Debug" ? LogLevel.Verbose : LogLevel.Error;
            settings.LogFilePath = this.Config.LogFilePath;
            Logger.Instance.SetLogSettings(settings);
        }

        private bool CanExecuteApplySettingsCommand()
        {
            // Errors is this page's per-field table filled by the indexer; Config.Errors belongs
            // to the configuration itself. Both must be empty.
            return this.Config.IsDirty && this.Errors.Count == 0 && this.Config.Errors.Count == 0;
        }

        /// <summary>
        /// Gets if process tab is enabled
        /// </summary>
        public bool IsProcessTabEnabled
        {
            get
            {
                // Unlike IsProcessManagerTabVisible, this does not require an installed plugin.
                return !base.UserActivationInfo.IsTrial;
            }
        }

        /// <summary>
        /// Nothing happens unless the service is Running. The proxy is asked to change autostart
        /// only when AutoStart's current state differs from Config's flag. If that call throws, the
        /// flag is flipped back and saved, so Config again matches the unchanged autostart state,
        /// and the error is shown.
        /// </summary>
        private void HandleAutoStartConfiguration()
        {
            // -- Only run application on Windows Startup is the communication service is running
            if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
            {
                if (this.Config.IsAutoStartEnabled)
                {
                    try
                    {
                        if (!AutoStart.IsAutostartEnabled)
                        {
                            ProxySingleton.Instance.HandleAutoStart(ViewModelBase.MainExecuteablePath, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Config.IsAutoStartEnabled = false;
                        this.Config.Save();
                        this._messageBoxService.ShowError(ex.Message);
                    }
                }
                else
                {
                    try
                    {
                        if (AutoStart.IsAutostartEnabled)
                        {
                            ProxySingleton.Instance.HandleAutoStart(ViewModelBase.MainExecuteablePath, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Config.IsAutoStartEnabled = true;
                        this.Config.Save();
                        this._messageBoxService.ShowError(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Gets browse export path command
        /// </summary>
        public RelayCommand BrowseExportPathCommand { get; set; }

        /// <summary>
        /// The dialog starts at the saved Config.ExportPath, not the edited ExportPath. An accepted
        /// folder goes into the local property and reaches Config only when the indexer validates
        /// it.
        /// </summary>
        private void ExecuteBrowseExportPathCommand()
        {
            try
            {
                IFolderBrowserService folderBrowserService = ServiceProvider.Resolve<IFolderBrowserService>();

                folderBrowserService.SelectedPath = this.Config.ExportPath;
                folderBrowserService.Description = "Select export folder...";

                if (folderBrowserService.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.ExportPath = folderBrowserService.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Export Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets browse import path command
        /// </summary>
        public RelayCommand BrowseImportPathCommand { get; set; }

        /// <summary>
        /// Same flow as the export browser: seeded from Config.ImportPath, result written to the
        /// local ImportPath.
        /// </summary>
        private void ExecuteBrowseImportPathCommand()
        {
            try
            {
                IFolderBrowserService folderBrowserService = ServiceProvider.Resolve<IFolderBrowserService>();

                folderBrowserService.SelectedPath = this.Config.ImportPath;
                folderBrowserService.Description = "Select import folder...";

                if (folderBrowserService.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.ImportPath = folderBrowserService.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Import Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets browse client path command
        /// </summary>
        public RelayCommand BrowseClientPathCommand { get; set; }

        /// <summary>
        /// Seeded from Config.ClientAutoUpdatePath; the chosen folder goes to the local copy and is
        /// checked by the indexer.
        /// </summary>
        private void ExecuteBrowseClientPathCommand()
        {
            try
            {
                IFolderBrowserService folderBrowserService = ServiceProvider.Resolve<IFolderBrowserService>();

                folderBrowserService.SelectedPath = this.Config.ClientAutoUpdatePath;
                folderBrowserService.Description = "Select Client Autoupdate folder...";

                if (folderBrowserService.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.ClientAutoUpdatePath = folderBrowserService.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Client AutoUpdate Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets browse run process before path command
        /// </summary>
        public RelayCommand BrowseRunProcessBeforePathCommand { get; set; }

        /// <summary>
        /// The run-process pickers write the chosen file straight into Config, without passing
        /// through the indexer. With no saved path the dialog opens in a fixed default process
        /// folder; otherwise in the saved file's directory with its name preselected.
        /// </summary>
        private void ExecuteBrowseRunProcessBeforePathCommand()
        {
            try
            {
                IOpenFileService openFileService = ServiceProvider.Resolve<IOpenFileService>();

                openFileService.Title = "Select Process to run before communication";
                openFileService.Filter = "Scripts (*.bat, *.exe)|*.exe;*.bat";
                openFileService.InitialDirectory = string.IsNullOrEmpty(this.Config.RunFileProcessBeforePath) ? @"C:\Galsavio Technologies\Galsavio Communication Center\Process" : Path.GetDirectoryName(this.Config.RunFileProcessBeforePath);
                openFileService.FileName = Path.GetFileName(this.Config.RunFileProcessBeforePath);

                bool? result = openFileService.ShowDialog();

                if (result.HasValue && result.Value)
                {
                    this.Config.RunFileProcessBeforePath = openFileService.FileName;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Run Process Before Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets browse run process between path command
        /// </summary>
        public RelayCommand BrowseRunProcessBetweenPathCommand { get; set; }

        /// <summary>
        /// Same flow as the before picker, for the between-import-and-export path.
        /// </summary>
        private void ExecuteBrowseRunProcessBetweenPathCommand()
        {
            try
            {
                IOpenFileService openFileService = ServiceProvider.Resolve<IOpenFileService>();

                openFileService.Title = "Select Process to run between import / export";
                openFileService.Filter = "Scripts (*.bat, *.exe)|*.exe;*.bat";
                openFileService.InitialDirectory = string.IsNullOrEmpty(this.Config.RunFileProcessBetweenPath) ? @"C:\Galsavio Technologies\Galsavio Communication Center\Process" : Path.GetDirectoryName(this.Config.RunFileProcessBetweenPath);
                openFileService.FileName = Path.GetFileName(this.Config.RunFileProcessBetweenPath);

                bool? result = openFileService.ShowDialog();

                if (result.HasValue && result.Value)
                {
                    this.Config.RunFileProcessBetweenPath = openFileService.FileName;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Run Process Between Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets browse run process after path command
        /// </summary>
        public RelayCommand BrowseRunProcessAfterPathCommand { get; set; }

        /// <summary>
        /// Same flow as the before picker, for the after path.
        /// </summary>
        private void ExecuteBrowseRunProcessAfterPathCommand()
        {
            try
            {
                IOpenFileService openFileService = ServiceProvider.Resolve<IOpenFileService>();

                openFileService.Title = "Select Process to run after communication";
                openFileService.Filter = "Scripts (*.bat, *.exe)|*.exe;*.bat";
                openFileService.InitialDirectory = string.IsNullOrEmpty(this.Config.RunFileProcessAfterPath) ? @"C:\Galsavio Technologies\Galsavio Communication Center\Process" : Path.GetDirectoryName(this.Config.RunFileProcessAfterPath);
                openFileService.FileName = Path.GetFileName(this.Config.RunFileProcessAfterPath);

                bool? result = openFileService.ShowDialog();

                if (result.HasValue && result.Value)
                {
                    this.Config.RunFileProcessAfterPath = openFileService.FileName;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Run Process After Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets browse log file path
        /// </summary>
        public RelayCommand BrowseLogFilePathCommand { get; set; }

        /// <summary>
        /// A save dialog lets the user name a log file that does not exist yet. The initial
        /// directory and name are seeded only when a path is already stored; the result goes
        /// straight into Config.LogFilePath.
        /// </summary>
        private void ExecuteBrowseLogFilePathCommand()
        {
            try
            {
                ISaveFileService saveFileService = ServiceProvider.Resolve<ISaveFileService>();

                saveFileService.Title = "Select Log file path";
                saveFileService.Filter = "Log Files (*.log)|*.log|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";

                if (!string.IsNullOrEmpty(Config.LogFilePath))
                {
                    saveFileService.InitialDirectory = Path.GetDirectoryName(Config.LogFilePath);
                    saveFileService.FileName = Path.GetFileName(Config.LogFilePath);
                }

                bool? result = saveFileService.ShowDialog();

                if (result.HasValue && result.Value)
                {
                    this.Config.LogFilePath = saveFileService.FileName;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Log File Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets browse client log file path command
        /// </summary>
        public RelayCommand BrowseClientLogFilePathCommand { get; set; }

        /// <summary>
        /// Seeded from Config.ClientLogFilesPath; the chosen folder goes to the local copy and is
        /// checked by the indexer.
        /// </summary>
        private void ExecuteBrowseClientLogFilePathCommand()
        {
            try
            {
                IFolderBrowserService folderBrowserService = ServiceProvider.Resolve<IFolderBrowserService>();

                folderBrowserService.SelectedPath = this.Config.ClientLogFilesPath;
                folderBrowserService.Description = "Select Client Log Files Directory...";

                if (folderBrowserService.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.ClientLogFilesPath = folderBrowserService.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Client Log File Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        public RelayCommand BrowseTerminalFirmwarePathCommand { get; set; }

        /// <summary>
        /// Seeded from Config.FirmwarePath; the chosen folder goes to the local FirmwarePath and is
        /// checked by the indexer.
        /// </summary>
        private void ExecuteBrowseTerminalFirmwarePath()
        {
            try
            {
                IFolderBrowserService folderBrowserService = ServiceProvider.Resolve<IFolderBrowserService>();

                folderBrowserService.SelectedPath = this.Config.FirmwarePath;
                folderBrowserService.Description = "Select Terminal Firmware Directory...";

                if (folderBrowserService.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.FirmwarePath = folderBrowserService.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                this._messageBoxService.ShowError("It was not possible to browse for the Client Firmware Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Gets or sets selected listener
        /// </summary>
        public RegisteredListener SelectedRegisteredRunProcessBefore
        {
            get
            {
                return this._selectedRegisteredRunProcessBefore;
            }

            // At most one of the three list selections is non-null: a non-null value clears the
            // other two first. Assigning null does not clear anything, so the nested null
            // assignments stop after one level instead of recursing.
            set
            {
                if (value != null)
                {
                    this.SelectedRegisteredRunProcessBetween = null;
                    this.SelectedRegisteredRunProcessAfter = null;
                }

                this._selectedRegisteredRunProcessBefore = value;
                base.NotifyPropertyChanged(_selectedRegisteredRunProcessBeforeChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets selected listener
        /// </summary>
        public RegisteredListener SelectedRegisteredRunProcessBetween
        {
            get
            {
                return this._selectedRegisteredRunProcessBetween;
            }

            // Same mutual-clearing rule as SelectedRegisteredRunProcessBefore.
            set
            {
                if (value != null)
                {
                    this.SelectedRegisteredRunProcessBefore = null;
                    this.SelectedRegisteredRunProcessAfter = null;
                }

                this._selectedRegisteredRunProcessBetween = value;
                base.NotifyPropertyChanged(_selectedRegisteredRunProcessBetweenChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets selected listener
        /// </summary>
        public RegisteredListener SelectedRegisteredRunProcessAfter
        {
            get
            {
                return this._selectedRegisteredRunProcessAfter;
            }

            // Same mutual-clearing rule; the clearing order does not matter since both others end
            // up null.
            set
            {
                if (value != null)
                {
                    this.SelectedRegisteredRunProcessBetween = null;
                    this.SelectedRegisteredRunProcessBefore = null;
                }

                this._selectedRegisteredRunProcessAfter = value;
                base.NotifyPropertyChanged(_selectedRegisteredRunProcessAfterChangeArgs);
            }
        }

        #region Register process listener

            /// <summary>
            /// Receives the edited entry back from the popup. It searches the list remembered in
            /// _processListenerTypeToRegister by listener name only and copies the Action across.
            /// The popup's ItemToEdit is cleared and the popup closed whether or not a match was
            /// found.
            /// </summary>
            [MediatorMessageSink("RegisteredRunProcessListenerEdited", ParameterType = typeof(RegisteredListener))]
            private void RegisteredRunProcessListenerEditedMessageSink(RegisteredListener addedListener)
            {
                var itemToEdit = this.GetRegisterededProcessesByType(this._processListenerTypeToRegister).FirstOrDefault(x => x.ListenerName == addedListener.ListenerName);

                if (itemToEdit != null)
                {
                    itemToEdit.Action = addedListener.Action;
                }
                else
                {
                    this._messageBoxService.ShowError("The registered process to edit could not be found");
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "The registered process to edit could not be found"));
                }

                this._registerProcessListenerVM.ItemToEdit = null;
                this._registerProcessListenerVM.CloseActivePopupCommand.Execute(null);

                // IsDirty is assigned through the parent window's dispatcher at DataBind priority,
                // so Apply's CanExecute sees the change on that window's thread.
                ViewModelBase.ParentWindow.InvokeIfRequired(() => Config.IsDirty = true, System.Windows.Threading.DispatcherPriority.DataBind);
            }

            /// <summary>
            /// Rejects an entry whose listener name and action both equal an existing one in the
            /// target list; the same listener with a different action is accepted. On rejection the
            /// popup stays open.
            /// </summary>
            [MediatorMessageSink("RegisterRunProcessListener", ParameterType = typeof(RegisteredListener))]
            private void RegisterRunProcessListenerMessageSink(RegisteredListener addedListener)
            {
                var itemToAddTo = this.GetRegisterededProcessesByType(this._processListenerTypeToRegister);

                if (itemToAddTo.FirstOrDefault(x => x.ListenerName == addedListener.ListenerName && x.Action == addedListener.Action) != null)
                {
                    this._messageBoxService.ShowError("It is not possible to add the same process twice");
                    return;
                }

                // The list is Config's own collection, so the add changes the configuration in
                // place; it is persisted only by a later apply.
                itemToAddTo.Add(addedListener);

                this._registerProcessListenerVM.CloseActivePopupCommand.Execute(null);

                ViewModelBase.ParentWindow.InvokeIfRequired(() => Config.IsDirty = true, System.Windows.Threading.DispatcherPriority.DataBind);
            }

            /// <summary>
            /// Gets edit run before process command
            /// </summary>
            public RelayCommand DoubleClickRunProcessListenersCommand { get; set; }

            private bool CanExecuteDoubleClickRunProcessListenersCommand(object listenerTypeName)
            {
                // Enabled only when the list named by the parameter has a selected item.
                return this.GetSelectedItemByType(listenerTypeName) != null;
            }

            private void ExecuteDoubleClickRunProcessListenersCommand(object listenerTypeName)
            {
                // The command's predicate requires a selection, so selectedItem is non-null when
                // the enabled command runs.
                RegisteredListener selectedItem = this.GetSelectedItemByType(listenerTypeName);

                //--
                // Is it the Run File Process
                if (selectedItem.ListenerName == RunFileProcess.IdentifierName)
                {
                    // The built-in run-file entry is refused because its presence is driven by the
                    // checkboxes that UpdateRegisteredProcessListeners reads on apply.
                    this._messageBoxService.ShowError("It is not possible to edit " + RunFileProcess.IdentifierName + "\n\nPlease use ( Settings -> Process ) to edit the selected item");
                    return;
                }
                else
                {
                    // The list type is remembered so that the edit message sink later looks in the
                    // same list. listenerTypeName has to be the name of a ProcessListenerType value.
                    this._processListenerTypeToRegister = (ProcessListenerType)Enum.Parse(typeof(ProcessListenerType), listenerTypeName.ToString());

                    // The popup is prepared in order: available listeners loaded, item to edit
                    // set, Edit mode chosen, and only then opened modally; the result comes back
                    // through RegisteredRunProcessListenerEditedMessageSink.
                    this._registerProcessListenerVM.GetAvailableRunProcessListeners();
                    this._registerProcessListenerVM.ItemToEdit = selectedItem;
                    this._registerProcessListenerVM.CurrentViewMode = ViewMode.Edit;

                    ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("RegisterProcessListenerPopup", this._registerProcessListenerVM);
                }
            }

            /// <summary>
            /// Gets register process listener command
            /// </summary>
            public RelayCommand RegisterRunProcessCommand { get; set; }

            /// <summary>
            /// Remembers the target list, loads the available listeners, switches the shared popup
            /// to Create mode and clears any previous selection before opening it;
            /// RegisterRunProcessListenerMessageSink receives the new entry.
            /// </summary>
            private void ExecuteRegisterRunProcessCommand(object listenerTypeName)
            {
                this._processListenerTypeToRegister = (ProcessListenerType)Enum.Parse(typeof(ProcessListenerType), listenerTypeName.ToString());

                this._registerProcessListenerVM.GetAvailableRunProcessListeners();
                this._registerProcessListenerVM.CurrentViewMode = ViewMode.Create;
                this._registerProcessListenerVM.CurrentSelectedProcess = null;

                ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("RegisterProcessListenerPopup", this._registerProcessListenerVM);
            }

        #endregion Register process listener

        /// <summary>
        /// When a plugin tied to a Windows service is removed, its entries are taken out of all
        /// three lists and the configuration is applied without the success message.
        /// Every entry with that name is removed, as one listener may be registered with several actions.
        /// </summary>
        [MediatorMessageSink("UIPluginUninstalled", ParameterType = typeof(IUIPlugin))]
        private void UIPluginUninstalledMessageSink(IUIPlugin plugin)
        {
            // Only plugins tied to a Windows service are handled; ToList snapshots the matches so
            // Remove can modify each ObservableCollection while the loop runs, which enumerating
            // the live query would not allow. Applying with true suppresses the success message
            // but still asks to start the service if it is not running.
            if (plugin != null && plugin.IsAssociatedWithWindowsService)
            {
                // Before
                foreach (var itemToRemove in Config.RegisteredRunProcessBeforeListeners.Where(x => x.ListenerName == plugin.AssociatedWindowsServiceControllerName).ToList())
                {
                    Config.RegisteredRunProcessBeforeListeners.Remove(itemToRemove);
                }

                // Between
                foreach (var itemToRemove in Config.RegisteredRunProcessBetweenListeners.Where(x => x.ListenerName == plugin.AssociatedWindowsServiceControllerName).ToList())
                {
                    Config.RegisteredRunProcessBetweenListeners.Remove(itemToRemove);
                }

                // After
                foreach (var itemToRemove in Config.RegisteredRunProcessAfterListeners.Where(x => x.ListenerName == plugin.AssociatedWindowsServiceControllerName).ToList())
                {
                    Config.RegisteredRunProcessAfterListeners.Remove(itemToRemove);
                }

                //--
                // Apply settings
                this.ExecuteApplySettingsCommand(true);
            }
        }

        #region UnregisterRunProcess

            /// <summary>
            /// Gets unregister process listener command
            /// </summary>
            public RelayCommand UnregisterRunProcessCommand { get; set; }

            private bool CanExecuteUnregisterRunProcessCommand(object listenerTypeName)
            {
                // Same rule as the double-click predicate: a selection must exist in the named
                // list.
                return this.GetSelectedItemByType(listenerTypeName) != null;
            }

            private void ExecuteUnregisterRunProcessCommand(object listenerTypeName)
            {
                // The name is parsed once here and the enum used for both the lookup and the
                // switch below.
                ProcessListenerType pType = (ProcessListenerType)Enum.Parse(typeof(ProcessListenerType), listenerTypeName.ToString());
                RegisteredListener selectedItem = this.GetSelectedItemByType(pType);

                var result = this._messageBoxService.ShowYesNo("Are you sure you want to remove the selected item: " + selectedItem.ListenerName, CustomDialogIcons.Question);
                if (result == CustomDialogResults.No)
                {
                    return;
                }

                // The run-file entry is refused here too; it goes away only by clearing its
                // checkbox and applying, which UpdateRegisteredProcessListeners turns into a
                // removal.
                if (selectedItem.ListenerName.Equals(RunFileProcess.IdentifierName))
                {
                    this._messageBoxService.ShowError("It is not possible to delete " + RunFileProcess.IdentifierName + "\n\nPlease use ( Settings -> Process ) and uncheck the selected item");
                }
                else
                {
                    switch (pType)
                    {
                        case ProcessListenerType.Before:
                            {
                                this.Config.RegisteredRunProcessBeforeListeners.Remove(this.SelectedRegisteredRunProcessBefore);
                                break;
                            }

                        case ProcessListenerType.Between:
                            {
                                this.Config.RegisteredRunProcessBetweenListeners.Remove(this.SelectedRegisteredRunProcessBetween);
                                break;
                            }

                        case ProcessListenerType.After:
                            {
                                this.Config.RegisteredRunProcessAfterListeners.Remove(this.SelectedRegisteredRunProcessAfter);
                                break;
                            }
                    }

                    // The removal edits Config's collection directly; IsDirty makes Apply
                    // available so it can be saved.
                    ViewModelBase.ParentWindow.InvokeIfRequired(() => Config.IsDirty = true, System.Windows.Threading.DispatcherPriority.DataBind);
                }
            }

        #endregion UnregisterRunProcess

        #region Process listener up | down

            /// <summary>
            /// Gets move selected process up command
            /// </summary>
            public RelayCommand MoveRegisteredProcessUpCommand { get; set; }

            /// <summary>
            /// Up is allowed only for a selected item that is not first: index 0 of 3 is refused,
            /// index 2 of 3 allowed. Count &gt; 1 also rules out single-item lists. An unknown type
            /// name makes Enum.Parse throw.
            /// </summary>
            private bool CanExecuteMoveRegisteredProcessUpCommand(object listenerTypeName)
            {
                ProcessListenerType pType = (ProcessListenerType)Enum.Parse(typeof(ProcessListenerType), listenerTypeName.ToString());

                switch (pType)
                {
                    case ProcessListenerType.Before:
                        return this.SelectedRegisteredRunProcessBefore != null && this.Config.RegisteredRunProcessBeforeListeners.Count > 1 && this.Config.RegisteredRunProcessBeforeListeners.IndexOf(this.SelectedRegisteredRunProcessBefore) > 0;

                    case ProcessListenerType.Between:
                        return this.SelectedRegisteredRunProcessBetween != null && this.Config.RegisteredRunProcessBetweenListeners.Count > 1 && this.Config.RegisteredRunProcessBetweenListeners.IndexOf(this.SelectedRegisteredRunProcessBetween) > 0;

                    case ProcessListenerType.After:
                        return this.SelectedRegisteredRunProcessAfter != null && this.Config.RegisteredRunProcessAfterListeners.Count > 1 && this.Config.RegisteredRunProcessAfterListeners.IndexOf(this.SelectedRegisteredRunProcessAfter) > 0;
                }

                return false;
            }

            /// <summary>
            /// Worked example: [A,B,C] with C selected gives index 2; RemoveAt yields [A,B] and
            /// Insert at 1 yields [A,C,B]. The moved item is then selected again. Any exception is
            /// logged and shown, and IsDirty is still set afterwards.
            /// </summary>
            private void ExecuteMoveRegisteredProcessUpCommand(object listenerTypeName)
            {
                var listeners = this.GetRegisteredProcessesByType(listenerTypeName);
                RegisteredListener selectedItem = this.GetSelectedItemByType(listenerTypeName);

                try
                {
                    int index = listeners.IndexOf(selectedItem);
                    listeners.RemoveAt(index);
                    listeners.Insert(index - 1, selectedItem);

                    this.SetSelectedItem(listenerTypeName, selectedItem);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                    this._messageBoxService.ShowError(ex.Message);
                }

                ViewModelBase.ParentWindow.InvokeIfRequired(() => Config.IsDirty = true, System.Windows.Threading.DispatcherPriority.DataBind);
            }

            /// <summary>
            /// Gets move selected process down command
            /// </summary>
            public RelayCommand MoveRegisteredProcessDownCommand { get; set; }

            /// <summary>
            /// Down refuses the last item: with 3 entries, index 2 fails the test index &lt; 2,
            /// while index 1 passes.
            /// </summary>
            private bool CanExecuteMoveRegisteredProcessDownCommand(object listenerTypeName)
            {
                ProcessListenerType pType = (ProcessListenerType)Enum.Parse(typeof(ProcessListenerType), listenerTypeName.ToString());

                switch (pType)
                {
                    case ProcessListenerType.Before:
                        return this.SelectedRegisteredRunProcessBefore != null && this.Config.RegisteredRunProcessBeforeListeners.Count > 1 && this.Config.RegisteredRunProcessBeforeListeners.IndexOf(this.SelectedRegisteredRunProcessBefore) < this.Config.RegisteredRunProcessBeforeListeners.Count - 1;

                    case ProcessListenerType.Between:
                        return this.SelectedRegisteredRunProcessBetween != null && this.Config.RegisteredRunProcessBetweenListeners.Count > 1 && this.Config.RegisteredRunProcessBetweenListeners.IndexOf(this.SelectedRegisteredRunProcessBetween) < this.Config.RegisteredRunProcessBetweenListeners.Count - 1;

                    case ProcessListenerType.After:
                        return this.SelectedRegisteredRunProcessAfter != null && this.Config.RegisteredRunProcessAfterListeners.Count > 1 && this.Config.RegisteredRunProcessAfterListeners.IndexOf(this.SelectedRegisteredRunProcessAfter) < this.Config.RegisteredRunProcessAfterListeners.Count - 1;
                }

                return false;
            }

            /// <summary>
            /// Worked example: [A,B,C] with A selected gives index 0; RemoveAt yields [B,C] and
            /// Insert at 1 yields [B,A,C], after which A is re-selected.
            /// </summary>
            private void ExecuteMoveRegisteredProcessDownCommand(object listenerTypeName)
            {
                var listeners = this.GetRegisteredProcessesByType(listenerTypeName);
                RegisteredListener selectedItem = this.GetSelectedItemByType(listenerTypeName);

                try
                {
                    int index = listeners.IndexOf(selectedItem);
                    listeners.RemoveAt(index);
                    listeners.Insert(index + 1, selectedItem);

                    this.SetSelectedItem(listenerTypeName, selectedItem);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                    this._messageBoxService.ShowError(ex.Message);
                }

                ViewModelBase.ParentWindow.InvokeIfRequired(() => Config.IsDirty = true, System.Windows.Threading.DispatcherPriority.DataBind);
            }

        #endregion Process listener up | down

            #region [Helpers]

                /// <summary>
                /// listenerTypeName is the command parameter and is parsed by name, so it must match a
                /// ProcessListenerType member exactly. Otherwise Enum.Parse throws.
                /// </summary>
                private RegisteredListener GetSelectedItemByType(object listenerTypeName)
                {
                    ProcessListenerType pType = (ProcessListenerType)Enum.Parse(typeof(ProcessListenerType), listenerTypeName.ToString());

                    return this.GetSelectedItemByType(pType);
                }

                /// <summary>
                /// Any value outside Before, Between and After yields null, which disables every
                /// command whose predicate tests for a selection.
                /// </summary>
                private RegisteredListener GetSelectedItemByType(ProcessListenerType type)
                {
                    switch (type)
                    {
                        case ProcessListenerType.Before:
                            return this.SelectedRegisteredRunProcessBefore;

                        case ProcessListenerType.Between:
                            return this.SelectedRegisteredRunProcessBetween;

                        case ProcessListenerType.After:
                            return this.SelectedRegisteredRunProcessAfter;
                    }

                    return null;
                }

                /// <summary>
                /// Parses the command parameter the same way as GetSelectedItemByType(object), so
                /// the same naming rule applies.
                /// </summary>
                private void SetSelectedItem(object listenerTypeName, RegisteredListener value)
                {
                    ProcessListenerType pType = (ProcessListenerType)Enum.Parse(typeof(ProcessListenerType), listenerTypeName.ToString());

                    this.SetSelectedItem(pType, value);
                }

                /// <summary>
                /// Goes through the property setters, so assigning a non-null item clears the
                /// selections in the other two lists.
                /// </summary>
                private void SetSelectedItem(ProcessListenerType type, RegisteredListener value)
                {
                    switch (type)
                    {
                        case ProcessListenerType.Before:
                            this.SelectedRegisteredRunProcessBefore = value;
                            break;

                        case ProcessListenerType.Between:
                            this.SelectedRegisteredRunProcessBetween = value;
                            break;

                        case ProcessListenerType.After:
                            this.SelectedRegisteredRunProcessAfter = value;
                            break;
                    }
                }

                private ObservableCollection<RegisteredListener> GetRegisteredProcessesByType(object listenerTypeName)
                {
                    ProcessListenerType pType = (ProcessListenerType)Enum.Parse(typeof(ProcessListenerType), listenerTypeName.ToString());

                    return GetRegisterededProcessesByType(pType);
                }

                /// <summary>
                /// Returns Config's own collections, so callers change Config in place. An
                /// unmatched value yields a new empty collection that is not stored anywhere, so
                /// additions to it are not kept.
                /// </summary>
                private ObservableCollection<RegisteredListener> GetRegisterededProcessesByType(ProcessListenerType type)
                {
                    switch (type)
                    {
                        case ProcessListenerType.Before:
                            return this.Config.RegisteredRunProcessBeforeListeners;

                        case ProcessListenerType.Between:
                            return this.Config.RegisteredRunProcessBetweenListeners;

                        case ProcessListenerType.After:
                            return this.Config.RegisteredRunProcessAfterListeners;
                    }

                    return new ObservableCollection<RegisteredListener>();
                }

            #endregion [Helpers]

        /// <summary>
        /// Gets config
        /// </summary>
        public ServerConfiguration Config
        {
            // Each read returns whatever ViewModelBase.ServerConfiguration holds at that moment;
            // nothing is cached, so every command and getter here acts on the current shared
            // object.
            get
            {
                return ViewModelBase.ServerConfiguration;
            }
        }

        /// <summary>
        /// Gets the available parameters
        /// </summary>
        public Dictionary<string, string> AvailableParameters
        {
            // The same dictionary filled by CreateParameters, handed out directly to the binding.
            get { return _availableParameters; }
        }

        /// <summary>
        /// Gets or sets if error log level
        /// </summary>
        public bool IsErrorLogLevel
        {
            get
            {
                return this.Config.LogLevel == "Error";
            }

            // The three log-level flags derive from Config.LogLevel, so at most one is true and
            // none is for an unknown string. The setter acts only when the value differs from the
            // current flag, then raises all three so radio buttons bound to the other two update.
            set
            {
                if (value != this.IsErrorLogLevel)
                {
                    this.Config.LogLevel = "Error";

                    base.NotifyPropertyChanged(_isNoneLogLevelChangeArgs);
                    base.NotifyPropertyChanged(_isDebugLogLevelChangeArgs);
                    base.NotifyPropertyChanged(_isErrorLogLevelChangeArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets if debug log level
        /// </summary>
        public bool IsDebugLogLevel
        {
            get
            {
                return this.Config.LogLevel == "Debug";
            }

            // Same pattern as IsErrorLogLevel, writing "Debug"; UpdateLogSettings maps that to
            // Verbose when settings are applied.
            set
            {
                if (value != this.IsDebugLogLevel)
                {
                    this.Config.LogLevel = "Debug";

                    base.NotifyPropertyChanged(_isNoneLogLevelChangeArgs);
                    base.NotifyPropertyChanged(_isDebugLogLevelChangeArgs);
                    base.NotifyPropertyChanged(_isErrorLogLevelChangeArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets if none log level
        /// </summary>
        public bool IsNoneLogLevel
        {
            get
            {
                return this.Config.LogLevel == "None";
            }

            // Same pattern, writing "None"; UpdateLogSettings treats it like "Error".
            set
            {
                if (value != this.IsNoneLogLevel)
                {
                    this.Config.LogLevel = "None";

                    base.NotifyPropertyChanged(_isNoneLogLevelChangeArgs);
                    base.NotifyPropertyChanged(_isDebugLogLevelChangeArgs);
                    base.NotifyPropertyChanged(_isErrorLogLevelChangeArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets if wifi
        /// </summary>
        public bool IsWIFI
        {
            get
            {
                return this.Config.CommunicationType == "WIFI";
            }

            // Acts only when the value differs, then writes "WIFI" and raises both flags; IsUSB
            // reads the same string, so it turns false without its own setter running.
            set
            {
                if (this.IsWIFI != value)
                {
                    this.Config.CommunicationType = "WIFI";
                    base.NotifyPropertyChanged(_isWIFIChangeArgs);
                    base.NotifyPropertyChanged(_isUSBChangeArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets if usb
        /// </summary>
        public bool IsUSB
        {
            get
            {
                return this.Config.CommunicationType == "USB";
            }

            set
            {
                // Mirror of IsWIFI, writing "USB"; both flags are raised so the radio pair stays
                // consistent.
                if (value != this.IsUSB)
                {
                    this.Config.CommunicationType = "USB";
                    base.NotifyPropertyChanged(_isUSBChangeArgs);
                    base.NotifyPropertyChanged(_isWIFIChangeArgs);
                }
            }
        }

        /// <summary>
        /// Gets Available Server IPS as strings
        /// </summary>
        public IEnumerable<string> AvailableServerIps
        {
            get
            {
                // A fresh result is fetched from ServerInformation on every read; nothing is
                // cached here.
                return ServerInformation.GetAvailableIPAddresses(true);
            }
        }

        /// <summary>
        /// Gets error
        /// </summary>
        public string Error
        {
            get
            {
                // IDataErrorInfo's object-level error is taken from Config.Error; per-field errors
                // come from the indexer below.
                return this.Config.Error;
            }
        }

        /// <summary>
        /// Gets change communication type to WIFI
        /// </summary>
        public RelayCommand ChangeCommunicationTypeToWIFI { get; set; }

        /// <summary>
        /// Gets change communication type to USB
        /// </summary>
        public RelayCommand ChangeCommunicationTypeToUSB { get; set; }

        /// <summary>
        /// Gets change imported files to overwrite
        /// </summary>
        public RelayCommand ChangeImportedFilesToOverwrite { get; set; }

        /// <summary>
        /// Gets change imported files to append
        /// </summary>
        public RelayCommand ChangeImportedFilesToAppend { get; set; }

        /// <summary>
        /// Gets change log severity to error
        /// </summary>
        public RelayCommand ChangeLogSeverityToError { get; set; }

        /// <summary>
        /// Gets change log severity to debug
        /// </summary>
        public RelayCommand ChangeLogSeverityToDebug { get; set; }

        /// <summary>
        /// Gets change log severity to none
        /// </summary>
        public RelayCommand ChangeLogSeverityToNone { get; set; }

        /// <summary>
        /// Gets start service command
        /// </summary>
        public RelayCommand StartServiceCommand { get; set; }

        /// <summary>
        /// Gets stop service command
        /// </summary>
        public RelayCommand StopServiceCommand { get; set; }

        /// <summary>
        /// Gets name for column
        /// </summary>
        /// <param name="columnName">column name to check</param>
        /// <returns>empty if it all went well else error message</returns>
        public string this[string columnName]
        {
            // Per-field validation for IDataErrorInfo. Accepted values are written into Config as
            // a side effect, so validation is also the path by which edits to paths, port and
            // timeouts reach the configuration. Names with no case return an empty string and
            // leave no entry.
            get
            {
                string result = string.Empty;

                // Dropping the old entry first keeps Errors.Add at the end from throwing on a
                // duplicate key when a field is validated again, and clears the error once the
                // field becomes valid.
                this.Errors.Remove(columnName);

                switch (columnName)
                {
                    case "ServerPort":
                        {
                            // e.g. text "8080" that IsInt accepts is stored as 8080; when IsInt
                            // rejects the text, Config keeps its previous port and the message is
                            // returned.
                            if (ServerPort.IsInt())
                            {
                                this.Config.ServerPort = ServerPort.ConvertToInt();
                            }
                            else
                            {
                                result = "The specified server port is not valid";
                            }

                            break;
                        }

                    case "RunFileProcessBeforeTimeout":
                        {
                            //--
                            // Since the interval is 32bit value we need to verify that it is not bigger than 2147483
                            // Which is the maximum timeout value interval on a 32bit unsigned integer
                            if (!RunFileProcessBeforeTimeout.ValidateIntAsTimeout())
                            {
                                // On failure Config keeps its previous timeout; on success a value
                                // such as "45" is stored as 45000.
                                result = "The specified timeout is not valid\n\nEnsure that the range is between 0 and " + 2147483;
                            }
                            else
                            {
                                // Multiply with 1000 to get it in milliseconds
                                this.Config.RunFileProcessBeforeTimeout = RunFileProcessBeforeTimeout.ConvertToInt() * 1000;
                            }

                            break;
                        }

                    case "RunFileProcessBetweenTimeout":
                        {
                            //--
                            // Since the interval is 32bit value we need to verify that it is not bigger than 2147483
                            // Which is the maximum timeout value interval on a 32bit unsigned integer
                            if (!RunFileProcessBetweenTimeout.ValidateIntAsTimeout())
                            {
                                // Same rules as the before timeout, for the between timeout.
                                result = "The specified timeout is not valid\n\nEnsure that the range is between 0 and " + 2147483;
                            }
                            else
                            {
                                // Multiply with 1000 to get it in milliseconds
                                this.Config.RunFileProcessBetweenTimeout = RunFileProcessBetweenTimeout.ConvertToInt() * 1000;
                            }

                            break;
                        }

                    case "RunFileProcessAfterTimeout":
                        {
                            //--
                            // Since the interval is 32bit value we need to verify that it is not bigger than 2147483
                            // Which is the maximum timeout value interval on a 32bit unsigned integer
                            if (!RunFileProcessAfterTimeout.ValidateIntAsTimeout())
                            {
                                // Same rules as the before timeout, for the after timeout.
                                result = "The specified timeout is not valid\n\nEnsure that the range is between 0 and " + 2147483;
                            }
                            else
                            {
                                // Multiply with 1000 to get it in milliseconds
                                this.Config.RunFileProcessAfterTimeout = RunFileProcessAfterTimeout.ConvertToInt() * 1000;
                            }

                            break;
                        }

                    case "ImportPath":
                        {
                            // Empty text is an error. A missing folder prompts the user to create
                            // it: No reports an error, Yes attempts creation, and a failed
                            // creation is logged and shown but sets no error text. In every branch
                            // the text is copied into Config.
                            if (!string.IsNullOrEmpty(ImportPath))
                            {
                                if (!Directory.Exists(ImportPath))
                                {
                                    // The prompt is modal and runs inside validation, so it
                                    // appears each time this field is validated while the folder
                                    // is missing.
                                    var askForCreateDirectory = this._messageBoxService.ShowYesNo("The import directory does not exist\n\nCreate Directory?", CustomDialogIcons.Question);

                                    if (askForCreateDirectory == CustomDialogResults.Yes)
                                    {
                                        try
                                        {
                                            Directory.CreateDirectory(ImportPath);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Creation of directory failed.", ex));
                                            this._messageBoxService.ShowError(ex.Message);
                                        }
                                    }
                                    else
                                    {
                                        result = "The specified import directory does not exist...";
                                    }
                                }
                            }
                            else
                            {
                                result = "The import path is a required field";
                            }

                            this.Config.ImportPath = ImportPath;

                            break;
                        }

                    case "ExportPath":
                        {
                            // Same rules as ImportPath; here a failed creation shows a fixed
                            // message instead of the exception text.
                            if (!string.IsNullOrEmpty(ExportPath))
                            {
                                if (!Directory.Exists(ExportPath))
                                {
                                    var askForCreateDirectory = this._messageBoxService.ShowYesNo("The export directory does not exist\n\nCreate Directory?", CustomDialogIcons.Question);

                                    if (askForCreateDirectory == CustomDialogResults.Yes)
                                    {
                                        try
                                        {
                                            Directory.CreateDirectory(ExportPath);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Creation of directory failed.", ex));
                                            this._messageBoxService.ShowError("Creation of directory failed.");
                                        }
                                    }
                                    else
                                    {
                                        result = "The specified export directory does not exist...";
                                    }
                                }
                            }
                            else
                            {
                                result = "The export path is a required field";
                            }

                            this.Config.ExportPath = ExportPath;

                            break;
                        }

                    case "ClientAutoUpdatePath":
                        {
                            // Same rules as ImportPath, for the client autoupdate folder.
                            if (!string.IsNullOrEmpty(ClientAutoUpdatePath))
                            {
                                if (!Directory.Exists(ClientAutoUpdatePath))
                                {
                                    var askForCreateDirectory = this._messageBoxService.ShowYesNo("The client autoupdate directory does not exist\n\nCreate Directory?", CustomDialogIcons.Question);

                                    if (askForCreateDirectory == CustomDialogResults.Yes)
                                    {
                                        try
                                        {
                                            Directory.CreateDirectory(ClientAutoUpdatePath);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Creation of directory failed.", ex));
                                            this._messageBoxService.ShowError(ex.Message);
                                        }
                                    }
                                    else
                                    {
                                        result = "The specified client autoupdate directory does not exist...";
                                    }
                                }
                            }
                            else
                            {
                                result = "The client autoupdate path is a required field";
                            }

                            this.Config.ClientAutoUpdatePath = ClientAutoUpdatePath;

                            break;
                        }

                    case "FirmwarePath":
                        {
                            // Same rules as ImportPath, for the firmware folder.
                            if (!string.IsNullOrEmpty(FirmwarePath))
                            {
                                if (!Directory.Exists(FirmwarePath))
                                {
                                    var askForCreateDirectory = this._messageBoxService.ShowYesNo("The firmware directory does not exist\n\nCreate Directory?", CustomDialogIcons.Question);

                                    if (askForCreateDirectory == CustomDialogResults.Yes)
                                    {
                                        try
                                        {
                                            Directory.CreateDirectory(FirmwarePath);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Creation of directory failed.", ex));
                                            this._messageBoxService.ShowError(ex.Message);
                                        }
                                    }
                                    else
                                    {
                                        result = "The specified firmware directory does not exist...";
                                    }
                                }
                            }
                            else
                            {
                                result = "The firmware path is a required field";
                            }

                            this.Config.FirmwarePath = FirmwarePath;

                            break;
                        }

                    case "ClientLogFilesPath":
                        {
                            // Same rules as ImportPath, for the client log folder.
                            if (!string.IsNullOrEmpty(ClientLogFilesPath))
                            {
                                if (!Directory.Exists(ClientLogFilesPath))
                                {
                                    var askForCreateDirectory = this._messageBoxService.ShowYesNo("The client log file directory does not exist\n\nCreate Directory?", CustomDialogIcons.Question);

                                    if (askForCreateDirectory == CustomDialogResults.Yes)
                                    {
                                        try
                                        {
                                            Directory.CreateDirectory(ClientLogFilesPath);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Creation of directory failed.", ex));
                                            this._messageBoxService.ShowError(ex.Message);
                                        }
                                    }
                                    else
                                    {
                                        result = "The specified client log directory does not exist...";
                                    }
                                }
                            }
                            else
                            {
                                result = "The client log file path is a required field";
                            }

                            this.Config.ClientLogFilesPath = ClientLogFilesPath;

                            break;
                        }
                }

                // Only non-empty messages are stored, so Errors.Count equals the number of fields
                // currently failing.
                if (!string.IsNullOrEmpty(result))
                {
                    this.Errors.Add(columnName, result);
                }
                
                return result;
            }
        }

    #endregion Methods

        #region [Backing fields]

        /// <summary>
        /// Backing field for Errors
        /// </summary>
        private Dictionary<string, string> _errors = new Dictionary<string, string>();

        /// <summary>
        /// Backing field for ImportParameterToUse
        /// </summary>
        private KeyValuePair<string, string>? _importParameterToUse = null;

        /// <summary>
        /// Backing field for ExportParameterToUse
        /// </summary>
        private KeyValuePair<string, string>? _exportParameterToUse = null;

        /// <summary>
        /// Backing field for IMessageBoxService
        /// </summary>
        private IMessageBoxService _messageBoxService;

        /// <summary>
        /// Backing field for Import Path
        /// </summary>
        private string _importPath;

        /// <summary>
        /// Backing field for ExportImport Path
        /// </summary>
        private string _exportPath;

        /// <summary>
        /// Backing field for server port
        /// </summary>
        private string _serverPort;

        /// <summary>
        /// Backing field for firmware path
        /// </summary>
        private string _firmwarePath;

        /// <summary>
        /// Backing field for log file path
        /// </summary>
        private string _clientLogFilePath;

        /// <summary>
        /// Backing field for client autoupdate path
        /// </summary>
        private string _clientAutoupdatePath;

        /// <summary>
        /// Backing field for RunFileProcessBeforeTimeout
        /// </summary>
        private string _runProcessBeforeTimeout;

        /// <summary>
        /// Backing field for RunFileProcessBetweenTimeout
        /// </summary>
        private string _runProcessBetweenTimeout;

        /// <summary>
        /// Backing field for RunFileProcessAfterTimeout
        /// </summary>
        private string _runProcessAfterTimeout;

        /// <summary>
        /// Backing field for if executing start / stop command
        /// </summary>
        private bool _isExecutingStartStopCommand;

        /// <summary>
        /// The backing filed for available parameters
        /// </summary>
        private Dictionary<string, string> _availableParameters;

        /// <summary>
        /// Backing filed for currently selected listener
        /// </summary>
        private RegisteredListener _selectedRegisteredRunProcessBefore;

        /// <summary>
        /// Backing filed for currently selected listener
        /// </summary>
        private RegisteredListener _selectedRegisteredRunProcessBetween;

        /// <summary>
        /// Backing filed for currently selected listener
        /// </summary>
        private RegisteredListener _selectedRegisteredRunProcessAfter;

        /// <summary>
        /// Backing filed for currently selected listener type
        /// </summary>
        private ProcessListenerType _processListenerTypeToRegister;

        /// <summary>
        /// Backing filed for register process listener VM
        /// </summary>
        private RegisterProcessListenerViewModel _registerProcessListenerVM;

        // Backing PropertyChangedEvent args
        private static PropertyChangedEventArgs _importParameterToUseChangeArgs;
        private static PropertyChangedEventArgs _exportParameterToUseChangeArgs;
        private static PropertyChangedEventArgs _startServiceButtonVisibleStatusChangeArgs;
        private static PropertyChangedEventArgs _stopServiceButtonVisibleStatusChangeArgs;
        private static PropertyChangedEventArgs _importPathChangeArgs;
        private static PropertyChangedEventArgs _exportPathChangeArgs;
        private static PropertyChangedEventArgs _clientAutoUpdatePathChangeArgs;
        private static PropertyChangedEventArgs _firmwarePathChangeArgs;
        private static PropertyChangedEventArgs _clientLogFilesPathChangeArgs;
        private static PropertyChangedEventArgs _serverPortChangeArgs;
        private static PropertyChangedEventArgs _runProcessBeforeTimeoutChangeArgs;
        private static PropertyChangedEventArgs _runProcessBetweenTimeoutChangeArgs;
        private static PropertyChangedEventArgs _runProcessAfterTimeoutChangeArgs;
        /// <summary>
        /// Raised only by the repair command's finally block; the service-state handler and
        /// start/stop workers do not raise it.
        /// </summary>
        private static PropertyChangedEventArgs _repairServiceButtonVisibilityChangeArgs;
        /// <summary>
        /// Raised by the service-state handler, both start/stop workers and the repair command; the
        /// image getter in turn raises the tooltip args.
        /// </summary>
        private static PropertyChangedEventArgs _serviceStatusImageChangeArgs;
        private static PropertyChangedEventArgs _serviceStatusImageToolTipChangeArgs;
        /// <summary>
        /// The three selection args are raised only by their own setters, including the nested null
        /// assignments that clear the other lists.
        /// </summary>
        private static PropertyChangedEventArgs _selectedRegisteredRunProcessBeforeChangeArgs;
        private static PropertyChangedEventArgs _selectedRegisteredRunProcessBetweenChangeArgs;
        private static PropertyChangedEventArgs _selectedRegisteredRunProcessAfterChangeArgs;
        private static PropertyChangedEventArgs _isErrorLogLevelChangeArgs;
        private static PropertyChangedEventArgs _isDebugLogLevelChangeArgs;
        private static PropertyChangedEventArgs _isNoneLogLevelChangeArgs;
        private static PropertyChangedEventArgs _isWIFIChangeArgs;
        private static PropertyChangedEventArgs _isUSBChangeArgs;

    #endregion [Backing fields]

    }
}
