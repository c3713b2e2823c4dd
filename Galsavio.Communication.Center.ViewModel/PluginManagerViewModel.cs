/*
 * Backs the plugin manager page: the user picks or downloads a plugin assembly, it is checked
 * against the licence handler and the list of loaded ids, and it is then installed or uninstalled
 * together with any Windows service it depends on; installed plugins are also reloaded here.
 * Plugin files are accepted only from the application directory, and zip archives are unpacked
 * into a scratch folder and moved there first. Every install, uninstall and load path goes through
 * _pluginLicenseHandler and records ids in _loadedUniquePluginIds, which blocks loading one plugin
 * twice. Service work goes through ProxySingleton and ServiceUtility, and UI plugin changes are
 * broadcast as Mediator messages. Server refresh and download run off the UI thread, guarded by
 * _isExecutingWebserviceCommand, and marshal dialogs and command requery back through
 * ParentWindow.InvokeIfRequired.
 */
using System;
using System.IO;
using System.Windows;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.ComponentModel;
using Galsavio.Communication.Center.Core.ViewModels;
using System.Web.Services.Protocols;

using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.Core.Plugin;
using System.Windows.Data;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.License;
using Galsavio.Communication.Center.Core.PropertyObserver;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using System.Windows.Input;
using Galsavio.Communication.Center.Core.ExtensionMethod;
using System.Windows.Threading;
using Galsavio.Communication.Center.Core.GalsavioLicenseServer;
using Galsavio.Communication.Center.SerialEngine;

using Galsavio.Communication.Center.Proxy;
using Galsavio.Communication.Center.Core.Messaging.Mediator;


using System.ServiceProcess;
using Galsavio.Communication.Center.Core.Threading;


namespace Galsavio.Communication.Center.ViewModel
{
    /// <summary>
    /// Implements IDataErrorInfo so bindings can flag a missing service plugin path; that is the
    /// only validated property.
    /// </summary>
    public class PluginManagerViewModel : PageViewModel, IDataErrorInfo
    {
        #region Fields

        /// <summary>
        /// The single worker that asks the licence handler for server plugin information.
        /// BackgroundWorker.RunWorkerAsync throws while the worker is still busy, and the refresh
        /// command turns that into a retry message.
        /// </summary>
        private BackgroundWorker _backgroundGetPluginInformationFromServer;

        /// <summary>
        /// Unique plugin ids, UI and service, that are already loaded or installed in this session.
        /// Assembly validation rejects any plugin whose attribute id is already here. Entries are
        /// removed when the licence handler reports a removal.
        /// </summary>
        private List<string> _loadedUniquePluginIds;

        /// <summary>
        /// Current validation message per property name. The indexer removes the entry before it
        /// re-evaluates and adds it back only for a non-empty message, so a stale message is never
        /// kept.
        /// </summary>
        private Dictionary<string, string> _errors = new Dictionary<string, string>();

        /// <summary>
        /// Installed UI plugin records shown on the installed tab; filled by installation, by
        /// startup loading, and by disabling records after errors.
        /// </summary>
        private DispatcherNotifiedObservableCollection<InstalledPluginInformation> _installedUIPlugins;
        /// <summary>
        /// Installed service plugin records, filled in the same ways; service-backed UI records
        /// link to these through ServiceUniquePluginGuid.
        /// </summary>
        private DispatcherNotifiedObservableCollection<InstalledPluginInformation> _installedServicePlugins;

        /// <summary>
        /// Assigned in the constructor. If the PluginLicenseHandler constructor itself throws, this
        /// stays null. If InitializePluginLicenses throws afterwards, the instance is kept and its
        /// change event is still subscribed.
        /// </summary>
        private PluginLicenseHandler _pluginLicenseHandler;

        private IMessageBoxService _messageBoxService;

        /// <summary>
        /// The pending UI plugin instance from validation. When it depends on a Windows service,
        /// the service plugin below must also be set before install is enabled.
        /// </summary>
        private IUIPlugin _currentUIPluginToInstall;
        private IServicePlugin _currentServicePluginToInstall;
        /// <summary>
        /// The server-side plugin entry chosen in the available list; the download command's
        /// CanExecute and the download call both read it.
        /// </summary>
        private AvailablePluginInformation _SelectedPluginInformation;

        private InstalledPluginInformation _selectedInstalledUIPlugin;
        private InstalledPluginInformation _selectedInstalledServicePlugin;

        /// <summary>
        /// Full paths of the pending UI and service plugin DLLs, set by validation and cleared by
        /// Clear or by a failed validation.
        /// </summary>
        private string _currentUIPluginPath;
        private string _currentServicePluginPath;
        /// <summary>
        /// Folder of the executing assembly's first module, not the working directory. Plugin DLLs
        /// must sit directly in it, and it roots the download target, the extraction folder and the
        /// deletion list.
        /// </summary>
        private string _currentDirectoryPath;

        /// <summary>
        /// True while a server refresh or download runs. The refresh and download CanExecute
        /// predicates read it, and each background path clears it and then requeries commands on
        /// the dispatcher so the buttons re-enable.
        /// </summary>
        private bool _isExecutingWebserviceCommand;

        private List<string> _fileSystemWatcherAddedFilenames;

        // Property Changes
        private static readonly PropertyChangedEventArgs _currentUIPluginChangeArgs = ObservableHelper.CreateArgs<PluginManagerViewModel>(x => x.CurrentUIPluginToInstall);
        /// <summary>
        /// Change-notification args are built once per property from a property selector and reused
        /// by the setters below.
        /// </summary>
        private static readonly PropertyChangedEventArgs _currentServicePluginChangeArgs = ObservableHelper.CreateArgs<PluginManagerViewModel>(x => x.CurrentServicePluginToInstall);
        private static readonly PropertyChangedEventArgs _currentUIPluginPathChangeArgs = ObservableHelper.CreateArgs<PluginManagerViewModel>(x => x.CurrentUIPluginPath);
        private static readonly PropertyChangedEventArgs _currentServicePluginPathChangeArgs = ObservableHelper.CreateArgs<PluginManagerViewModel>(x => x.CurrentServicePluginPath);

        private static readonly PropertyChangedEventArgs _selectedPluginInformationChangeArgs = ObservableHelper.CreateArgs<PluginManagerViewModel>(x => x.SelectedPluginInformation);
        private static readonly PropertyChangedEventArgs _selectedInstalledPluginChangeArgs = ObservableHelper.CreateArgs<PluginManagerViewModel>(x => x.SelectedInstalledUIPlugin);
        private static readonly PropertyChangedEventArgs _selectedInstalledServicePluginChangeArgs = ObservableHelper.CreateArgs<PluginManagerViewModel>(x => x.SelectedInstalledServicePlugin);

        #endregion

        #region Constructor

        /// <summary>
        /// Commands are created first so bindings find them, then the id list and both collections,
        /// then the licence handler. Plugins are not loaded here; LoadInstalledPlugins runs when
        /// called or when the handler raises a non-removal change.
        /// </summary>
        public PluginManagerViewModel()
        {
            this.DisplayName = "Plugin Manager";

            _messageBoxService = ServiceProvider.Resolve<IMessageBoxService>();

            // Resolving the module's file path keeps this folder fixed to the assembly's location
            // however the process was started.
            _currentDirectoryPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

            SetupCommands();

            _loadedUniquePluginIds = new List<string>();

            _installedUIPlugins = new DispatcherNotifiedObservableCollection<InstalledPluginInformation>();
            _installedServicePlugins = new DispatcherNotifiedObservableCollection<InstalledPluginInformation>();

            try
            {
                // The handler is built from the activation's machine id, licence key and
                // volume-licence flag; later install, uninstall and verify calls pass the same
                // machine id and key.
                _pluginLicenseHandler = new PluginLicenseHandler(UserActivationInfo.MachineID, UserActivationInfo.LicenseKey, UserActivationInfo.IsVolumeLicense);

                _pluginLicenseHandler.InitializePluginLicenses();
            }
            catch (Exception e)
            {
                // must invoke, because all Galsavio CC plugins are refreshed when a plugin is loaded in the catch e.g. call
                                 
                ParentWindow.InvokeIfRequired(new Action(() => { _messageBoxService.ShowError(e.Message); }), DispatcherPriority.Normal);

            }

            // Removal events undo in-memory state, and every other change reloads installed
            // plugins through the handler's event.
            if (_pluginLicenseHandler != null)
                _pluginLicenseHandler.PluginLicenseCollectionsChanged += new EventHandler<PluginLicenseChangedEventArgs>(PluginLicenseHandler_PluginLicenseCollectionsChanged);

            // Set up after the handler because the worker's DoWork closure calls it.
            SetupBackgroundWorkers();

            _fileSystemWatcherAddedFilenames = new List<string>();
        }

        /// <summary>
        /// DoWork raises the busy flag and queries the server on a pool thread. It logs errors
        /// instead of rethrowing, so no failure escapes the worker. In finally it clears the flag
        /// and requeries commands on the dispatcher.
        /// </summary>
        private void SetupBackgroundWorkers()
        {
            _backgroundGetPluginInformationFromServer = new BackgroundWorker();

            _backgroundGetPluginInformationFromServer.DoWork += new DoWorkEventHandler(
                    (o, s) =>
                    {
                        try
                        {
                            _isExecutingWebserviceCommand = true;

                            _pluginLicenseHandler.GetPluginInformationFromServer(this.UserActivationInfo.MachineID, this.UserActivationInfo.LicenseKey);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                        finally
                        {
                            _isExecutingWebserviceCommand = false;

                            // WPF re-evaluates CanExecute on the UI thread. Without this requery
                            // the refresh and download buttons would stay disabled until the next
                            // input event.
                            ParentWindow.InvokeIfRequired(new Action(() => { CommandManager.InvalidateRequerySuggested(); }), DispatcherPriority.DataBind);
                        }
                    });
        }


        /// <summary>
        /// Each RelayCommand pairs an action with a CanExecute predicate that WPF re-evaluates on
        /// requery; most predicates read the current selections or the busy flag.
        /// </summary>
        private void SetupCommands()
        {
            // Clear is enabled only while a UI plugin is pending. Nulling CurrentUIPluginToInstall
            // also nulls the service plugin and its path through that setter.
            ClearCommand = new RelayCommand(x =>
            {
                this.CurrentUIPluginToInstall = null;

                this.CurrentServicePluginToInstall = null;
                this.CurrentServicePluginPath = null;
                this.CurrentUIPluginPath = null;
            },
                                      x => CurrentUIPluginToInstall != null);

            BrowseForPluginPathCommand = new RelayCommand(x => ExecuteBrowseForUIPluginPathCommand(), x => true);
            InstallPluginCommand = new RelayCommand(x => ExecuteInstallPluginCommand(), x => CanExecuteInstallPluginCommand());
            UninstallPluginCommand = new RelayCommand(x => ExecuteUninstallPluginCommand(), x => CanExecuteUninstallPluginCommand());
            // Refresh is blocked while any web call (refresh or download) runs, because both share
            // one busy flag.
            RefreshAvailableGalsavioStandardPluginsCommand = new RelayCommand(x => ExecuteRefreshPluginInformationFromServer(), x => !_isExecutingWebserviceCommand);
            DownloadCommand = new RelayCommand(x => ExecuteDownloadPluginCommand(), x => CanExecuteDownloadPluginCommand());

            StartServiceCommand = new RelayCommand(x => ExecuteStartServiceCommand(), x => CanExecuteStartServiceCommand());
            StopServiceCommand = new RelayCommand(x => ExecuteStopServiceCommand(), x => CanExecuteStopServiceCommand());

            // Refreshing the installed services view is enabled only once at least one service
            // record is listed.
            RefreshInstalledServicesCommand = new RelayCommand(x => ExecuteRefreshInstalledServicesCommand(), x => InstalledServicePlugins.Count > 0);
        }

        #endregion

        #region Plugin Licensing Methods

        /// <summary>
        /// The mediator calls this when activation info changes: the handler takes the new key, and
        /// the worker fetches plugin information again under that key.
        /// </summary>
        [MediatorMessageSink("LicenseInformationChanged", ParameterType = typeof(UserActivationInfo))]
        private void LicenseInformationChangedMessageSink(UserActivationInfo info)
        {
            // Update the license information
            _pluginLicenseHandler.UpdateLicenseKey(info.LicenseKey);
            
            // Get the plugin information and update the current plugins
            _backgroundGetPluginInformationFromServer.RunWorkerAsync();
        }

        /// <summary>
        /// A Removed change tells listeners through UIPluginUninstalled and drops the plugin's id.
        /// A service-backed UI plugin also has its service stopped through the proxy and its
        /// service id dropped. Any other change type reloads installed plugins, which skips records
        /// already loaded.
        /// </summary>
        private void PluginLicenseHandler_PluginLicenseCollectionsChanged(object sender, PluginLicenseChangedEventArgs e)
        {
            if (e.ChangedType == ChangedType.Removed)
            {                
                // Sent before the null check below, so listeners may receive a null plugin for a
                // record that never loaded.
                Mediator.NotifyColleagues<IUIPlugin>("UIPluginUninstalled", e.InstalledPluginInformation.UserInterfacePlugin);

                _loadedUniquePluginIds.Remove(e.InstalledPluginInformation.UniquePluginGuid);

                if (e.InstalledPluginInformation.UserInterfacePlugin != null)
                {
                    // The service is stopped before the UI plugin's service id is released, so a
                    // reload cannot treat it as free while it still runs.
                    if (e.InstalledPluginInformation.UserInterfacePlugin.IsAssociatedWithWindowsService)
                    {
                        // Stop the Service in Control Center Service
                        ProxySingleton.Instance.HandleStartStopService(e.InstalledPluginInformation.ServiceControllerName, false);

                        // Remove also the service Unique Guid from the collection loadedUniquePluginIds
                        _loadedUniquePluginIds.Remove(e.InstalledPluginInformation.ServiceUniquePluginGuid);
                    }
                }
            }
            else
            {
                LoadInstalledPlugins();
            }
        }

        #endregion

        #region Install & Uninstall Plugin

        /// <summary>
        /// Returns true when BelmeVikStatus reports Running. Otherwise it asks the user; on Yes it
        /// calls StartBelmeVik and reads the status again, so true also means the start finished by
        /// the time it is read. No returns false, and callers then abort their action.
        /// </summary>
        private bool VerifyIsGalsavioServiceRunning()
        {
            if (ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running)
            {
                if (_messageBoxService.ShowYesNo("It is not possible to perform the required action due to Galsavio Communication Center Service is not running\n\nWould you like to start Galsavio Communication Center Service now?"
                     , CustomDialogIcons.Exclamation) == CustomDialogResults.Yes)
                {
                    ServiceUtility.StartBelmeVik();

                    // return true, if service was started
                    return (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running);
                }
                else
                {
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// For a service-backed plugin, the host service must run, any existing service with the
        /// same controller name is removed, the service is installed through the proxy and recorded
        /// by the licence handler. Only then is the UI plugin recorded, initialized, listed and
        /// announced. Any exception shows its message, and steps already done stay done.
        /// </summary>
        private void ExecuteInstallPluginCommand()
        {
            try
            {
                if (CurrentUIPluginToInstall.IsAssociatedWithWindowsService)
                {
                    // Verify Galsavio Windows Service is running before installing the plugin
                    if (!VerifyIsGalsavioServiceRunning())
                        return;

                    // Throws when the user refuses to remove an existing service, which ends the
                    // install through the catch below.
                    UninstallServiceIfExistOrThrowException(CurrentServicePluginPath, CurrentServicePluginToInstall.ServiceControllerName);

                    // CurrentServicePluginToInstall is non-null here because
                    // CanExecuteInstallPluginCommand enables service-backed installs only once the
                    // service plugin is validated.
                    bool installedResult = ProxySingleton.Instance.HandleInstallServicePlugin(CurrentServicePluginPath, CurrentServicePluginToInstall.ServiceControllerName);

                    if (installedResult)
                    {
                        // Save the installed service and add it to the List so it will be showed on the InstalledServices Tab
                        var installationResult = _pluginLicenseHandler.InstallPlugin(UserActivationInfo.MachineID, UserActivationInfo.LicenseKey, CurrentServicePluginPath, CurrentServicePluginToInstall);

                        InstalledServicePlugins.Add(installationResult);
                    }
                    else
                    {
                        throw new InvalidOperationException("It was not possible to install the Windows Service Plugin\n\nPlease try again or Contact Galsavio Technologies for Support");
                    }
                }

                // The UI plugin is recorded only after its service, so a failed service install
                // leaves no UI record behind.
                var pluginInstallResult = _pluginLicenseHandler.InstallPlugin(UserActivationInfo.MachineID, UserActivationInfo.LicenseKey, CurrentUIPluginPath, CurrentUIPluginToInstall);

                // The live instance is attached so uninstall can later read its file list and
                // dispose it.
                pluginInstallResult.UserInterfacePlugin = CurrentUIPluginToInstall;

                // After installation, call the plugin Initialize method
                CurrentUIPluginToInstall.Initialize();

                // Add the plugin to the installed plugin so we can se it on the Installed tab
                InstalledUIPlugins.Add(pluginInstallResult);

                // Notify the plugin has been installed
                Mediator.NotifyColleagues<IUIPlugin>("UIPluginInstalled", CurrentUIPluginToInstall);

                // Clear the install selection
                ClearCommand.Execute(null);

                // Delete any zip file
                if (!string.IsNullOrEmpty(ZipPluginFile))
                {
                    // ZipPluginFile is set only by a successful extraction, so this deletes the
                    // archive the plugin came from, whether it was the download target or a
                    // browsed zip.
                    if (File.Exists(ZipPluginFile))
                    {
                        File.Delete(ZipPluginFile);
                    }

                    // Reset so a later install of a plain DLL does not touch the old archive path.
                    ZipPluginFile = "";
                }
            }
            catch (Exception e)
            {
                _messageBoxService.ShowError(e.Message);
            }
        }

        /// <summary>
        /// A UI-only plugin is installable as soon as it is pending. A service-backed one also
        /// needs its validated service plugin. With nothing pending this returns false.
        /// </summary>
        private bool CanExecuteInstallPluginCommand()
        {
            if (CurrentUIPluginToInstall != null)
            {
                if (!CurrentUIPluginToInstall.IsAssociatedWithWindowsService)
                    return true;

                if (CurrentUIPluginToInstall.IsAssociatedWithWindowsService)
                    return CurrentServicePluginToInstall != null;
            }

            return false;
        }

        /// <summary>
        /// Confirms, requires the host service, and reads the plugin's file list before disposing
        /// it. It then removes a linked service (proxy uninstall, licence record, list entry) and
        /// the UI record, notifies listeners, and drops the list entry. Last, it queues the
        /// plugin's files for deletion and exits the process.
        /// </summary>
        private void ExecuteUninstallPluginCommand()
        {
            try
            {
                if (_messageBoxService.ShowYesNo("Are you sure you want to uninstall the plugin\n\n" + SelectedInstalledUIPlugin.PluginName, CustomDialogIcons.Exclamation) ==
                    CustomDialogResults.No)
                    return;

                // Verify Galsavio Windows Service is running before uninstalling the plugin
                if (!VerifyIsGalsavioServiceRunning())
                    return;

                // Stays null for a record whose plugin never loaded, such as one disabled at
                // startup; then no files are queued and the application keeps running.
                string[] associatedFilenames = null; 
                    
                if (SelectedInstalledUIPlugin.UserInterfacePlugin != null)
                {
                    // The file list is captured from the instance before Dispose is called on it.
                    associatedFilenames = SelectedInstalledUIPlugin.UserInterfacePlugin.FilenamesAssociatedWithPlugin;

                    SelectedInstalledUIPlugin.UserInterfacePlugin.Dispose();
                }

                if (SelectedInstalledUIPlugin.IsAssociatedWithWindowsService)
                {
                    // Matches the UI record's ServiceUniquePluginGuid against the service records;
                    // with no match the service step is skipped and only the UI record is removed.
                    var service = InstalledServicePlugins.FirstOrDefault(x => SelectedInstalledUIPlugin.ServiceUniquePluginGuid == x.UniquePluginGuid);

                    if (service != null)
                    {
                        // A false result throws before the UI record is touched, and the outer
                        // catch shows the message.
                        bool result = ProxySingleton.Instance.HandleUninstallServicePlugin(service.InstallationPath, service.ServiceControllerName);

                        if (result)
                        {
                            // remove from database
                            _pluginLicenseHandler.UninstallServicePlugin(service);
                            InstalledServicePlugins.Remove(service);
                        }
                        else
                        {
                            throw new InvalidOperationException("It was not possible to Uninstall the Windows Service Plugin\n\nPlease try again or Contact Galsavio Technologies for Support");
                        }
                    }
                }

                _pluginLicenseHandler.UninstallPlugin(SelectedInstalledUIPlugin);

                Mediator.NotifyColleagues<IUIPlugin>("UIPluginUninstalled", SelectedInstalledUIPlugin.UserInterfacePlugin);

                InstalledUIPlugins.Remove(SelectedInstalledUIPlugin);

                // Runs last because on success it terminates the process.
                WritePluginFilesToDeleteAndQuit(associatedFilenames);

            }
            catch (Exception e)
            {
                _messageBoxService.ShowError(e.Message);
            }
        }

        /// <summary>
        /// Appends the absolute paths of the plugin's files that still exist in the application
        /// folder to PluginFilesToDelete.Tmp, then informs the user and exits with code -1. The
        /// files are listed rather than deleted because assemblies loaded with Assembly.LoadFrom
        /// stay loaded for the life of the process.
        /// </summary>
        private void WritePluginFilesToDeleteAndQuit(string[] associatedFilenames)
        {
            // With no associated file names nothing is written and the process does not exit.
            if (associatedFilenames == null || associatedFilenames.Count() == 0)
                return;

            string filePath = null;

            try
            {
                // Append mode, so paths from several uninstalls accumulate in the same list.
                using (StreamWriter sw = new StreamWriter(Path.Combine(_currentDirectoryPath, "PluginFilesToDelete.Tmp"), true))
                {
                    associatedFilenames.ToList().ForEach(x =>
                        {
                            // filePath lives outside the lambda so the log message in the catch
                            // names the last path tried.
                            filePath = Path.Combine(_currentDirectoryPath, x);

                            if (File.Exists(filePath))
                                sw.WriteLine(filePath);
                        });
                }

                // Close down Galsavio Com Center
                _messageBoxService.ShowInformation("Galsavio Communication Center is terminating due to clean action.\n\nPlease restart Galsavio Communication Center");

                // Exit code -1 ends the process immediately; the message box above is the only
                // notice the user gets.
                Environment.Exit(-1);
            }
            catch (Exception e)
            {
                // When the list cannot be written, the error is only logged and the application
                // keeps running with the plugin already unregistered.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "It was not possible to write files to delete: " + filePath, e));
            }
        }

        /// <summary>
        /// Records that are Windows services cannot be uninstalled directly; they leave only as
        /// part of uninstalling their UI plugin.
        /// </summary>
        private bool CanExecuteUninstallPluginCommand()
        {
            return SelectedInstalledUIPlugin != null && !SelectedInstalledUIPlugin.IsWindowsService;
        }

        #endregion

        #region Browse & Validate

        /// <summary>
        /// Opens a file dialog in the application folder. A chosen .zip is extracted, its files are
        /// moved into the application folder, and the UI plugin DLL found inside replaces the
        /// selection. The DLL is then validated and becomes the pending plugin. Extraction errors
        /// are shown and clear the pending plugin; other failures are logged and shown as a generic
        /// message.
        /// </summary>
        private void ExecuteBrowseForUIPluginPathCommand()
        {
            try
            {
                // Show open file dialog
                IOpenFileService openFileService = ServiceProvider.Resolve<IOpenFileService>();
                openFileService.FileName = null; // Default file name
                // Three choices: files named like plugin DLLs or plugin zips, any DLL, or any zip.
                openFileService.Filter = "Plugin files (*Plugin.dll; *.Plugin.Zip)|*Plugin.dll;*.Plugin.Zip|All Plugin Files (*.dll)|*.dll|Zip Files (*.Zip)|*.zip";
                openFileService.InitialDirectory = _currentDirectoryPath;
                openFileService.Title = "Select plugin to install";

                bool? dialogResult = openFileService.ShowDialog(null);

                if (dialogResult == true)
                {
                    if (dialogResult == true)
                    {
                        //checking if zip file
                        string selectedFile = openFileService.FileName;

                        // Path.GetExtension keeps the dot, so "Foo.Plugin.Zip" gives ".Zip", which
                        // this case-insensitive test accepts.
                        if (Path.GetExtension(selectedFile).EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
                        {
                            try
                            {
                                selectedFile = ExtractPluginZipFileAndGetUIPluginFilename(selectedFile);
                            }
                            catch (Exception e)
                            {
                                _messageBoxService.ShowError(e.Message);

                                CurrentUIPluginToInstall = null;

                                return;
                            }
                        }

                        // Both browse paths end in a DLL path inside the application folder, which
                        // validation requires.
                        ValidateAndCastFilePathToUIPlugin(selectedFile);
                    }
                }
            }
            catch (Exception x)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, x.Message, x));

                ServiceProvider.Resolve<IMessageBoxService>().ShowError("It was not possible to browse for the UIPlugin Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        /// <summary>
        /// Rejects files outside the application folder, loads the assembly, creates its first
        /// exported IUIPlugin type, and runs the attribute and licence checks. It then loads the
        /// plugin's resource dictionary and confirms every associated file exists. A service-backed
        /// plugin also has the service DLL named by AssociatedWindowsServiceFileName validated from
        /// the same folder. Any failure shows a message and clears the UI plugin and its path.
        /// </summary>
        public void ValidateAndCastFilePathToUIPlugin(string filePath)
        {
            // Only an exact directory match passes, ignoring case. For example,
            // "C:\App\Plugins\x.dll" fails against "C:\App" even though it lies beneath it.
            if (!Path.GetDirectoryName(filePath).Equals(_currentDirectoryPath, StringComparison.InvariantCultureIgnoreCase))
            {
                _messageBoxService.ShowError("The plugin is not located in the current directory.\n\nPlease move plugin files to Galsavio Communication Center installation directory and try again");

                return;
            }

            try
            {
                // Validate User Interface Plugin
                var plugin = ValidatePlugin<IUIPlugin>(filePath, ParseFileToIUIPlugin(filePath));

                if (plugin != null)
                {
                    // Anything that does not load as a ResourceDictionary is rejected as an
                    // invalid plugin, and a failed load throws into the generic catch.
                    var mergedDictionaries = Application.LoadComponent(plugin.ResourceDictionaryUri) as ResourceDictionary;

                    if (mergedDictionaries == null)
                        throw new InvalidCastException("The plugin is not a valid Galsavio Communication Center User Interface Plugin");

                    // Associated names are resolved against the application folder. FindAll never
                    // returns null, so the count alone decides.
                    List<string> filenames = plugin.FilenamesAssociatedWithPlugin.ToList().FindAll(x => !File.Exists(Path.Combine(_currentDirectoryPath, x)));

                    if (filenames != null && filenames.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();

                        filenames.ForEach(x => { sb.Append("\nFile: " + x); });

                        throw new InvalidOperationException("The plugin could not be loaded due to one or more required files is missing\n" + sb.ToString());
                    }

                    // Setting the plugin after its path also clears any earlier service plugin and
                    // service path through the UI plugin setter.
                    CurrentUIPluginPath = filePath;
                    CurrentUIPluginToInstall = plugin;

                    // UI + Service

                    if (CurrentUIPluginToInstall.IsAssociatedWithWindowsService)
                    {
                        //if the service file is missing throw exception

                        if (File.Exists(Path.Combine(Path.GetDirectoryName(filePath), CurrentUIPluginToInstall.AssociatedWindowsServiceFileName)))
                        {
                            // The licence check receives the UI plugin's path, while the service
                            // type comes from the service DLL itself.
                            var servicePlugin = ValidatePlugin<IServicePlugin>(filePath, ParseFileToIServicePlugin(Path.Combine(Path.GetDirectoryName(filePath), CurrentUIPluginToInstall.AssociatedWindowsServiceFileName)));

                            if (plugin != null)
                            {
                                // The service path is built the same way as in the existence check
                                // above, so it names a file known to exist.
                                CurrentServicePluginPath = Path.Combine(Path.GetDirectoryName(filePath), CurrentUIPluginToInstall.AssociatedWindowsServiceFileName);

                                CurrentServicePluginToInstall = servicePlugin;
                            }

                            // This should notify the UI that the Service path has been updated, and hence remove the red border
                            NotifyPropertyChanged(_currentServicePluginPathChangeArgs);
                        }
                        else
                        {
                            // Caught below, which also clears the pending UI plugin, so a
                            // service-backed plugin without its service DLL is never left
                            // half-selected.
                            throw new FileNotFoundException("Could not find the service plugin: " + CurrentUIPluginToInstall.AssociatedWindowsServiceFileName + "\n\nPlease copy the service plugin to the directory and try again");
                        }
                    }
                }
            }
            catch (TypeLoadException typeLoadEx)
            {
                // TypeLoadException comes from the attribute check when no exported type has the
                // interface or the PluginAttribute; unlike other failures it is not logged.
                _messageBoxService.ShowError("The specified plugin could not be loaded\n\n" + typeLoadEx.Message);

                CurrentUIPluginToInstall = null;
                CurrentUIPluginPath = null;
            }
            catch (Exception x)
            {
                // Other failures, such as a duplicate, an unlicensed module or missing files, are
                // logged and their own message is shown.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, x.Message, x));

                _messageBoxService.ShowError(x.Message);

                CurrentUIPluginToInstall = null;
                CurrentUIPluginPath = null;
            }

        }

        /// <summary>
        /// Starts the background refresh. If the worker is still busy, RunWorkerAsync throws and
        /// the user is asked to try again.
        /// </summary>
        public void ExecuteRefreshPluginInformationFromServer()
        {
            try
            {
                _backgroundGetPluginInformationFromServer.RunWorkerAsync();
            }
            catch (Exception)
            {
                _messageBoxService.ShowError("It was not possible to refresh the plugin information\n\nPlease try again");
            }
        }

        #region Download command

        /// <summary>
        /// Bound to the download button; assigned in SetupCommands.
        /// </summary>
        public RelayCommand DownloadCommand { get; set; }

        /// <summary>
        /// Enabled only for a selected server entry the licence covers, that is not installed and
        /// is offered for download, and only while no web call runs.
        /// </summary>
        private bool CanExecuteDownloadPluginCommand()
        {
            return SelectedPluginInformation != null
                && SelectedPluginInformation.HasLicenseToPlugin
                  && !SelectedPluginInformation.IsPluginInstalled
                  && SelectedPluginInformation.IsAvailableForDownload && !_isExecutingWebserviceCommand;
        }

        /// <summary>
        /// The busy flag is set on the UI thread so the button disables at once. A pool thread then
        /// downloads to PluginZipFile in the application folder and extracts it. The UI plugin is
        /// validated on the dispatcher, and the user is asked to install when install is possible.
        /// Every exit clears the flag and requeries commands on the dispatcher.
        /// </summary>
        private void ExecuteDownloadPluginCommand()
        {
            _isExecutingWebserviceCommand = true;

            ThreadPool.QueueUserWorkItem((x) =>
                {
                    // A fixed target name, so each download overwrites the previous archive.
                    string targetPath = Path.Combine(_currentDirectoryPath, "PluginZipFile");

                    try
                    {
                        DownloadPluginFromLicenseServer(targetPath);
                    }
                    catch (Exception e)
                    {
                        // must invoke, because all Galsavio CC plugins are refreshed when a plugin is loaded in the catch e.g. call

                        ParentWindow.InvokeIfRequired(new Action(() => { _messageBoxService.ShowError(e.Message); }), DispatcherPriority.DataBind);

                        _isExecutingWebserviceCommand = false;

                        ParentWindow.InvokeIfRequired(new Action(() => { CommandManager.InvalidateRequerySuggested(); }), DispatcherPriority.DataBind);

                        // The early return skips the second try and its finally, which is why the
                        // flag is cleared and commands requeried just above.
                        return;
                    }

                    try
                    {
                        // Extraction moves the files into the application folder and returns the
                        // UI plugin DLL's path there.
                        string filename = ExtractPluginZipFileAndGetUIPluginFilename(targetPath);

                        // must invoke, because the plugin's resources are loaded and bound properties are set
                        ParentWindow.InvokeIfRequired(new Action(() => { ValidateAndCastFilePathToUIPlugin(filename); }), DispatcherPriority.Normal);

                        // se if the user wishes to install the plugin - If so, call the install click
                        if (InstallPluginCommand.CanExecute(null))
                        {
                            // must invoke, because all Galsavio CC plugins are refreshed when a plugin is loaded in the catch e.g. call

                            ParentWindow.InvokeIfRequired(new Action(() =>
                                {
                                    // Asked on the dispatcher. Yes runs the same install path as
                                    // the Install button, including deletion of the archive.
                                    if (_messageBoxService.ShowYesNo("Plugin downloaded successfully\n\nDo you want to install the Plugin now?", CustomDialogIcons.Exclamation).Equals(CustomDialogResults.Yes))
                                    {
                                        InstallPluginCommand.Execute(null);
                                    }
                                }), DispatcherPriority.Normal);
                                    
                        }
                    }
                    catch (Exception e)
                    {
                        // must invoke, because all Galsavio CC plugins are refreshed when a plugin is loaded in the catch e.g. call

                        ParentWindow.InvokeIfRequired(new Action(() =>
                                {
                                    _messageBoxService.ShowError(e.Message);
                                }), DispatcherPriority.DataBind);
                    }
                    finally
                    {
                        // Runs after success and after extraction or validation failures alike, so
                        // the download button always re-enables.
                        _isExecutingWebserviceCommand = false;

                        ParentWindow.InvokeIfRequired(new Action(() => { CommandManager.InvalidateRequerySuggested(); }), DispatcherPriority.DataBind);
                    }
                });
        }

        /// <summary>
        /// Fetches the plugin bytes for the selected module from the licence web service through
        /// the configured proxy, then writes them to targetPath. WebException and SoapException are
        /// logged and rethrown as ArgumentException with user-facing text, and a null payload
        /// becomes InvalidOperationException. A write failure deletes the partial file before
        /// rethrowing.
        /// </summary>
        private void DownloadPluginFromLicenseServer(string targetPath)
        {
            byte[] fileByteArray = null;

            using (GalsavioLicenseServer licenseServer = new GalsavioLicenseServer())
            {
                // The proxy is assigned before any call so the download goes through it.
                licenseServer.Proxy = this.GetProxy();

                try
                {
                    // Runs on the pool thread and reads SelectedPluginInformation at that moment,
                    // so the module sent is whatever is selected when the call starts.
                    fileByteArray = licenseServer.DownloadGalsavioPlugin(this.UserActivationInfo.LicenseKey, this.UserActivationInfo.MachineID, this.SelectedPluginInformation.DecryptedModuleId);

                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Plugin Manager: Plugin file received", null));

                    // The InvalidOperationException thrown here matches neither catch clause
                    // below, so it leaves unchanged.
                    if (fileByteArray == null)
                        throw new InvalidOperationException("The plugin file could not be downloaded\n\nPlease try again or contact Galsavio Technologies A/S");
                }
                catch (System.Net.WebException webEx)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Plugin Manager: " + webEx.Message, webEx));

                    throw new ArgumentException("Could not connect to Galsavio Communication Center Plugin Service");
                }
                catch (SoapException soapEx)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Plugin Manager: " + soapEx.Message, soapEx));

                    throw new ArgumentException("An error occured while downloading plugin file\n\nPlease try again or refer to log for more information");
                }
            }

            try
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Plugin Manager: Writing plugin file to disk", null));

                // FileMode.Create truncates an existing file, so a shorter payload leaves no
                // trailing bytes from an older archive.
                using (FileStream fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Write))
                {
                    fileStream.Write(fileByteArray, 0, fileByteArray.Length);
                }

                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Plugin Manager: Plugin file stored on disk", null));
            }
            catch (Exception ex)
            {
                // If something goes wrong, delete the file just to be sure it is not corruppt
                if (File.Exists(targetPath))
                {
                    // Deletion is best effort; a failure here is ignored so the original write
                    // error is the one reported.
                    try
                    {
                        File.Delete(targetPath);
                    }
                    catch
                    {
                    }
                }

                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                throw new ArgumentException("An error occured while writing plugin file to disk\n\nPlease try again or refer to log for more information");
            }
        }

        /// <summary>
        /// Path of the last archive extracted successfully. The install command reads it to delete
        /// that archive and then empties it.
        /// </summary>
        private string ZipPluginFile { get; set; }

        /// <summary>
        /// Recreates an empty PluginDownloadFolder under the application folder, unzips the archive
        /// into it and records the archive in ZipPluginFile. It maps each extracted file to its
        /// final application-folder path, moves the files there, and returns the first mapped path
        /// whose assembly exports an IUIPlugin type. It throws when the folder cannot be prepared,
        /// unzip fails, or no UI plugin is found.
        /// </summary>
        private string ExtractPluginZipFileAndGetUIPluginFilename(string filePath)
        {
            string pluginDownloadFolder = Path.Combine(_currentDirectoryPath, "PluginDownloadFolder");

            try
            {
                // Emptying the folder first keeps files from an earlier archive out of this scan.
                if (Directory.Exists(pluginDownloadFolder))
                    Directory.Delete(pluginDownloadFolder, true);

                Directory.CreateDirectory(pluginDownloadFolder);
            }
            catch (IOException ioEx)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ioEx.Message, ioEx));

                throw new ArgumentException("It was not possible to create the plugin folder path");
            }

            try
            {
                //unzip file here
                ZipLibrary.ZipLibrary.Unzip(filePath, pluginDownloadFolder, false);

                // Recorded only after a successful unzip, so a failed extraction never schedules
                // the archive for deletion.
                ZipPluginFile = filePath;
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));

                throw new InvalidOperationException("It was not possible to unzip the file: " + filePath);
            }

            // Paths are mapped before the move because the download folder is deleted afterwards.
            // For example, PluginDownloadFolder\Foo.Plugin.dll becomes Foo.Plugin.dll in the
            // application folder.
            string[] pluginFilenames = Directory.GetFiles(pluginDownloadFolder).Select(x => Path.Combine(_currentDirectoryPath, Path.GetFileName(x))).ToArray();

            CopyAllFilesToCurrentDirectory(pluginDownloadFolder);

            //look for the UIplugin.dll file in the folder - Look for the .dll
            string UIPluginPath = FindIUIPluginInFolder(pluginFilenames);

            if (string.IsNullOrEmpty(UIPluginPath))
            {
                throw new ArgumentException("It was not possible to find the User Interface Plugin file.\n\nPlease try again");
            }
            // The returned path is always in the application folder, which
            // ValidateAndCastFilePathToUIPlugin requires.
            return Path.Combine(_currentDirectoryPath, Path.GetFileName(UIPluginPath));
        }

        /// <summary>
        /// Moves each extracted file into the application folder. A same-named destination with a
        /// different last-write time is deleted and replaced. One with the same last-write time is
        /// kept, and the extracted copy goes with the folder. Any failure becomes
        /// InvalidOperationException, and the folder is always deleted afterwards.
        /// </summary>
        private void CopyAllFilesToCurrentDirectory(string pluginDownloadFolder)
        {
            if (!Directory.Exists(pluginDownloadFolder))
                return;

            try
            {
                //copy all the files to destination DIR.
                Directory.GetFiles(pluginDownloadFolder).ToList().ForEach(x =>
                {
                    string destinationFile = Path.Combine(_currentDirectoryPath, Path.GetFileName(x));

                    bool copyFile = true;

                    if (File.Exists(destinationFile))
                    {
                        FileInfo fileInfo = new FileInfo(destinationFile);

                        // Exact DateTime equality decides. A file extracted with the same
                        // timestamp as the installed one is treated as identical and not moved.
                        if (!fileInfo.LastWriteTime.Equals(new FileInfo(x).LastWriteTime))
                        {
                            File.Delete(destinationFile);
                        }
                        else
                        {
                            copyFile = false;
                        }
                    }

                    if (copyFile)
                        File.Move(x, destinationFile);
                });

            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));

                throw new InvalidOperationException("It was not possible to copy all files to the current directory because on or more files are in use\n\nPlease restart Galsavio Communication Center and try again");
            }
            finally
            {
                try
                {
                    // Cleanup errors are swallowed so they never replace the result or the copy
                    // error.
                    DeleteAllFiles(pluginDownloadFolder);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deletes the folder recursively and turns any failure into IOException naming the folder;
        /// a missing folder is a no-op.
        /// </summary>
        private void DeleteAllFiles(string folder)
        {
            if (!Directory.Exists(folder))
                return;

            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception)
            {
                throw new IOException("It was not possible to delete the directory: " + folder);
            }
        }

        /// <summary>
        /// Returns the first path whose assembly exports an IUIPlugin type and passes the duplicate
        /// and licence checks, or null. Non-.NET files raise BadImageFormatException and assemblies
        /// without a plugin type raise TypeLoadException; both are skipped. Other exceptions, such
        /// as the duplicate or licence InvalidOperationException, end the scan and propagate. Each
        /// file up to the match is loaded into the process.
        /// </summary>
        private string FindIUIPluginInFolder(string[] pluginFiles)
        {
            bool foundUIPlugin = false;
            string fileName = null;

            pluginFiles.ToList().ForEach(x =>
            {
                try
                {
                    // Once a match is found, the remaining files are passed over without loading.
                    if (!foundUIPlugin)
                    {
                        Type type = FindExportedTypeAndValidatePlugin(x, "IUIPlugin");

                        if (type != null)
                        {
                            fileName = x;
                            foundUIPlugin = true;
                        }

                    }
                }
                catch (TypeLoadException)
                {
                }
                catch (BadImageFormatException)
                {
                }
            });

            return fileName;
        }


        #endregion

        #region Download helper codes

        /// <summary>
        /// While a service with this controller name exists, the user is asked to uninstall it
        /// through the proxy, and the check repeats. Refusing throws. A proxy error is shown and
        /// the question comes again, so the method returns only once the service no longer exists.
        /// </summary>
        private void UninstallServiceIfExistOrThrowException(string path, string serviceControllerName)
        {
            if (ServiceUtility.VerifyServiceExist(serviceControllerName))
            {
                var returnValue = _messageBoxService.ShowYesNo("It appears that the service plugin is installed\nIn order to install the new plugin you have to uninstall the installed service plugin\n\nDo you want to uninstall the service?",
                                                                                          CustomDialogIcons.StopSign);

                if (returnValue == CustomDialogResults.Yes)
                {
                    try
                    {
                        ProxySingleton.Instance.HandleUninstallServicePlugin(path, serviceControllerName);
                    }
                    catch (Exception e)
                    {
                        _messageBoxService.ShowError(e.Message);
                    }

                    // The recursion re-checks existence, so a proxy call that reports success
                    // without removing the service still prompts again.
                    UninstallServiceIfExistOrThrowException(path, serviceControllerName);
                }
                else
                {
                    throw new ArgumentException("You cannot use this plugin before uninstalling the Service Plugin");
                }
            }
        }

        /// <summary>
        /// The type always comes back non-null because the attribute check throws for a null type;
        /// Activator.CreateInstance then needs a public parameterless constructor.
        /// </summary>
        private IServicePlugin ParseFileToIServicePlugin(string filePath)
        {
            Type type = FindExportedTypeAndValidatePlugin(filePath, "IServicePlugin");

            // We can do this, because the ValidatePlugin has Type check on the interface type IUIPlugin
            IServicePlugin plugin = (IServicePlugin)Activator.CreateInstance(type);

            return plugin;
        }

        /// <summary>
        /// Same as the service variant: the type is non-null whenever the call returns, and
        /// creating it runs the plugin's constructor.
        /// </summary>
        private IUIPlugin ParseFileToIUIPlugin(string filePath)
        {
            Type type = FindExportedTypeAndValidatePlugin(filePath, "IUIPlugin");

            // We can do this, because the ValidatePlugin has Type check on the interface type IUIPlugin
            IUIPlugin plugin = (IUIPlugin)Activator.CreateInstance(type);

            return plugin;
        }

        /// <summary>
        /// Reads the first PluginAttribute declared on the type itself. It rejects the type if
        /// PluginUniqueId matches a loaded id ignoring case, or if no available entry with a
        /// licence has the same DecryptedModuleId. A null type or one without the attribute throws
        /// TypeLoadException, which callers treat as not a plugin.
        /// </summary>
        private void CheckPluginAttributeIsNotLoadedBeforeOrThrowException(Type currentPlugin)
        {
            if (currentPlugin != null)
            {
                var pluginAttrs = currentPlugin.GetCustomAttributes(typeof(PluginAttribute), false);

                if (pluginAttrs != null && pluginAttrs.Length > 0)
                {
                    PluginAttribute att = pluginAttrs[0] as PluginAttribute;

                    if (_loadedUniquePluginIds.FirstOrDefault(x => x.Equals(att.PluginUniqueId, StringComparison.InvariantCultureIgnoreCase)) != null)
                    {
                        throw new InvalidOperationException("It is not possible to add the same plugin twice\n\nThis plugin is already installed on your Galsavio Communication Center");
                    }

                    // DecryptedModuleId and ModuleId are compared with plain Equals, and the entry
                    // must also carry HasLicenseToPlugin.
                    if (_pluginLicenseHandler.AvailablePluginInformations.FirstOrDefault(x => x.DecryptedModuleId.Equals(att.ModuleId) && x.HasLicenseToPlugin) == null)
                    {
                        throw new InvalidOperationException("Your Galsavio Communication Center License does not support this plugin Module");
                    }

                    return;
                }
            }

            throw new TypeLoadException("The specified file was not recognized as a valid Galsavio Communication Center Plugin");
        }

        /// <summary>
        /// Hands the path and instance to the licence handler and returns the instance unchanged,
        /// so creation and verification fit in one expression.
        /// </summary>
        private T ValidatePlugin<T>(string filePath, T plugin) where T : IPlugin
        {
            // Throws when the licence does not cover the plugin's module or the plugin is already installed.
            _pluginLicenseHandler.VerifyCanInstallPlugin(UserActivationInfo.MachineID, UserActivationInfo.LicenseKey, filePath, plugin);

            return plugin;
        }

        /// <summary>
        /// Loads the assembly with Assembly.LoadFrom, where it stays for the life of the process.
        /// It picks the first exported type that has an interface whose name equals interfaceType;
        /// GetInterface(string) matches by name, not by the actual interface type. The attribute
        /// checks then run, so the method either returns a checked type or throws.
        /// </summary>
        private Type FindExportedTypeAndValidatePlugin(string filePath, string interfaceType)
        {
            Assembly assembly = Assembly.LoadFrom(filePath);

            //nb Had to reload the assembly so the Assemly.GetEcportedTypes() could be used - Should exists a better way to do this - It crashed if Assembly.Load(typeName)... wierd man
            Type[] exportedTypes = assembly.GetExportedTypes();

            if (exportedTypes != null)
            {
                //Validate that the plugin has not already been loaded
                var currentPlugin = exportedTypes.ToList().Find(x => x.GetInterface(interfaceType) != null);

                CheckPluginAttributeIsNotLoadedBeforeOrThrowException(currentPlugin);

                return currentPlugin;
            }

            return null;
        }

        #endregion

        #endregion

        #region Service Control

        /// <summary>
        /// Mediator sink that stops every listed service plugin through the proxy; the bool payload
        /// is not read. The first failure ends the loop and is rethrown to the sender.
        /// </summary>
        [MediatorMessageSink("StopAllPluginServices", ParameterType = typeof(bool))]
        private void StopAllPluginServicesMessageSink(bool dummy)
        {
            try
            {
                if (InstalledServicePlugins != null
                    && InstalledServicePlugins.Count > 0)
                {
                    InstalledServicePlugins.ToList().ForEach(x => ProxySingleton.Instance.HandleStartStopService(x.ServiceControllerName, false));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Enabled for a selected, error-free service record whose Windows service exists and
        /// reports Running; both ServiceUtility checks run on every requery.
        /// </summary>
        private bool CanExecuteStopServiceCommand()
        {
            return SelectedInstalledServicePlugin != null
                && !SelectedInstalledServicePlugin.HasError
                && ServiceUtility.VerifyServiceExist(SelectedInstalledServicePlugin.ServiceControllerName)
                && ServiceUtility.ServiceStatus(SelectedInstalledServicePlugin.ServiceControllerName) == ServiceControllerStatus.Running;
        }

        private void ExecuteStopServiceCommand()
        {
            try
            {
                ProxySingleton.Instance.HandleStartStopService(SelectedInstalledServicePlugin.ServiceControllerName, false);
            }
            catch (Exception e)
            {
                ServiceProvider.Resolve<IMessageBoxService>().ShowError(e.Message);
            }
        }

        /// <summary>
        /// Enabled only for a Stopped service, so a service in a pending or paused state enables
        /// neither Start nor Stop.
        /// </summary>
        private bool CanExecuteStartServiceCommand()
        {
            return SelectedInstalledServicePlugin != null
              && !SelectedInstalledServicePlugin.HasError
               && ServiceUtility.VerifyServiceExist(SelectedInstalledServicePlugin.ServiceControllerName)
               && ServiceUtility.ServiceStatus(SelectedInstalledServicePlugin.ServiceControllerName) == ServiceControllerStatus.Stopped;
        }

        private void ExecuteStartServiceCommand()
        {
            try
            {
                ProxySingleton.Instance.HandleStartStopService(SelectedInstalledServicePlugin.ServiceControllerName, true);
            }
            catch (Exception e)
            {
                ServiceProvider.Resolve<IMessageBoxService>().ShowError(e.Message);
            }
        }

        /// <summary>
        /// Refreshing the default view makes bindings re-read the records, for example their
        /// service status.
        /// </summary>
        private void ExecuteRefreshInstalledServicesCommand()
        {
            CollectionViewSource.GetDefaultView(InstalledServicePlugins).Refresh();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Walks every installed record from the licence handler. It skips records already loaded
        /// and in error, checks and starts any associated service, and re-enables records the
        /// licence now covers. Disabled or errored records are listed as they are, and records
        /// whose file is missing are disabled. Service records are listed, and UI plugins not yet
        /// loaded are loaded. A failing UI plugin is reported and the loop continues; any other
        /// exception ends the pass with one message.
        /// </summary>
        public void LoadInstalledPlugins()
        {
            try
            {
                // If the directory is not defined, return
                if (!Directory.Exists(_currentDirectoryPath))
                    return;

                // ToList takes a snapshot, so the loop does not enumerate the handler's live
                // collection.
                var pluginInformations = _pluginLicenseHandler.InstalledPlugins.ToList();

                pluginInformations.ForEach(x =>
                {
                    // First validate that the plugin have not already been loaded and are in error, and has been loaded
                    if (_loadedUniquePluginIds.Exists(y => y.Equals(x.UniquePluginGuid)) && x.HasError)
                        return;

                    // Validate first that the service plugin are available
                    if (!string.IsNullOrEmpty(x.ServiceControllerName))
                    {
                        if (!ServiceUtility.VerifyServiceExist(x.ServiceControllerName))
                        {
                            // Only UI records get the popup; a service record without its service
                            // is marked silently.
                            if (!x.IsWindowsService)
                            {                                                                    
                                // must invoke, because all Galsavio CC plugins are refreshed when a plugin is loaded in the catch e.g. call
                                ParentWindow.InvokeIfRequired(new Action(() =>
                                    {
                                        _messageBoxService.ShowInformation("The installed plugin: " + x.PluginName + " could not be loaded\n\nThe Associated Windows Service - " + x.ServiceControllerName + " is not installed");
                                    }), DispatcherPriority.DataBind);                                
                            }
                            
                            // Marked disabled and in error, so the enabled check below lists the
                            // record without loading it.
                            x.IsPluginEnabled = false;
                            x.HasError = true;                            
                            x.ErrorDescription = "The associated Windows Service : " + x.ServiceControllerName + "Is not installed";
                        }
                        else
                        {
                            // Service is installed, now validate it is running
                            try
                            {
                                // Start failures are only logged; the record goes on to the
                                // licence check and may still load.
                                ServiceUtility.StartService(x.ServiceControllerName);
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Could not start the plugin service", e));
                            }

                            // This is added in case the plugin was disabled last time the pluginmanager was loaded, then the available plugin information should be checked
                            // You need the license information also in case you are reinstalling a plugin, removed in the Db manually, and hence already has a valid
                            // license, and present in the list avaiableplugins
                            AvailablePluginInformation info;

                            // CompareTo returns a bool here and serves as the match between the
                            // installed and available records. A licensed match clears any earlier
                            // disablement, which lets a record disabled on a previous run load
                            // again.
                            if ((info = _pluginLicenseHandler.AvailablePluginInformations.FirstOrDefault(y => x.CompareTo(y) && y.HasLicenseToPlugin)) != null)
                            {
                                x.IsPluginEnabled = true;
                                x.HasError = false;
                                x.ErrorDescription = "";
                            }
                        }
                    }

                    // then validate that the plugin is not disabled
                    if (!x.IsPluginEnabled || x.HasError)
                    {
                        // Can only happen if association is removed from the database table
                        if (x.IsWindowsService)
                        {
                            // Records reach this only when disabled or in error, and they are
                            // added without loading anything.
                            InstalledServicePlugins.Add(x);
                        }
                        else
                        {
                            InstalledUIPlugins.Add(x);
                        }

                        return;
                    }

                    // A missing DLL disables the record and marks it loaded, so later passes do
                    // not retry it.
                    if (!File.Exists(x.InstallationPath))
                    {
                        DisablePluginDueToError(x,
                                               "The plugin: " + x.InstallationPath + " was not found");

                        return;
                    }

                    if (x.IsWindowsService)
                    {
                        // Service records are counted as loaded by id, so the attribute check
                        // rejects installing the same service plugin again.
                        if (!_loadedUniquePluginIds.Contains(x.UniquePluginGuid))
                        {
                            _loadedUniquePluginIds.Add(x.UniquePluginGuid);
                        }

                        if (!InstalledServicePlugins.Contains(x))
                        {
                            InstalledServicePlugins.Add(x);
                        }
                    }
                    else
                    {
                        if (!_loadedUniquePluginIds.Contains(x.UniquePluginGuid))
                        {
                            // A plugin that fails to load is reported, and the remaining plugins are still loaded
                            try
                            {
                                // LoadUIPlugin adds the id itself on success, and this guard keeps
                                // an already loaded plugin from being instantiated a second time.
                                LoadUIPlugin(x);
                            }
                            catch (Exception e)
                            {
                                ParentWindow.InvokeIfRequired(new Action(() => { _messageBoxService.ShowError(e.Message); }), DispatcherPriority.Normal);
                            }
                        }

                    }
                });
            }
            catch (Exception e)
            {
                // must invoke, because all Galsavio CC plugins are refreshed when a plugin is loaded in the catch e.g. call
                ParentWindow.InvokeIfRequired(new Action(() =>{ _messageBoxService.ShowError(e.Message); }), DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Marks the record loaded, then disables it with the message and lists it, but only if it
        /// is not already in its list; a record that is already listed keeps its current state. A
        /// null record, for example when no matching service exists, is ignored.
        /// </summary>
        private void DisablePluginDueToError(InstalledPluginInformation info, string error)
        {
            if (info == null)
                return;

            if (!_loadedUniquePluginIds.Contains(info.UniquePluginGuid))
            {
                _loadedUniquePluginIds.Add(info.UniquePluginGuid);
            }

            if (info.IsWindowsService)
            {
                if (!InstalledServicePlugins.Contains(info))
                {
                    info.DisablePlugin(error);

                    InstalledServicePlugins.Add(info);
                }
            }
            else
            {
                if (!InstalledUIPlugins.Contains(info))
                {
                    info.DisablePlugin(error);

                    InstalledUIPlugins.Add(info);
                }
            }
        }

        protected override void OnDispose()
        {

        }

        /// <summary>
        /// Finds and checks the plugin type and creates it. If the licence handler reports it
        /// installed, the instance is attached and initialized, and its view model must have a
        /// non-empty DisplayName; the plugin is then marked loaded, listed and announced. When
        /// construction throws with an inner exception, as Activator wraps constructor exceptions,
        /// the record and its linked service record are disabled and the inner message is rethrown.
        /// A plugin that is not registered is only logged.
        /// </summary>
        private void LoadUIPlugin(InstalledPluginInformation info)
        {
            Type type = FindExportedTypeAndValidatePlugin(info.InstallationPath, "IUIPlugin");

            if (type != null)
            {
                IUIPlugin plugin = null;

                try
                {
                    plugin = (IUIPlugin)Activator.CreateInstance(type);
                }
                catch (Exception e)
                {
                    if (e.InnerException != null)
                    {
                        DisablePluginDueToError(info, e.InnerException.Message);

                        // Disable the associated service plugin as well
                        if (info.IsAssociatedWithWindowsService)
                        {
                            var servicePlugin = InstalledServicePlugins.FirstOrDefault(y => info.ServiceUniquePluginGuid.Equals(y.UniquePluginGuid));

                            DisablePluginDueToError(servicePlugin, e.InnerException.Message);
                        }

                        throw new ArgumentException(e.InnerException.Message);
                    }

                    throw;
                }

                // The instance is created before the registration check, so an unregistered
                // plugin's constructor still runs.
                if (_pluginLicenseHandler.IsPluginInstalled(UserActivationInfo.MachineID, UserActivationInfo.LicenseKey, plugin))
                {
                    info.UserInterfacePlugin = plugin;

                    plugin.Initialize();

                    // The view model must be a ViewModelBase, or the cast throws into the caller's
                    // per-plugin handler. Initialize has already run by then, and the id is not
                    // recorded, so the next pass tries again.
                    if (string.IsNullOrEmpty(((ViewModelBase)plugin.ViewModel).DisplayName))
                        throw new InvalidOperationException("The display name cannot be null or empty");

                    // The id is recorded only after initialization and the display name check
                    // succeed.
                    _loadedUniquePluginIds.Add(info.UniquePluginGuid);

                    if (!InstalledUIPlugins.Contains(info))
                    {
                        InstalledUIPlugins.Add(info);
                    }

                    Mediator.NotifyColleagues<IUIPlugin>("UIPluginInstalled", plugin);

                    return;
                }

                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "It was not possible to load the plugin: " + plugin.Name + " - The plugin is not registered", null));
            }
        }

        #endregion



        #region IDataErrorInfo Members

        /// <summary>
        /// Object-level errors are never reported; validation is per property only.
        /// </summary>
        public string Error
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// WPF calls this per bound property. Only CurrentServicePluginPath is checked, and only
        /// while a service-backed UI plugin is pending. For example, with such a plugin and a null
        /// path, File.Exists(null) is false, so the message is stored and returned. Every other
        /// property gets an empty string, which means valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = string.Empty;
                // Removing first lets the Add below run without a duplicate key.
                _errors.Remove(columnName);

                switch (columnName)
                {
                    case "CurrentServicePluginPath":

                        if (CurrentUIPluginToInstall != null && CurrentUIPluginToInstall.IsAssociatedWithWindowsService)
                        {
                            if (!File.Exists(CurrentServicePluginPath))
                            {
                                result = "You need to specify the path for the Galsavio Communication Center Service Plugin";
                            }
                        }
                        break;
                }

                if (!string.IsNullOrEmpty(result))
                {
                    _errors.Add(columnName, result);
                }

                return result;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// CurrentUIPluginPath is not touched by this setter, so callers set or clear it
        /// themselves.
        /// </summary>
        public IUIPlugin CurrentUIPluginToInstall
        {
            get { return _currentUIPluginToInstall; }
            set
            {
                _currentUIPluginToInstall = value;

                // Assigned null to the service as well, because else the service property is not cleared, when the user selects the UIOnly Plugin, after service + Ui + clear        
                CurrentServicePluginToInstall = null;
                CurrentServicePluginPath = null;

                NotifyPropertyChanged(_currentUIPluginChangeArgs);
            }
        }

        public IServicePlugin CurrentServicePluginToInstall
        {
            get { return _currentServicePluginToInstall; }
            set
            {
                _currentServicePluginToInstall = value;

                NotifyPropertyChanged(_currentServicePluginChangeArgs);
            }
        }

        public string CurrentUIPluginPath
        {
            get { return _currentUIPluginPath; }
            set
            {
                _currentUIPluginPath = value;

                NotifyPropertyChanged(_currentUIPluginPathChangeArgs);
            }
        }

        /// <summary>
        /// This notification makes bound validation call the IDataErrorInfo indexer for this
        /// property again.
        /// </summary>
        public string CurrentServicePluginPath
        {
            get { return _currentServicePluginPath; }
            set
            {
                _currentServicePluginPath = value;

                NotifyPropertyChanged(_currentServicePluginPathChangeArgs);
            }
        }

        /// <summary>
        /// Read-only access to the licence handler for bindings; it may be null if its construction
        /// failed.
        /// </summary>
        public PluginLicenseHandler PluginLicenseHandler
        {
            get { return _pluginLicenseHandler; }
        }

        public DispatcherNotifiedObservableCollection<InstalledPluginInformation> InstalledUIPlugins
        {
            get { return _installedUIPlugins; }
            set { _installedUIPlugins = value; }
        }

        public DispatcherNotifiedObservableCollection<InstalledPluginInformation> InstalledServicePlugins
        {
            get { return _installedServicePlugins; }
            set
            {
                _installedServicePlugins = value;
            }
        }

        /// <summary>
        /// Changing the selection changes the download command's CanExecute and the module that a
        /// download requests.
        /// </summary>
        public AvailablePluginInformation SelectedPluginInformation
        {
            get { return _SelectedPluginInformation; }
            set
            {
                _SelectedPluginInformation = value;

                NotifyPropertyChanged(_selectedPluginInformationChangeArgs);
            }
        }

        /// <summary>
        /// The uninstall command reads this both to enable itself and throughout the uninstall
        /// steps.
        /// </summary>
        public InstalledPluginInformation SelectedInstalledUIPlugin
        {
            get { return _selectedInstalledUIPlugin; }
            set
            {
                _selectedInstalledUIPlugin = value;
                NotifyPropertyChanged(_selectedInstalledPluginChangeArgs);
            }
        }

        /// <summary>
        /// Start and Stop enable themselves from this record's error flag and its service status.
        /// </summary>
        public InstalledPluginInformation SelectedInstalledServicePlugin
        {
            get { return _selectedInstalledServicePlugin; }
            set
            {
                _selectedInstalledServicePlugin = value;
                NotifyPropertyChanged(_selectedInstalledServicePluginChangeArgs);
            }
        }




        #endregion

        #region Relay Commands

        /// <summary>
        /// All command properties are assigned once in SetupCommands during construction.
        /// </summary>
        public RelayCommand BrowseForPluginPathCommand { get; set; }
        public RelayCommand InstallPluginCommand { get; set; }
        public RelayCommand UninstallPluginCommand { get; set; }
        public RelayCommand RefreshAvailableGalsavioStandardPluginsCommand { get; set; }
        public RelayCommand ClearCommand { get; set; }
        public RelayCommand StartServiceCommand { get; set; }
        public RelayCommand StopServiceCommand { get; set; }
        public RelayCommand RefreshInstalledServicesCommand { get; set; }

        #endregion
    }
}
