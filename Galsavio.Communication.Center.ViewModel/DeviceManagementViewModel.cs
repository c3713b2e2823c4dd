/*
 * Drives a WPF page that finds a docked Windows CE or Windows Mobile device over RAPI, works out
 * its model, platform and install folder from the device registry, and pushes a CAB package onto
 * it. The search command registers this view model with RAPIWrapper. Its callbacks (answer,
 * active, connected, disconnected, bytes transferred) then move the page through its states.
 * Deployment runs on a thread-pool worker: it may uninstall an older client, fetch and install
 * runtime cabs for some models, copy the package and run wceload on it, then set the device clock,
 * write a license file and start the app. Private flags such as _isSearching, _isConnected and
 * _isDeploying gate the commands, so changes to them are followed by a CommandManager requery.
 * Cancelling or leaving the page restores the direct connection if the search shut it down.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using Galsavio.Communication.Center.Core.PropertyObserver;
using System.Globalization;
using System.Threading;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using OpenNETCF.Desktop.Communication;
using DCC_Validation;
using DCC_SerialEngine;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.Core.Threading;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.ExtensionMethod;
using Galsavio.Communication.Center.License;
using Galsavio.Communication.Center.ViewModels;
using Galsavio.Communication.Center.Communication;
using Galsavio.Communication.Center.Core.GalsavioLicenseServer;
using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.Proxy;
using System.Reflection;
using System.ServiceProcess;
using Galsavio.Communication.Center.Core.ViewModels.Bases;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Communication.CommunicationHandler;

namespace Galsavio.Communication.Center.ViewModel
{
    public sealed class DeviceManagementViewModel : PageViewModel, INavigateableHelper, IRapiInterface
    {
        #region Fields

        /// <summary>
        /// License row picked in the licenses list; ReplaceLicenseCommand is enabled only while
        /// this is non-null.
        /// </summary>
        private ClientLicenseObject _selectedLicense;
        /// <summary>
        /// RAPI session taken from RAPIWrapper in InitializeRapi and left null when that fails;
        /// every device call in this class goes through it.
        /// </summary>
        private RAPI _remoteAPI;
        private string _deploymentStatus;
        private decimal _progress;
        private bool _isConnected;
        private string _selectedDeviceType;
        private string _installationPackagePath;
        private bool _isSearching;
        private string _deviceModel;
        private string _devicePlatform;
        /// <summary>
        /// Upper bound for Progress. It is 100 for percent-style steps and becomes a byte count
        /// while a file is copied or downloaded, so Progress can carry raw byte numbers. The
        /// finally blocks in HandleDeployment put it back to 100.
        /// </summary>
        private long _maximumProgressValue;
        /// <summary>
        /// True while an uninstall or copy runs. It blocks leaving the page, browsing, cancelling
        /// and a second deploy, and it makes a disconnect count as happening mid-operation.
        /// </summary>
        private bool _isDeploying;
        /// <summary>
        /// Set when the search shut down the USB direct connection, so that exit and cancel try to
        /// bring it back. Only a successful restore in ExecuteCancelDeployCommand clears it, so a
        /// failed restore is tried again later.
        /// </summary>
        private bool _hasDisposedDirectConnection;
        private bool _isProgressBarVisible;
        private bool _isFilesizeVisible;
        private bool _autoStartApplication;
        private bool _updateDeviceTime;
        /// <summary>
        /// Device folder the client is installed into, chosen per model in
        /// CastDeviceModelToKnownName. Every value assigned there ends with a backslash, which
        /// GetExefilesInPath and HandleAutoStartApplication rely on when they append a pattern or
        /// file name directly.
        /// </summary>
        private string _backupPath;
        /// <summary>
        /// Set by OnRAPIDisconnected when the device drops while _isDeploying is true. The closing
        /// "install on another device?" prompt is then skipped and the page cancels instead.
        /// </summary>
        private bool _isDisconnectedWhileInProgress;
        /// <summary>
        /// When true, OnRAPIBytesTransfered ignores transfer events. It starts false; copies that
        /// should drive the bar clear it just before the copy and set it again right after.
        /// </summary>
        private bool _suppressEvents;
        private IMessageBoxService _messageBoxService;
        /// <summary>
        /// Set in OnRAPIAnswer and cleared in OnRAPIConnected's finally block, so the page cannot
        /// be left while a connection is half made.
        /// </summary>
        private bool _cannotExitViewFlag;
        private bool _hasSubscribedEvents;
        /// <summary>
        /// Helper for the download in progress. A new one is created for each cab, and
        /// HandleDeployment polls its IsCompleted flag.
        /// </summary>
        private DownloadHelper _download;

        /// <summary>
        /// Built once when the type initializes and reused by every setter below, so each
        /// notification passes the same args object for a given property.
        /// </summary>
        private static PropertyChangedEventArgs _deploymentStatusChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.DeploymentStatus);
        private static PropertyChangedEventArgs _selectedLicenseChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.SelectedLicense);
        private static PropertyChangedEventArgs _progressChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.Progress);
        private static PropertyChangedEventArgs _maximumProgressValueChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.MaximumProgressValue);
        private static PropertyChangedEventArgs _selectedDeviceTypeChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.SelectedDeviceType);
        private static PropertyChangedEventArgs _installationPackagePathChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.InstallationPackagePath);
        private static PropertyChangedEventArgs _deviceModelChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.DeviceModel);
        private static PropertyChangedEventArgs _devicePlatformChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.DevicePlatform);
        private static PropertyChangedEventArgs _isFilesizeVisibleChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.IsFilesizeVisible);
        private static PropertyChangedEventArgs _isProgressbarVisibleChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.IsProgressbarVisible);
        private static PropertyChangedEventArgs _autoStartApplicationChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.AutoStartApplication);
        private static PropertyChangedEventArgs _updateDeviceTimeChangeArgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.UpdateDeviceTime);
        /// <summary>
        /// Raised by hand after every assignment, because InstallationPackageSize is an
        /// auto-property that sends no notification of its own.
        /// </summary>
        private static PropertyChangedEventArgs _installationPackageSizeChangeARgs = ObservableHelper.CreateArgs<DeviceManagementViewModel>(x => x.InstallationPackageSize);

        #endregion

        #region Constructor

        public DeviceManagementViewModel()
        {
            // Resolved once and used for every dialog, including the ones marshalled onto
            // ParentWindow from the deployment worker.
            _messageBoxService = ServiceProvider.Resolve<IMessageBoxService>();
            // Starts in percent mode with both post-install options switched on; Reset restores
            // these same defaults after each disconnect.
            MaximumProgressValue = 100;
            DisplayName = "Device Management";
            AutoStartApplication = true;
            UpdateDeviceTime = true;
            Licenses = new DispatcherNotifiedObservableCollection<ClientLicenseObject>();
            // The CanExecute predicates read private flags rather than notifying properties. That
            // is why the code calls CommandManager.InvalidateRequerySuggested after changing those
            // flags: without it, buttons keep their old enabled state.
            ReplaceLicenseCommand = new RelayCommand(x => ExecuteReplaceLicenseCommand(), x => SelectedLicense != null);
            DeployInstallationCommand = new RelayCommand(x => ExecuteDeployInstallationCommand(), x => CanExecuteDeployInstallation());
            CancelDeployCommand = new RelayCommand(x => ExecuteCancelDeployCommand(), x => CanExecuteCancelDeployCommand());
            BrowseInstallationFileCommand = new RelayCommand(x => ExecuteBrowseInstallationFileCommand(), x => CanExecuteBrowseInstallationFileCommand());
            SearchForDeviceCommand = new RelayCommand(x => ExecuteSearchForDeviceCommand(), x => CanExecuteSearchForDevice());
            ResetCommand = new RelayCommand(x => ExecuteResetCommand());
        }

        #endregion

        #region ViewModelBase members

        /// <summary>
        /// Asked before navigating away. It refuses during deployment or while a connection is half
        /// made. If the search shut down the direct connection, it tears down the RAPI client and
        /// tries to start the direct connection again. A failed restart only shows an error and
        /// still lets the page go; an exception from the teardown asks the user whether to leave
        /// anyway.
        /// </summary>
        public bool CanExitCurrentView
        {
            get
            {
                // Both flags mean a device operation is in flight, so leaving is refused outright
                // with an error dialog.
                if (_isDeploying || _cannotExitViewFlag)
                {
                    _messageBoxService.ShowError("It is not possible to interrupt the current operation while deploying installation package to device.");
                    return false;
                }

                if (_hasDisposedDirectConnection)
                {
                    try
                    {
                        // Unregisters from RAPIWrapper and resets the page before the direct
                        // connection is started again. Both cannot be active together, as the
                        // prompt in ExecuteSearchForDeviceCommand states.
                        DisposeUSBConnection();
                        try
                        {
                            ConnectionStateHandler.Instance.SetCommunication();
                        }
                        catch
                        {
                            _messageBoxService.ShowError("It was not possible to initialize the Direct Connection");
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));

                        if (_messageBoxService.ShowYesNo("It was not possible to set the communication back to Direct Connection.\n\nWould you like to leave this page anyway?", CustomDialogIcons.Warning) == CustomDialogResults.Yes)
                        {
                            return true;
                        }

                        return false;
                    }
                }

                return true;
            }
        }

        #endregion

        #region Command impl

        /// <summary>
        /// Clears only the package choice and the bar. The setter of InstallationPackagePath also
        /// hides the file size; device state and connection flags are untouched.
        /// </summary>
        private void ExecuteResetCommand()
        {
            InstallationPackagePath = null;
            Progress = 0;
        }

        /// <summary>
        /// Lets the user pick a .CAB file, starting at C:\. On OK it stores the path and the local
        /// file size, and it offers an immediate deploy when a device is already connected.
        /// </summary>
        private void ExecuteBrowseInstallationFileCommand()
        {
            IOpenFileService service = ServiceProvider.Resolve<IOpenFileService>();
            service.Filter = "CAB Files (*.CAB)|*.CAB";
            service.InitialDirectory = "C:\\";
            service.Title = "Select installation package...";

            bool? result = service.ShowDialog();
            if (result.HasValue && result.Value)
            {
                InstallationPackagePath = service.FileName;
                // Size is read from the local file now. HandleDeployment takes a snapshot of it,
                // because the dependency step overwrites this property with each cab's length.
                InstallationPackageSize = new FileInfo(service.FileName).Length;
                NotifyPropertyChanged(_installationPackageSizeChangeARgs);
                // Calls the deploy method directly, so the DeployInstallationCommand predicate is
                // not consulted here. Browsing itself is disabled while _isDeploying is true.
                if (_isConnected && _messageBoxService.ShowYesNo("Would you like to deploy and install the package now?", CustomDialogIcons.Warning) == CustomDialogResults.Yes)
                {
                    ExecuteDeployInstallationCommand();
                }
            }
        }

        /// <summary>
        /// Starts looking for a device. It first checks that the desktop sync software is present
        /// and, if needed, shuts down an active USB direct connection with the user's consent. It
        /// then registers for RAPI callbacks and either identifies an already-docked device at once
        /// or waits for one to be docked. Any unexpected failure is logged, shown and followed by a
        /// full cancel.
        /// </summary>
        private void ExecuteSearchForDeviceCommand()
        {
            try
            {
                if (!ServerInformation.IsActiveSyncInstalled)
                {
                    _messageBoxService.ShowError("This is not possible when Microsoft ActiveSync / Windows Mobile Device Center is not installed.\n\nPlease verify that Microsoft ActiveSync / Windows Mobile Device Center is installed, else Reinstall.");
                    return;
                }

                // A RAPI search cannot run alongside the USB direct connection. Declining the
                // prompt returns before any state changes; agreeing disposes the handler and
                // records that fact so exit and cancel can restore it.
                if (ServerConfiguration.CommunicationType == "USB" && ConnectionStateHandler.Instance.HasInitializedConnectionHandler)
                {
                    if (_messageBoxService.ShowYesNo("Galsavio Communication Center cannot search for devices while Direct Connection is active.\n\nWould you like shutdown Direct Connection and continue?", CustomDialogIcons.Warning) == CustomDialogResults.No)
                    {
                        return;
                    }
                    try
                    {
                        ConnectionStateHandler.Instance.Dispose();
                        _hasDisposedDirectConnection = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                        _messageBoxService.ShowError("It was not possible to shutdown the connection.\n\n" + ex.Message);
                        return;
                    }
                }
                DeploymentStatus = "Starting... Please wait.";
                // Disables the search command and enables Cancel; the requery on the next line
                // makes the buttons reflect this.
                _isSearching = true;
                CommandManager.InvalidateRequerySuggested();

                // When initialization fails, _remoteAPI is left null, so the DevicePresent read
                // below throws and the outer catch cancels the search.
                InitializeRapi();

                // With a device already docked, an open connection is identified at once through
                // OnRAPIConnected. Otherwise Connect(false) is called and the RAPIWrapper
                // callbacks announce the connection later. A RAPIException from Connect cancels
                // everything.
                if (_remoteAPI.DevicePresent)
                {
                    if (_remoteAPI.Connected)
                    {
                        OnRAPIConnected();
                    }
                    else
                    {
                        try
                        {
                            _remoteAPI.Connect(false);
                        }
                        catch (RAPIException ex)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                            ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to connect to the device.\n\nPlease reconnect device and try again"));
                            ExecuteCancelDeployCommand();
                            return;
                        }
                    }
                    return;
                }
                // No device is docked yet, so the page waits. Once a device appears, the
                // RAPIWrapper callbacks on this instance take over.
                Progress = 0;
                DeploymentStatus = "Searching for the device. Please dock the device now in order to be discovered.";
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to instantiate search operation"));
                ExecuteCancelDeployCommand();
            }
        }

        /// <summary>
        /// Runs on the UI thread through ParentWindow.InvokeIfRequired. Registering this instance
        /// is what routes the IRapiInterface callbacks here. On failure it clears _remoteAPI and
        /// _isSearching and unregisters, so search can be started again.
        /// </summary>
        private void InitializeRapi()
        {
            ParentWindow.InvokeIfRequired(new Action(() =>
            {
                try
                {
                    _remoteAPI = RAPIWrapper.Instance.RemoteAPI;
                    RAPIWrapper.Instance.RegiterClient(this);
                }
                catch (Exception ex)
                {
                    _remoteAPI = null;
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    _messageBoxService.ShowError("It was not possible to instantiate search operation.\n\n" + ex.Message);
                    _isSearching = false;
                    RAPIWrapper.Instance.UnRegiterClient(this);
                }
            }));

            }

        /// <summary>
        /// Deploy entry point. The device check and the uninstall prompt run on the calling thread.
        /// The rest is queued to a thread-pool worker, because the waits below can last minutes.
        /// result stays No unless the install folder exists on the device and the user agrees to
        /// remove it.
        /// </summary>
        private void ExecuteDeployInstallationCommand()
        {
            _isDisconnectedWhileInProgress = false;
            Progress = 0;
            DeploymentStatus = "Initializing deployment on device.";

            CustomDialogResults result = CustomDialogResults.No;
            try
            {
                // An existing install folder on the device is taken as the sign that the client is
                // already installed.
                if (_remoteAPI.DeviceFileExists(_backupPath))
                {
                    result = _messageBoxService.ShowYesNo("It appears that Galsavio Communication Client is already installed on the device.\n\nWould you like to uninstall this from the device?", CustomDialogIcons.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _messageBoxService.ShowError("It was not possible to communicate with the device.\n\nPlease try again");
                ExecuteCancelDeployCommand();
                return;
            }
            // Worker thread: an optional uninstall, then HandleDeployment. A failed uninstall
            // stops here with a retry hint; a declined or skipped uninstall goes straight on to
            // deployment.
            ThreadPool.QueueUserWorkItem(x =>
                {
                    if (result == CustomDialogResults.Yes && !UninstallGalsavioClientOnDevice())
                    {
                        DeploymentStatus = "Press 'Deploy Installation' to try again.";
                        Progress = 0;
                        _isDeploying = false;
                        // The requery is marshalled to the UI thread, because button state must
                        // follow the cleared _isDeploying flag.
                        Galsavio.Communication.Center.Core.ExtensionMethod.ExtensionMethods.InvokeIfRequired(ParentWindow,
                                                                                                          () =>
                                                                                                          CommandManager
                                                                                                              .
                                                                                                              InvalidateRequerySuggested
                                                                                                              ());
                        return;
                    }

                    Progress = 0;
                    DeploymentStatus = "Deploying installation package on device.";
                    HandleDeployment();
                });
        }

        /// <summary>
        /// Removes an earlier client install. It ends the running client, deletes its shortcuts and
        /// helper dll, then removes the install folder recursively, moving Progress through 10, 20,
        /// 30, 50 and 100. Any exception shows an error and returns false. The finally block clears
        /// _isDeploying even on success; HandleDeployment sets it again when it copies.
        /// </summary>
        private bool UninstallGalsavioClientOnDevice()
        {
            try
            {
                _isDeploying = true;
                DeploymentStatus = "Killing Galsavio Client on device.";
                KillRunningGalsavioClient();

                DeploymentStatus = "Uninstalling Galsavio Communication Client on device.";
                // Shortcut names come from the client's main exe, so the link deletions below run
                // only when exactly one candidate exe remains. When none is found, the list is
                // null and only the dll and the folder are removed.
                List<FileInformation> exefiles = GetExefilesInPath(_backupPath);

                Progress = 10;
                if (exefiles != null && exefiles.Count == 1)
                {
                    string appName = Path.GetFileNameWithoutExtension(exefiles[0].FileName);
                    // Startup and start-menu link locations differ by platform. Two specific model
                    // strings also keep a link in \Windows\StartUp.
                    if (DevicePlatform == "Windows Mobile")
                    {
                        DeleteFileIfExist(Path.Combine(_remoteAPI.GetDeviceSystemFolderPath(SystemFolders.DeviceStartup) , appName + ".lnk"));
                        DeleteFileIfExist(Path.Combine("\\Windows\\Start Menu\\Programs", appName + ".lnk"));
                    }
                    else
                    {
                        DeleteFileIfExist(Path.Combine(_remoteAPI.GetDeviceSystemFolderPath(SystemFolders.CurrentUserStartup), appName + ".lnk"));

                        if (DeviceModel == "Honeywell - Dolphin 6100" || DeviceModel == "Opticon H32")
                        {
                            DeleteFileIfExist(Path.Combine("\\Windows\\StartUp", appName + ".lnk"));
                        }
                    }

                    Progress = 20;
                    // Removes a Startup link beside the install folder's parent. For a _backupPath
                    // of \Application\X\ the parent name is Application, so this deletes
                    // \Application\Startup\<app>.lnk.
                    DeleteFileIfExist(Path.Combine(Path.Combine("\\" + new DirectoryInfo(_backupPath).Parent.Name, "Startup"), appName + ".lnk"));

                    Progress = 30;
                }

                DeleteFileIfExist(Path.Combine(_remoteAPI.GetDeviceSystemFolderPath(SystemFolders.Windows), "DCC_HelperFile.dll"));

                Progress = 50;

                // Recursive removal of the whole install folder, after the shortcuts and dll so
                // those steps can still find their files.
                _remoteAPI.RemoveDeviceDirectory(_backupPath, true);
                Progress = 100;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to delete the Galsavio Communication Client from the device.\n\nPlease verify that the device is connected and the application is not running on the device."));
                return false;
            }
            finally
            {
                _isDeploying = false;
            }
        }

        /// <summary>
        /// Deletes only after an existence check, so an optional shortcut or file that is absent is
        /// skipped without an error.
        /// </summary>
        private void DeleteFileIfExist(string path)
        {
            if (_remoteAPI.DeviceFileExists(path))
            {
                _remoteAPI.DeleteDeviceFile(path);
            }
        }

        /// <summary>
        /// Runs on the deployment worker. For four model strings it first makes sure the runtime
        /// cabs are cached locally, downloading them when missing, and installs any that the device
        /// registry lacks. A failure there returns before the main package is touched. It then
        /// copies the chosen package to a model-specific folder and runs wceload on it. When time
        /// update or auto-start is on, it waits for the install and runs the post-install steps
        /// before the closing prompt.
        /// </summary>
        private void HandleDeployment()
        {
            // Snapshot of the user's package size. The dependency step overwrites
            // InstallationPackageSize with each cab's length, and this value is restored before
            // the main copy.
            long filesize = InstallationPackageSize;

            #region For Motorola Devices Dot Net Framework Task

            if (DeviceModel == "Motorola MC3000" || DeviceModel == "Motorola MC2180" || DeviceModel == "Motorola MC67" || DeviceModel == "Motorola MC32N0")
            {
                // Local cache: one resources folder under the application base directory with a
                // subfolder per model string; the SDK cab is stored per model.
                string motorolaResourcesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MotorolaResources");
                string folderPath = Path.Combine(motorolaResourcesPath, DeviceModel);
                string url = string.Format("http://download.vendor.example/Download/DCC/MotorolaDependencies/{0}/symbol.all.arm.cab", DeviceModel);

                try
                {
                    if (!Directory.Exists(motorolaResourcesPath))
                    {
                        Directory.CreateDirectory(motorolaResourcesPath);
                    }

                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    string symbolcab = Path.Combine(folderPath, "symbol.all.arm.cab");
                    // A zero-length file counts as missing, so an empty leftover from an earlier
                    // attempt is fetched again.
                    if (!File.Exists(symbolcab) || new FileInfo(symbolcab).Length == 0)
                    {
                        DeploymentStatus = "Downloading Symbol SDK for device...";
                        _download = new DownloadHelper(url, Path.Combine(folderPath, "symbol.all.arm.cab"));
                        _download.OnProgressChanged += _download_OnProgressChanged;
                        _download.OnDownloadCompleted += _download_OnDownloadCompleted;
                        _download.StartDownload();
                        // Holds the worker until the helper sets IsCompleted. Progress and errors
                        // arrive meanwhile through the two handlers wired above.
                        do
                        {
                        } while (!_download.IsCompleted);

                        if (_download.IsCompleted)
                        {
                            // Step 2 selects the SDK branch of HandleInstallAfterDownload, which
                            // installs only if the device registry lacks the SDK.
                            HandleInstallAfterDownload(_download.SaveFilePath, 2);
                        }
                    }

                    // The runtime cabs live in the shared resources folder, not in the per-model
                    // subfolder used for the SDK cab.
                    string motorolaNetFrameWorkCabForCE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "\\MotorolaResources", "NETCFv2.wce5.armv4i.cab");
                    // Windows Mobile devices use the wm runtime cab, and only its absence triggers
                    // a fetch. Other platforms take the else branch, where an empty CE cab also
                    // counts as missing.
                    if (DevicePlatform == "Windows Mobile" && !File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "\\MotorolaResources", "NETCFv2.wm.armv4i.cab")))
                    {
                        DeploymentStatus = "Downloading Compact Framework for device...";
                        _download = new DownloadHelper("http://download.vendor.example/Download/DCC/MotorolaDependencies/NETCFv2.wm.armv4i.cab", Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MotorolaResources"), "NETCFv2.wm.armv4i.cab"));
                        _download.OnProgressChanged += _download_OnProgressChanged;
                        _download.OnDownloadCompleted += _download_OnDownloadCompleted;
                        _download.StartDownload();
                        do
                        {
                        } while (!_download.IsCompleted);

                        if (_download.IsCompleted)
                        {
                            HandleInstallAfterDownload(_download.SaveFilePath, 1);
                        }
                    }
                    else if (!File.Exists(motorolaNetFrameWorkCabForCE) || new FileInfo(motorolaNetFrameWorkCabForCE).Length == 0)
                    {
                        // One model string never gets the CE runtime cab; the registry check for
                        // the runtime is skipped for that model further down as well.
                        if (DeviceModel != "Motorola MC32N0")
                        {
                            DeploymentStatus = "Downloading Compact Framework for device...";
                            _download = new DownloadHelper("http://download.vendor.example/Download/DCC/MotorolaDependencies/NETCFv2.wce5.armv4i.cab", Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MotorolaResources"), "NETCFv2.wce5.armv4i.cab"));
                            _download.OnProgressChanged += _download_OnProgressChanged;
                            _download.OnDownloadCompleted += _download_OnDownloadCompleted;
                            _download.StartDownload();
                            do
                            {
                            } while (!_download.IsCompleted);

                            if (_download.IsCompleted)
                            {
                                HandleInstallAfterDownload(_download.SaveFilePath, 1);
                            }
                        }
                    }
                    // The install phase runs when the needed cabs are on disk: the CE runtime cab,
                    // or the wm runtime cab plus the SDK cab, or the SDK cab alone for the model
                    // that skips the runtime.
                    if (File.Exists(motorolaNetFrameWorkCabForCE) || ((File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "\\MotorolaResources", "NETCFv2.wm.armv4i.cab")) && File.Exists(symbolcab)) || (File.Exists(symbolcab) && DeviceModel == "Motorola MC32N0")))
                    {
                        DeploymentStatus = "Checking if .Net Framework and Symbol SDK is installed on device";
                        // CERegistry reads the connected device's registry. A non-null key means
                        // the runtime or SDK is already installed there, and that cab is then not
                        // copied.
                        var regKeyDotNetFramework = CERegistry.LocalMachine.OpenSubKey("\\SOFTWARE\\Microsoft\\.NETCompactFramework\\Installer\\Assemblies\\3rdParty\\Microsoft .NET CF 2.0.GAC");
                        var regKeyDotNetSymbolSdk = CERegistry.LocalMachine.OpenSubKey("\\SOFTWARE\\Microsoft\\.NETCompactFramework\\Installer\\Assemblies\\3rdParty\\Symbol Managed Class Libraries 2.7.GAC");

                        // The SDK is accepted under either of two registration keys; only when
                        // both are missing is it installed.
                        if (regKeyDotNetSymbolSdk == null)
                        {
                            regKeyDotNetSymbolSdk = CERegistry.LocalMachine.OpenSubKey("\\SOFTWARE\\Microsoft\\.NETCompactFramework\\Installer\\Assemblies\\Reference\\Symbol, Version=2.8.0.0, Culture=neutral, PublicKeyToken=68EC8DB391F150CA");
                        }

                        if (regKeyDotNetFramework == null && DeviceModel != "Motorola MC32N0")
                        {
                            DeploymentStatus = ".Net Framework is not installed";

                            FileInfo dotnetInfo;
                            if (DevicePlatform == "Windows Mobile")
                            {
                                dotnetInfo = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "\\MotorolaResources", "NETCFv2.wm.armv4i.cab"));
                            }
                            else
                            {
                                dotnetInfo = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "\\MotorolaResources", "NETCFv2.wce5.armv4i.cab"));
                            }

                            // _isDeploying disables the commands during the copy. The requery at
                            // Send priority updates the buttons before the copy begins.
                            _isDeploying = true;
                            Galsavio.Communication.Center.Core.ExtensionMethod.ExtensionMethods.InvokeIfRequired(ParentWindow, () => CommandManager.InvalidateRequerySuggested(), DispatcherPriority.Send);
                            // Progress now counts bytes: the maximum is the cab length, and
                            // OnRAPIBytesTransfered sets Progress to the bytes sent. For example,
                            // a 2,000,000-byte cab at 500,000 bytes sent shows a quarter-full bar.
                            MaximumProgressValue = dotnetInfo.Length;
                            InstallationPackageSize = dotnetInfo.Length;
                            NotifyPropertyChanged(_installationPackageSizeChangeARgs);
                            DeploymentStatus = "Deploying installation package on device complete for .Net Framework";
                            // Transfer events are enabled only for the duration of this copy and
                            // suppressed again as soon as it returns.
                            _suppressEvents = false;
                            _remoteAPI.CopyFileToDevice(dotnetInfo.FullName, "\\" + dotnetInfo.Name, true);
                            _suppressEvents = true;
                            _isDeploying = false;

                            if (DevicePlatform == "Windows Mobile")
                            {
                                // The wceload switches differ by platform: /silent on Windows
                                // Mobile, /noaskdesk /nodelete elsewhere. The cab sits in the
                                // device root, where the copy above put it.
                                _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /silent \"" + "\\" + dotnetInfo.Name + "\"");
                            }
                            else
                            {
                                _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /noaskdesk /nodelete \"" + "\\" + dotnetInfo.Name + "\"");
                            }
                            DeploymentStatus = "Waiting for installation to complete. This may take a while.";
                            // Blocks until the cab disappears from the device root or about ten
                            // minutes pass.
                            WaitForInstallCompleted(dotnetInfo.Name);
                        }

                        if (regKeyDotNetSymbolSdk == null)
                        {
                            DeploymentStatus = "Symbol SDK is not installed";

                            var symbolInfo = new FileInfo(symbolcab);
                            _isDeploying = true;
                            Galsavio.Communication.Center.Core.ExtensionMethod.ExtensionMethods.InvokeIfRequired(ParentWindow, () => CommandManager.InvalidateRequerySuggested(), DispatcherPriority.Send);
                            MaximumProgressValue = symbolInfo.Length;
                            InstallationPackageSize = symbolInfo.Length;
                            NotifyPropertyChanged(_installationPackageSizeChangeARgs);
                            DeploymentStatus = "Deploying installation package on device complete for Symbol SDK";
                            _suppressEvents = false;
                            _remoteAPI.CopyFileToDevice(symbolInfo.FullName, "\\" + symbolInfo.Name, true);
                            _suppressEvents = true;

                            // For one model string _isDeploying stays set after the SDK copy. For
                            // two model strings a 2.5-second pause comes before the installer is
                            // started.
                            if (DeviceModel != "Motorola MC67")
                            {
                                _isDeploying = false;
                            }

                            if (DeviceModel == "Motorola MC67" || DeviceModel == "Motorola MC319Z")
                            {
                                Thread.Sleep(2500);
                            }

                            if (DevicePlatform == "Windows Mobile")
                            {
                                _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /silent \"" + "\\" + symbolInfo.Name + "\"");
                            }
                            else
                            {
                                _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /noaskdesk /nodelete \"" + "\\" + symbolInfo.Name + "\"");
                            }
                            DeploymentStatus = "Waiting for installation to complete. This may take a while.";
                            WaitForInstallCompleted(symbolInfo.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the dependency step aborts the whole deployment, including
                    // the main package. It clears _isDeploying, shows the error with a requery,
                    // and resets the bar.
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    _isDeploying = false;
                    ParentWindow.InvokeIfRequired(() =>
                        {
                            _messageBoxService.ShowError("It was not possible to deploy the installation package on the device\n\nPlease try again");
                            CommandManager.InvalidateRequerySuggested();
                        },
                        DispatcherPriority.Normal);
                    Progress = 0;
                    return;
                }
                finally
                {
                    // Runs on the early return too, so percent mode is restored before the main
                    // package section or the exit.
                    MaximumProgressValue = 100;
                }
            }

            #endregion

            #region Normal Device

            try
            {
                // Only model names containing the substring tested in
                // CreateDirectoryOnDeviceIfNotExist get a \Backup folder made here; other models
                // are unaffected.
                CreateDirectoryOnDeviceIfNotExist();

                _isDeploying = true;
                Galsavio.Communication.Center.Core.ExtensionMethod.ExtensionMethods.InvokeIfRequired(ParentWindow, () => CommandManager.InvalidateRequerySuggested(), DispatcherPriority.Send);
                // Restores the user's package size from the snapshot, because the dependency step
                // may have replaced it with a cab length.
                InstallationPackageSize = filesize;
                MaximumProgressValue = InstallationPackageSize;
                NotifyPropertyChanged(_installationPackageSizeChangeARgs);
                string filename = Path.GetFileName(InstallationPackagePath);
                // Transfer events drive the bar in bytes against the package size for this copy
                // only; they are suppressed again right after it.
                _suppressEvents = false;

                //CopyFiles
                if (DeviceModel == "Motorola MC3000")
                {
                    // Three model strings store the package in a model-specific folder; all others
                    // use the device root. The wceload call and the wait below must use the same
                    // folder, or the wait never sees the file vanish.
                    _remoteAPI.CopyFileToDevice(InstallationPackagePath, "\\Storage Card\\" + filename, true);
                }
                else if (DeviceModel == "Motorola MC2180")
                {
                    _remoteAPI.CopyFileToDevice(InstallationPackagePath, "\\Application\\" + filename, true);
                }
                else if (DeviceModel == "Datalogic SkorpioX4")
                {
                    _remoteAPI.CopyFileToDevice(InstallationPackagePath, "\\Flashdisk\\" + filename, true);
                }
                else
                {
                    _remoteAPI.CopyFileToDevice(InstallationPackagePath, "\\" + filename, true);
                }
                _suppressEvents = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _isDeploying = false;
                ParentWindow.InvokeIfRequired(() =>
                    {
                        _messageBoxService.ShowError("It was not possible to deploy the installation package on the device\n\nPlease try again");
                        CommandManager.InvalidateRequerySuggested();
                    },
                    DispatcherPriority.Normal);
                Progress = 0;
                return;
            }
            finally
            {
                MaximumProgressValue = 100;
            }

            // Setting 100 and then 0 leaves the bar hidden, because IsProgressbarVisible follows
            // Progress being above 0.
            Progress = 100;
            DeploymentStatus = "Deploying installation package on device complete.";
            Progress = 0;
            DeploymentStatus = "Installing installation package on device.";
            try
            {
                // Windows Mobile devices use /silent and one of them first runs the security
                // helper. The other branches use /noaskdesk with the folder chosen for the copy,
                // and one CE model also runs the security helper first.
                if (DevicePlatform == "Windows Mobile")
                {
                    if (DeviceModel == "Pidion Device")
                    {
                        SetSecuritySettings();
                    }

                    _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /silent \"" + "\\" + Path.GetFileName(InstallationPackagePath) + "\"");
                }
                else if (DeviceModel == "Motorola MC3000")
                {
                    _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /noaskdesk \"" + "\\Storage Card\\" + Path.GetFileName(InstallationPackagePath) + "\"");
                }
                else if (DeviceModel == "Motorola MC2180")
                {
                    _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /noaskdesk \"" + "\\Application\\" + Path.GetFileName(InstallationPackagePath) + "\"");
                }
                else if (DeviceModel == "Datalogic SkorpioX4")
                {
                    SetSecuritySettings();
                    _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /noaskdesk \"" + "\\FlashDisk\\" + Path.GetFileName(InstallationPackagePath) + "\"");
                }
                else
                {
                    _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /noaskdesk \"" + "\\" + Path.GetFileName(InstallationPackagePath) + "\"");
                }

                // Waiting and the post-install steps (clock, license file, auto-start) run only
                // when at least one option is on. With both off, success is reported right after
                // wceload starts, and no license file is written.
                if (UpdateDeviceTime || AutoStartApplication)
                {
                    DeploymentStatus = "Waiting for installation to complete. This may take a while.";

                    if (DeviceModel == "Motorola MC3000")
                    {
                        WaitForInstallCompletedAndAutoStart("\\Storage Card\\" + Path.GetFileName(InstallationPackagePath));
                    }
                    else if (DeviceModel == "Motorola MC2180")
                    {
                        WaitForInstallCompletedAndAutoStart("\\Application\\" + Path.GetFileName(InstallationPackagePath));
                    }
                    else if (DeviceModel == "Datalogic SkorpioX4")
                    {
                        WaitForInstallCompletedAndAutoStart("\\FlashDisk\\" + Path.GetFileName(InstallationPackagePath));
                    }
                    else
                    {
                        WaitForInstallCompletedAndAutoStart("\\" + Path.GetFileName(InstallationPackagePath));
                    }
                }

                Progress = 100;
                DeploymentStatus = "Installation package successfully installed on device.";
                // Closing prompt on the UI thread at DataBind priority. Yes keeps _isSearching set
                // so the next docked device continues the flow. No, or a disconnect during the
                // install, cancels and restores the direct connection.
                ParentWindow.InvokeIfRequired(() =>
                    {
                        try
                        {
                            if (!_isDisconnectedWhileInProgress && _messageBoxService.ShowYesNo("Installation package successfully installed on device.\n\nWould you like to install on another device?", CustomDialogIcons.Warning) == CustomDialogResults.Yes)
                            {
                                _isSearching = true;
                            }
                            else
                            {
                                ExecuteCancelDeployCommand();
                            }

                            Progress = 0;
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                            ExecuteCancelDeployCommand();
                        }
                    },
                    DispatcherPriority.DataBind);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(
                    () => _messageBoxService.ShowError("It was not possible to install the installation package on the device\n\nPlease try again"),
                    DispatcherPriority.Normal);
                Progress = 0;
            }
            finally
            {
                _isDeploying = false;
                ParentWindow.InvokeIfRequired(() => CommandManager.InvalidateRequerySuggested(), DispatcherPriority.Send);
            }

            #endregion


        }

        /// <summary>
        /// Installs one freshly downloaded cab only if the device registry says it is missing. Step
        /// 1 is the runtime and step 2 is the SDK; any other value only sets the status. It follows
        /// the install blocks in HandleDeployment but uses the path the download was saved to.
        /// </summary>
        private void HandleInstallAfterDownload(string filepath, short step)
        {
            DeploymentStatus = "Checking if .Net Framework and Symbol SDK is installed on device";
            if (step == 1)
            {
                var regKeyDotNetFramework = CERegistry.LocalMachine.OpenSubKey("\\SOFTWARE\\Microsoft\\.NETCompactFramework\\Installer\\Assemblies\\3rdParty\\Microsoft .NET CF 2.0.GAC");

                if (regKeyDotNetFramework == null)
                {
                    DeploymentStatus = ".Net Framework is not installed";

                    // The cab name taken from the saved path also becomes the device-root file
                    // name that wceload runs and that WaitForInstallCompleted watches.
                    var dotnetInfo = new FileInfo(filepath);

                    _isDeploying = true;
                    Galsavio.Communication.Center.Core.ExtensionMethod.ExtensionMethods.InvokeIfRequired(ParentWindow, () => CommandManager.InvalidateRequerySuggested(), DispatcherPriority.Send);
                    MaximumProgressValue = dotnetInfo.Length;
                    InstallationPackageSize = dotnetInfo.Length;
                    NotifyPropertyChanged(_installationPackageSizeChangeARgs);
                    DeploymentStatus = "Deploying installation package on device complete for .Net Framework";
                    _suppressEvents = false;
                    _remoteAPI.CopyFileToDevice(dotnetInfo.FullName, "\\" + dotnetInfo.Name, true);
                    _suppressEvents = true;
                    _isDeploying = false;

                    if (DevicePlatform == "Windows Mobile")
                    {
                        _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /silent \"" + "\\" + dotnetInfo.Name + "\"");
                    }
                    else
                    {
                        _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /noaskdesk /nodelete \"" + "\\" + dotnetInfo.Name + "\"");
                    }
                    DeploymentStatus = "Waiting for installation to complete. This may take a while.";
                    WaitForInstallCompleted(dotnetInfo.Name);
                }
            }
            else if (step == 2)
            {
                var regKeyDotNetSymbolSdk = CERegistry.LocalMachine.OpenSubKey("\\SOFTWARE\\Microsoft\\.NETCompactFramework\\Installer\\Assemblies\\3rdParty\\Symbol Managed Class Libraries 2.7.GAC");

                if (regKeyDotNetSymbolSdk == null)
                {
                    regKeyDotNetSymbolSdk = CERegistry.LocalMachine.OpenSubKey("\\SOFTWARE\\Microsoft\\.NETCompactFramework\\Installer\\Assemblies\\Reference\\Symbol, Version=2.8.0.0, Culture=neutral, PublicKeyToken=68EC8DB391F150CA");
                }

                if (regKeyDotNetSymbolSdk == null)
                {
                    DeploymentStatus = "Symbol SDK is not installed";

                    var symbolInfo = new FileInfo(filepath);
                    _isDeploying = true;
                    Galsavio.Communication.Center.Core.ExtensionMethod.ExtensionMethods.InvokeIfRequired(ParentWindow, () => CommandManager.InvalidateRequerySuggested(), DispatcherPriority.Send);
                    MaximumProgressValue = symbolInfo.Length;
                    InstallationPackageSize = symbolInfo.Length;
                    NotifyPropertyChanged(_installationPackageSizeChangeARgs);
                    DeploymentStatus = "Deploying installation package on device complete for Symbol SDK";
                    _suppressEvents = false;
                    _remoteAPI.CopyFileToDevice(symbolInfo.FullName, "\\" + symbolInfo.Name, true);
                    _suppressEvents = true;

                    // For this one model string _isDeploying stays set after the SDK copy, as in
                    // the matching branch of HandleDeployment.
                    if (DeviceModel != "Motorola MC67")
                    {
                        _isDeploying = false;
                    }

                    if (DevicePlatform == "Windows Mobile")
                    {
                        _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /silent \"" + "\\" + symbolInfo.Name + "\"");
                    }
                    else
                    {
                        _remoteAPI.CreateProcess("\\Windows\\wceload.exe", "/noui /noaskdesk /nodelete \"" + "\\" + symbolInfo.Name + "\"");
                    }
                    DeploymentStatus = "Waiting for installation to complete. This may take a while.";
                    WaitForInstallCompleted(symbolInfo.Name);
                }
            }

            }

        /// <summary>
        /// Only errors are handled here; success is seen by the IsCompleted loop in
        /// HandleDeployment. On error it clears _isDeploying, shows the error with a requery on the
        /// UI thread, and resets the bar.
        /// </summary>
        private void _download_OnDownloadCompleted(object sender, IUDownloadCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _isDeploying = false;
                ParentWindow.InvokeIfRequired(() =>
                    {
                        _messageBoxService.ShowError("It was not possible to download the installation package\n\nPlease try again");
                        CommandManager.InvalidateRequerySuggested();
                    },
                    DispatcherPriority.Normal);
                Progress = 0;
            }
        }

        /// <summary>
        /// Shows download bytes on the bar. For example, 300 of 1,200 bytes sets a maximum of 1,200
        /// and a quarter-full bar. The helper's progress text becomes the status line.
        /// </summary>
        private void _download_OnProgressChanged(object sender, IUDownloadProgressChangedEventArgs e)
        {
            MaximumProgressValue = e.TotalBytesToReceive;
            Progress = e.BytesReceived;
            DeploymentStatus = e.ProgressText;
        }

        /// <summary>
        /// Copies the security helper to the device root only if it is absent, then runs it with
        /// DeviceModel as its argument. Failures are only logged, so installation goes on.
        /// </summary>
        private void SetSecuritySettings()
        {
            try
            {
                // The local helper is looked up next to the executing assembly's first module.
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

                if (!_remoteAPI.DeviceFileExists("\\MobileSecurityOptions.exe"))
                {
                    _remoteAPI.CopyFileToDevice(Path.Combine(dir, "MobileSecurityOptions.exe"), "\\MobileSecurityOptions.exe", true);
                }

                _remoteAPI.CreateProcess("MobileSecurityOptions.exe", DeviceModel);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "It was not possible to set security settings on device", ex));
            }
        }

        /// <summary>
        /// Sets the device clock by running UpdateHelper.exe from the install folder with "TIME "
        /// and the host's local time in dd-MM-yyyy HH:mm:ss form. The time is captured before the
        /// try block. The call is skipped silently when the helper is absent, and errors are only
        /// logged.
        /// </summary>
        private void UpdateTime()
        {
            var now = DateTime.Now;
            try
            {
                DeploymentStatus = "Updating time on device.";
                // The culture stays set on this worker thread after the method returns. It matters
                // because ':' in a custom .NET format is the culture's time separator.
                var danishCulture = new CultureInfo("da-DK", false);
                Thread.CurrentThread.CurrentCulture = danishCulture;

                if (_remoteAPI.DeviceFileExists(Path.Combine(_backupPath, "UpdateHelper.exe")))
                {
                    _remoteAPI.CreateProcess(Path.Combine(_backupPath, "UpdateHelper.exe"), "TIME " + now.ToString("dd-MM-yyyy HH:mm:ss"));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "It was not possible to set system time on device", ex));
            }
        }

        /// <summary>
        /// Runs the serial-number generator on the device, waits a fixed delay, then pulls
        /// SNFile.txt and AppID.txt back and reads their first lines. Fields stay null for files
        /// that are not found. With no local generator the result is empty, which
        /// HandleValidateClient treats as "stop". Errors show a dialog, and the result gathered so
        /// far is still returned.
        /// </summary>
        private MobileSNGeneratorResult HandleGetSerialNumberFile()
        {
            MobileSNGeneratorResult result = new MobileSNGeneratorResult();
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                if (File.Exists(Path.Combine(dir, "MobileSNGenerator.exe")))
                {
                    if (!_remoteAPI.DeviceFileExists(Path.Combine(_backupPath, "MobileSNGenerator.exe")))
                    {
                        _remoteAPI.CopyFileToDevice(Path.Combine(dir, "MobileSNGenerator.exe"), Path.Combine(_backupPath, "MobileSNGenerator.exe"), true);
                    }
                    _remoteAPI.CreateProcess(Path.Combine(_backupPath, "MobileSNGenerator.exe"));
                    // There is no completion signal from the generator, so the wait is a fixed
                    // delay: 5 s for a FlashDisk install path or two model strings, 14,999 ms for
                    // one model, and 2.5 s otherwise.
                    if (_backupPath.StartsWith("\\FlashDisk") || DeviceModel.Equals("WindowsCE Device") || DeviceModel == "Motorola MC319Z")
                    {
                        Thread.Sleep(5000);
                    }
                    else if (DeviceModel == "Motorola MC67")
                    {
                        Thread.Sleep(14999);
                    }
                    else
                    {
                        Thread.Sleep(2500);
                    }

                    if (_remoteAPI.DeviceFileExists(Path.Combine(_backupPath, "SNFile.txt")))
                    {
                        // A further pause after the file appears, before it is copied back.
                        Thread.Sleep(1300);
                        // CopyFileFromDevice takes the local path first and the device path
                        // second; the local copy is overwritten.
                        _remoteAPI.CopyFileFromDevice(Path.Combine(dir, "SNFile.txt"), Path.Combine(_backupPath, "SNFile.txt"), true);

                        using (var sr = new StreamReader(Path.Combine(dir, "SNFile.txt")))
                        {
                            result.Serial = sr.ReadLine();
                        }
                    }
                    if (_remoteAPI.DeviceFileExists(Path.Combine(_backupPath, "AppID.txt")))
                    {
                        Thread.Sleep(1300);
                        _remoteAPI.CopyFileFromDevice(Path.Combine(dir, "AppID.txt"), Path.Combine(_backupPath, "AppID.txt"), true);

                        using (var sr1 = new StreamReader(Path.Combine(dir, "AppID.txt")))
                        {
                            result.AppID = sr1.ReadLine();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "It was not possible to get the device serial number", ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to get the device serial number"));
            }
            return result;
        }

        /// <summary>
        /// Reads the client type from the first line of Software.dll, a text file in the install
        /// folder. When that file is absent, it returns the fixed fallback value at the end. A
        /// failed copy or read returns null after an error dialog. The local temporary copy is
        /// deleted in the finally block whatever happens.
        /// </summary>
        private ClientSoftwareType? GetClientSoftwareType()
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

            if (_remoteAPI.DeviceFileExists(Path.Combine(_backupPath, "Software.dll")))
            {
                try
                {
                    _remoteAPI.CopyFileFromDevice(Path.Combine(dir, "Software.dll"), Path.Combine(_backupPath, "Software.dll"), true);

                    using (var sr2 = new StreamReader(Path.Combine(dir, "Software.dll")))
                    {
                        return BaseValidatorClass.GetSoftwareType(sr2.ReadLine());
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to get the client software type."), DispatcherPriority.DataBind);
                    return null;
                }
                finally
                {
                    if (File.Exists(Path.Combine(dir, "Software.dll")))
                    {
                        File.Delete(Path.Combine(dir, "Software.dll"));
                    }
                }
            }

            return ClientSoftwareType.GalsavioMobileNMEA;
        }

        /// <summary>
        /// License chain. It reads the device serial, then the client type, then fetches a key from
        /// the license server and writes the encrypted Valid.dll to the device. A missing serial,
        /// type or key stops quietly here, because the called methods have already logged or shown
        /// their errors.
        /// </summary>
        private void HandleValidateClient()
        {
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

                DeploymentStatus = "Finding Device Serialnumber.";
                var valueResult = HandleGetSerialNumberFile();

                if (string.IsNullOrEmpty(valueResult.Serial))
                {
                    return;
                }

                var type = GetClientSoftwareType();

                if (!type.HasValue)
                {
                    return;
                }

                DeploymentStatus = "Requesting Galsavio License Server for activation key.";

                string license;
                var serial = valueResult.Serial;
                // One client type is licensed through the DCI call keyed by serial and AppID;
                // every other type through the call that takes the type's name as a string.
                if (type == ClientSoftwareType.GalsavioClientIntegratorServiceCSD)
                {
                    license = GetDCILicenseKey(valueResult.Serial, valueResult.AppID);
                }
                else
                {
                    license = GetLicenseKey(valueResult.Serial, type.ToString());
                }

                if (string.IsNullOrEmpty(license))
                {
                    return;
                }

                DeploymentStatus = "Generating License information on device.";

                GenerateHiddenFile(serial, type.Value, Path.Combine(dir, "Valid.dll"), license, valueResult.AppID);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError(ex.Message), DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// Builds "serial|key|true|type", appends "|appID" only for the DCI client type with a
        /// non-empty AppID, encrypts it, and writes it as one line. For example, serial S1, key K9
        /// and type T give "S1|K9|true|T" before encryption. The local file is overwritten and then
        /// copied into the install folder as Valid.dll. Exceptions are logged and rethrown, so
        /// HandleValidateClient shows them.
        /// </summary>
        private void GenerateHiddenFile(string serialNumber, ClientSoftwareType softwareType, string filePath, string activationKey, string appID)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(filePath, false))
                {
                    StringBuilder sb = new StringBuilder();

                    sb.Append(serialNumber).Append("|");
                    sb.Append(activationKey).Append("|");
                    sb.Append("true").Append("|");
                    sb.Append(softwareType);
                    if (appID != null && appID != "" && softwareType == ClientSoftwareType.GalsavioClientIntegratorServiceCSD)
                    {
                        sb.Append("|").Append(appID);
                    }
                    sw.WriteLine(EncryptionDecryption.Encrypt(sb.ToString()));
                }

                _remoteAPI.CopyFileToDevice(filePath, Path.Combine(_backupPath, "Valid.dll"), true);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                throw ex;
            }
        }

        /// <summary>
        /// Creates a license-server client for this call only, disposed by using, with the proxy
        /// from GetProxy. On any failure it logs, shows an error and returns null, which makes
        /// HandleValidateClient stop.
        /// </summary>
        private string GetLicenseKey(string serial, string licenseType)
        {
            try
            {
                using (GalsavioLicenseServer galsavioLicenseClient = new GalsavioLicenseServer())
                {
                    galsavioLicenseClient.Proxy = GetProxy();
                    return galsavioLicenseClient.GetGalsavioCommunicationCenterClientLicense(serial, licenseType);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to find the license key for this device"), DispatcherPriority.DataBind);
                return null;
            }
        }

        /// <summary>
        /// Same as GetLicenseKey, but asks the DCI license call keyed by serial and AppID.
        /// </summary>
        private string GetDCILicenseKey(string serial, string appId)
        {
            try
            {
                using (GalsavioLicenseServer galsavioLicenseClient = new GalsavioLicenseServer())
                {
                    galsavioLicenseClient.Proxy = GetProxy();
                    return galsavioLicenseClient.GetGalsavioCommunicationCenterClientDCILicense(serial, appId);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to find the license key for this device"), DispatcherPriority.DataBind);
                return null;
            }
        }

        /// <summary>
        /// Treats the package file vanishing from the device as the sign that installation has
        /// finished. It checks once a second, up to 600 times (about ten minutes), and returns
        /// quietly on timeout. Errors are shown and the bar is reset.
        /// </summary>
        private void WaitForInstallCompleted(string installationFile)
        {
            try
            {
                for (int i = 0; i < 600 * 1; i++)
                {
                    if (!_remoteAPI.DeviceFileExists(installationFile))
                    {
                        break;
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to determine when the installation was completed."), DispatcherPriority.Normal);
                Progress = 0;
            }
        }

        /// <summary>
        /// Same wait as WaitForInstallCompleted, but the post-install steps run only when the file
        /// was seen to vanish. They run in order: clock update, license file, then auto-start. A
        /// timeout skips all three without a message.
        /// </summary>
        private void WaitForInstallCompletedAndAutoStart(string installationFile)
        {
            try
            {
                bool isfileDelete = false;

                for (int i = 0; i < 600 * 1; i++)
                {
                    if (!_remoteAPI.DeviceFileExists(installationFile))
                    {
                        isfileDelete = true;
                        break;
                    }
                    Thread.Sleep(1000);
                }

                if (isfileDelete)
                {
                    if (UpdateDeviceTime)
                    {
                        UpdateTime();
                    }

                    HandleValidateClient();

                    if (AutoStartApplication)
                    {
                        HandleAutoStartApplication();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to determine when the installation was completed."), DispatcherPriority.Normal);
                Progress = 0;
            }
        }

        /// <summary>
        /// Lists files matching path + "*.exe", so path must end with a backslash: \Backup\X\
        /// becomes \Backup\X\*.exe. Returns null when nothing matches. Otherwise it returns the
        /// list minus the three helper exes, compared case-insensitively, and that list may be
        /// empty.
        /// </summary>
        private List<FileInformation> GetExefilesInPath(string path)
        {
            var files = _remoteAPI.EnumFiles(path + "*.exe").ToList();
            if (files == null || files.Count == 0)
            {
                return null;
            }

            files = files.FindAll(x => !x.FileName.Equals("Updatehelper.exe", StringComparison.InvariantCultureIgnoreCase) && !x.FileName.Equals("Setup.exe", StringComparison.InvariantCultureIgnoreCase) && !x.FileName.Equals("MobileSNGenerator.exe", StringComparison.InvariantCultureIgnoreCase));
            return files;
        }

        /// <summary>
        /// Starts the client only when exactly one exe is left after GetExefilesInPath filters out
        /// the helpers. With none it does nothing; with several it cannot choose and shows an
        /// information message instead.
        /// </summary>
        private void HandleAutoStartApplication()
        {
            try
            {
                var files = GetExefilesInPath(_backupPath);

                if (files == null || files.Count == 0)
                {
                    return;
                }

                if (files.Count == 1)
                {
                    _remoteAPI.CreateProcess(_backupPath + files[0].FileName);
                }
                else
                {
                    ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowInformation("It was not possible to determine which application file to execute."), DispatcherPriority.DataBind);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to determine which application file to execute. \n\n" + ex.Message), DispatcherPriority.Normal);
                Progress = 0;
            }
        }

        /// <summary>
        /// Stops the search and resets the page, then tries to restart the direct connection if the
        /// search shut it down. It is also used as the clean-up after failures, after the closing
        /// prompt and on dispose.
        /// </summary>
        private void ExecuteCancelDeployCommand()
        {
            try
            {
                DisposeUSBConnection();

                if (_hasDisposedDirectConnection)
                {
                    try
                    {
                        try
                        {
                            ConnectionStateHandler.Instance.SetCommunication();
                            _hasDisposedDirectConnection = false;
                        }
                        catch
                        {
                            _messageBoxService.ShowError("It was not possible to initialize the Direct Connection");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                        _messageBoxService.ShowYesNo("It was not possible to set the communication back to Direct Connection.", CustomDialogIcons.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to disconnected the device"), DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// Deploy needs a chosen package, a connected device and no copy in progress.
        /// </summary>
        private bool CanExecuteDeployInstallation()
        {
            return !string.IsNullOrEmpty(InstallationPackagePath) && _isConnected && !_isDeploying;
        }

        /// <summary>
        /// Cancel is available while searching, but not during a copy or uninstall.
        /// </summary>
        private bool CanExecuteCancelDeployCommand()
        {
            return _isSearching && !_isDeploying;
        }

        private bool CanExecuteSearchForDevice()
        {
            return !_isSearching;
        }

        private bool CanExecuteBrowseInstallationFileCommand()
        {
            return !_isDeploying;
        }

        /// <summary>
        /// Clears the connection and the device identity and restores the option defaults. It
        /// leaves _isSearching and the package path alone, so a re-docked device carries on with
        /// the same package. The requery is marshalled to the UI thread.
        /// </summary>
        private void Reset()
        {
            _isDeploying = false;
            _isConnected = false;
            DeviceModel = "";
            DevicePlatform = "";
            Progress = 0;
            MaximumProgressValue = 100;
            AutoStartApplication = true;
            UpdateDeviceTime = true;
            ParentWindow.InvokeIfRequired(() => CommandManager.InvalidateRequerySuggested(), DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Rebuilds the list from HandleClientSerialNumbers.UsedLicenses. Clearing first means
        /// repeated calls never duplicate rows.
        /// </summary>
        public void LoadLicenses()
        {
            try
            {
                Licenses.Clear();
                HandleClientSerialNumbers.UsedLicenses.ForEach(x => Licenses.Add(x));
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _messageBoxService.ShowError("It was not possible to load the licenses in use.\n\nPlease try again.");
            }
        }

        /// <summary>
        /// Opens the serial-replacement dialog with the full list and the selected serial. On
        /// confirm it refreshes the service's registered clients and reloads the list. A failed
        /// refresh only shows a restart hint, and the list is still reloaded.
        /// </summary>
        private void ExecuteReplaceLicenseCommand()
        {
            var result = ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("ChangeDeviceSerialNumberWindow", new ChangeDeviceSerialNumberViewModel(Licenses, SelectedLicense.SerialNumber));
            //If the serial number changes..
            if (result.HasValue && result.Value)
            {
                try
                {
                    // The refresh is attempted only while the service reports Running; otherwise
                    // only the list reload happens.
                    if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
                    {
                        ProxySingleton.Instance.RefreshRegisteredGalsavioClients();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to update the Service.\n\nPlease restart Galsavio Communication Center Service to apply replacement"), DispatcherPriority.DataBind);
                }
                LoadLicenses();
            }
        }

        #endregion

        #region Properties

        public string DeploymentStatus
        {
            get { return _deploymentStatus; }
            // Setters here notify on every assignment, even when the value is unchanged.
            set
            {
                _deploymentStatus = value;
                NotifyPropertyChanged(_deploymentStatusChangeArgs);
            }
        }

        public DispatcherNotifiedObservableCollection<ClientLicenseObject> Licenses { get; set; }

        public ClientLicenseObject SelectedLicense
        {
            get { return _selectedLicense; }
            set
            {
                _selectedLicense = value;
                NotifyPropertyChanged(_selectedLicenseChangeArgs);
            }
        }

        public decimal Progress
        {
            get { return _progress; }
            // Progress also drives IsProgressbarVisible: any value above 0 shows the bar and 0
            // hides it, so the "100 then 0" pairs in this class end with the bar hidden.
            set
            {
                _progress = value;
                NotifyPropertyChanged(_progressChangeArgs);
                IsProgressbarVisible = Progress > 0;
            }
        }

        public long MaximumProgressValue
        {
            get { return _maximumProgressValue; }
            set
            {
                _maximumProgressValue = value;
                NotifyPropertyChanged(_maximumProgressValueChangeArgs);
            }
        }

        public string SelectedDeviceType
        {
            get { return _selectedDeviceType; }
            set
            {
                _selectedDeviceType = value;
                NotifyPropertyChanged(_selectedDeviceTypeChangeArgs);
            }
        }

        public string InstallationPackagePath
        {
            get { return _installationPackagePath; }
            // IsFilesizeVisible follows the path, and both null and "" hide the file size.
            set
            {
                _installationPackagePath = value;
                NotifyPropertyChanged(_installationPackagePathChangeArgs);
                IsFilesizeVisible = !string.IsNullOrEmpty(InstallationPackagePath);
            }
        }

        public string DeviceModel
        {
            get { return _deviceModel; }
            set
            {
                _deviceModel = value;
                NotifyPropertyChanged(_deviceModelChangeArgs);
            }
        }

        public string DevicePlatform
        {
            get { return _devicePlatform; }
            set
            {
                _devicePlatform = value;
                NotifyPropertyChanged(_devicePlatformChangeArgs);
            }
        }

        public bool IsFilesizeVisible
        {
            get { return _isFilesizeVisible; }
            set
            {
                _isFilesizeVisible = value;
                NotifyPropertyChanged(_isFilesizeVisibleChangeArgs);
            }
        }

        public bool IsProgressbarVisible
        {
            get { return _isProgressBarVisible; }
            set
            {
                _isProgressBarVisible = value;
                NotifyPropertyChanged(_isProgressbarVisibleChangeArgs);
            }
        }

        public bool AutoStartApplication
        {
            get { return _autoStartApplication; }
            set
            {
                _autoStartApplication = value;
                NotifyPropertyChanged(_autoStartApplicationChangeArgs);
            }
        }

        public bool UpdateDeviceTime
        {
            get { return _updateDeviceTime; }
            set
            {
                _updateDeviceTime = value;
                NotifyPropertyChanged(_updateDeviceTimeChangeArgs);
            }
        }

        #endregion

        #region Help functions

        /// <summary>
        /// Creates \Backup on the device only for model names containing the tested substring, and
        /// only when it does not already exist.
        /// </summary>
        private void CreateDirectoryOnDeviceIfNotExist()
        {
            if (DeviceModel.Contains("Dolphin") && !_remoteAPI.DeviceFileExists("\\Backup"))
            {
                _remoteAPI.CreateDeviceDirectory("\\Backup");
            }
        }

        /// <summary>
        /// Maps raw registry strings to a display model, a platform and an install folder. Checks
        /// run in a fixed order and the first match returns, so reordering them changes the result.
        /// _backupPath is reset to the default first and only overridden by some branches.
        /// </summary>
        private void CastDeviceModelToKnownName(string deviceModel, string deviceProduct)
        {
            _backupPath = "\\Backup\\Galsavio Client\\";

            if (deviceProduct.Contains("DLoG XMT5"))
            {
                DeviceModel = "DLOG XMT5";
                DevicePlatform = "Windows CE";
                return;
            }

            if (deviceModel.Contains("Galsavio Luna"))
            {
                DeviceModel = "Galsavio Luna";
                DevicePlatform = "Windows CE";
                return;
            }

            if (deviceModel.Contains("NAUTIZ_X4"))//device model = NAUTIZ_X4 // product = POINTMOBILE PDT // platform = Windows Mobile
            {
                DeviceModel = "Galsavio PM60";
                DevicePlatform = "Windows Mobile";
                return;
            }

            if (deviceProduct.Contains("Dolphin 6000"))
            {
                DeviceModel = "Honeywell - Dolphin 6000";
                DevicePlatform = "Windows Mobile";
                return;
            }

            if (deviceProduct.Contains("H32 Serial"))
            {
                DeviceModel = "Opticon H32";
                DevicePlatform = "Windows CE";
                return;
            }

            if (deviceProduct.Contains("Dolphin 6100"))
            {
                DeviceModel = "Honeywell - Dolphin 6100";
                DevicePlatform = "Windows CE";
                return;
            }

            if (deviceProduct.Contains("Optimus 5100"))
            {
                DeviceModel = "Honeywell - Optimus 5100";
                DevicePlatform = "Windows CE";
                return;
            }

            if (deviceModel.Contains("Industrial Mobile Computer"))
            {
                DeviceModel = "Galsavio Nova";
                if (deviceProduct == "Windows CE")
                {
                    DevicePlatform = "Windows CE";
                    return;
                }
                DevicePlatform = "Windows Mobile";
                return;
            }
            if (deviceProduct.Contains("PIDION"))
            {
                DeviceModel = "Pidion Device";
                DevicePlatform = "Windows Mobile";
                return;
            }

            // For the cradle product, four raw model values are mapped. An unknown raw model
            // returns without touching DeviceModel or DevicePlatform, which keep whatever Reset or
            // an earlier call left there.
            if (deviceProduct.Contains("Symbol USB Sync Cradle"))
            {
                if (deviceModel == "WindowsCE Device")
                {
                    DeviceModel = "Motorola MC2180";
                    DevicePlatform = "Windows CE 6.0";
                    _backupPath = "\\Application\\Galsavio Client\\";

                    return;
                }

                if (deviceModel == "Compact Device")
                {
                    DeviceModel = "Motorola MC32N0";
                    DevicePlatform = "WEC 7.0";
                    _backupPath = "\\Application\\Galsavio Client\\";

                    return;
                }

                if (deviceModel == "MC319Z")
                {
                    DeviceModel = "Motorola MC319Z";
                    DevicePlatform = "Windows Mobile";
                    _backupPath = "\\Backup\\Galsavio Client\\";

                    return;
                }

                // An empty raw model under the cradle product maps to one specific model string
                // with its own folder.
                if (String.IsNullOrEmpty(deviceModel))
                {
                    DeviceModel = "Motorola MC67";
                    DevicePlatform = "Windows Mobile";
                    _backupPath = "\\Application\\Galsavio Client\\";

                    return;
                }

                return;
            }

            if (deviceModel.Contains("Elf"))
            {
                if (deviceProduct.Contains("CE"))
                {
                    DevicePlatform = "Windows CE";
                    _backupPath = "\\FlashDisk\\Galsavio Client\\";
                }
                else
                {
                    DevicePlatform = "Windows Mobile";
                }

                DeviceModel = "Datalogic Elf";
                return;
            }

            if (deviceModel.Contains("Lynx"))
            {
                DevicePlatform = "Windows Mobile";
                DeviceModel = "Datalogic Lynx";
                return;
            }

            // Exact-match switch for the remaining raw names. Unmatched names other than the
            // generic CE name leave DeviceModel and DevicePlatform unchanged.
            switch (deviceModel)
            {
                case "Nordic_ID_Morphic":
                    DeviceModel = "NordicID Morphic";
                    DevicePlatform = "Windows CE";
                    _backupPath = "\\Flash\\Galsavio Client\\";
                    break;
                case "Datalogic Skorpio":
                    DeviceModel = "Datalogic Skorpio";
                    DevicePlatform = "Windows CE";
                    break;
                case "Datalogic Memor":
                    DeviceModel = "Datalogic Memor";
                    DevicePlatform = "Windows CE";
                    break;
                case "Datalogic Memor X3":
                    DeviceModel = "Datalogic Memor X3";
                    DevicePlatform = "Windows CE";
                    break;
                case "Datalogic Mobile Computer":
                    DeviceModel = "Datalogic Memor";
                    DevicePlatform = "Windows Mobile";
                    break;
                case "Datalogic Kyman":
                    DeviceModel = "Datalogic Kyman";
                    DevicePlatform = "Windows CE";
                    break;
                case "FalconX3":
                    DeviceModel = "Datalogic FalconX3";
                    DevicePlatform = "Windows CE";
                    _backupPath = "\\FlashDisk\\Galsavio Client\\";
                    break;
                case "SkorpioX3":
                    DeviceModel = "Datalogic SkorpioX3";
                    DevicePlatform = "Windows CE";
                    _backupPath = "\\FlashDisk\\Galsavio Client\\";
                    break;
                case "SkorpioX4":
                    DeviceModel = "Datalogic SkorpioX4";
                    DevicePlatform = "Windows CE";
                    _backupPath = "\\FlashDisk\\Galsavio Client\\";
                    break;
                default:
                    // For the generic CE name, device folders are probed in order and the first
                    // that exists decides the model and folder. DeviceFileExists is used here on
                    // directories.
                    if (deviceModel.ToLower().Equals("windowsce device"))
                    {
                        if (_remoteAPI.DeviceFileExists("\\Flashdisk"))
                        {
                            DeviceModel = "Casio DT-X7";
                            DevicePlatform = "Windows CE";
                            _backupPath = "\\Flashdisk\\Galsavio Client\\";
                            break;
                        }

                        if (_remoteAPI.DeviceFileExists("\\Storage Card"))
                        {
                            DeviceModel = "Motorola MC3000";
                            DevicePlatform = "Windows CE";
                            _backupPath = "\\Storage Card\\Galsavio Client\\";
                        }
                        else if (_remoteAPI.DeviceFileExists("\\Application") && _remoteAPI.DeviceFileExists("\\Platform"))
                        {
                            DeviceModel = "Motorola MC2180";
                            DevicePlatform = "Windows CE 6.0";
                            _backupPath = "\\Application\\Galsavio Client\\";
                        }
                        else
                        {
                            DeviceModel = "WindowsCE Device";
                            DevicePlatform = "Windows CE";
                        }
                    }
                    break;
            }

            // Runs after the switch, so any raw model containing this substring, compared
            // case-insensitively, ends up with the generic label and overrides what the switch
            // set. Earlier returns bypass it.
            if (deviceModel.ToLower().Contains("dolphin"))
            {
                DeviceModel = "Dolphin Device";
                DevicePlatform = "Windows Mobile...";
            }
        }

        /// <summary>
        /// Converts bytes to KB, rounding up. For example, 1536 gives 1.5, rounded to 2, so "2 KB".
        /// 0 gives "0 KB", and 1,048,576 gives "1,024 KB" using the current culture's group
        /// separator. Any parse failure returns "0 KB".
        /// </summary>
        private string ConvertToFilesize(long size)
        {
            try
            {
                double fileSize = double.Parse(size.ToString());
                fileSize = fileSize / 1024;
                fileSize = Math.Ceiling(fileSize);
                return fileSize.ToString("#,0") + " KB";
            }
            catch
            {
                return "0 KB";
            }
        }

        /// <summary>
        /// Unregisters so no further RAPI callbacks arrive, resets the page and clears the package
        /// path. Errors are logged and shown but not thrown, so callers go on to restore the direct
        /// connection.
        /// </summary>
        private void DisposeUSBConnection()
        {
            try
            {
                _isSearching = false;
                RAPIWrapper.Instance.UnRegiterClient(this);
                Reset();
                InstallationPackagePath = "";
                DeploymentStatus = "Press 'Search For Device' to begin searching for the device.";
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError(ex.Message), DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// Called on navigation away. It clears the search and connection flags and drops the RAPI
        /// registration.
        /// </summary>
        public void OnExitCurrentView()
        {
            _isSearching = false;
            _isConnected = false;
            DisposeUSBConnection();
            _hasSubscribedEvents = false;
        }

        /// <summary>
        /// Dispose also cancels, so the direct connection is restored when it was shut down for the
        /// search.
        /// </summary>
        protected override void OnDispose()
        {
            base.OnDispose();
            ExecuteCancelDeployCommand();
        }
        #endregion

        #region Commands

        public RelayCommand BrowseInstallationFileCommand { get; private set; }
        public RelayCommand ReplaceLicenseCommand { get; private set; }
        public RelayCommand DeployInstallationCommand { get; private set; }
        public RelayCommand CancelDeployCommand { get; private set; }
        public RelayCommand ResetCommand { get; private set; }
        public RelayCommand SearchForDeviceCommand { get; private set; }
        /// <summary>
        /// Auto-property with no notification; every assignment is followed by a manual
        /// NotifyPropertyChanged with _installationPackageSizeChangeARgs.
        /// </summary>
        public long InstallationPackageSize { get; private set; }

        #endregion

        #region Interface helpers


        /// <summary>
        /// Callback once RAPI has a connection. It reads the device's Ident key and its USB serial
        /// function-driver key to choose the arguments for CastDeviceModelToKnownName. Any
        /// exception sets the unknown labels, cancels and returns. The finally block clears
        /// _cannotExitViewFlag either way. On success it sets _isConnected and a status that
        /// depends on whether a package has been chosen.
        /// </summary>
        public void OnRAPIConnected()
        {
            try
            {
                // A missing Ident key makes the reads in the branches below throw, which ends in
                // the catch with unknown labels.
                var identReg = CERegistry.LocalMachine.OpenSubKey("Ident"); //Nordic = NORDID MORPHIC // Motorola = WindowsCE Device
                var drivers = CERegistry.LocalMachine.OpenSubKey("\\Drivers\\USB\\FunctionDrivers\\Serial_Class");
                                
                // Without the driver key, the product comes from other keys: a CurrentUser key
                // selects one model string under the cradle product. Then, when both the Ident and
                // User Agent keys exist, a second mapping runs and its results win.
                if (drivers == null)
                {
                    // MC319: no serial-class driver key to read the product from; MC319Z is named under the Symbol cradle
                    if (CERegistry.CurrentUser.OpenSubKey("\\Software\\Symbol\\MC3200Security") != null)
                    {
                        CastDeviceModelToKnownName("MC319Z", "Symbol USB Sync Cradle");
                    }

                    var userAgent = CERegistry.LocalMachine.OpenSubKey("\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\5.0\\User Agent");
                    if (identReg != null && userAgent != null)
                    {
                        CastDeviceModelToKnownName((string) identReg.GetValue("Desc"), (string) userAgent.GetValue("Platform"));
                    }
                }
                else if ((string)identReg.GetValue("Desc") == "Industrial Mobile Computer" && (string)drivers.GetValue("Product") == "Galsavio Luna")
                {
                    CastDeviceModelToKnownName((string)drivers.GetValue("Product"), "Windows CE");
                }
                else if ((string)identReg.GetValue("OrigName") == "NAUTIZ_X4" && (string)drivers.GetValue("Product") == "POINTMOBILE PDT")
                {
                    CastDeviceModelToKnownName((string)identReg.GetValue("OrigName"), "Windows Mobile");
                }
                else if ((string)identReg.GetValue("Desc") == "Industrial Mobile Computer")
                {
                    var platform = CERegistry.LocalMachine.OpenSubKey("\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\5.0\\User Agent");
                    // Maps the user agent's platform string as written: "Windows NT 5.1" is passed
                    // on as Windows CE, "Windows CE" as Windows Mobile, and anything else passes
                    // the driver product through.
                    if ((string) platform.GetValue("Platform") == "Windows NT 5.1")
                    {
                        CastDeviceModelToKnownName((string)identReg.GetValue("Desc"), "Windows CE");
                    }
                    else if ((string)platform.GetValue("Platform") == "Windows CE")
                    {
                        CastDeviceModelToKnownName((string)identReg.GetValue("Desc"), "Windows Mobile");
                    }
                    else
                    {
                        CastDeviceModelToKnownName((string)identReg.GetValue("Desc"), (string)drivers.GetValue("Product"));
                    }
                }
                else if ((string)identReg.GetValue("Desc") == "Elf" && (string)drivers.GetValue("Product") == "Datalogic Serial")
                {
                    var system = CERegistry.LocalMachine.OpenSubKey("\\System\\Versions");
                    if (system == null) // CE
                    {
                        CastDeviceModelToKnownName((string) identReg.GetValue("Desc"), "Windows CE");
                    }
                    else
                    {
                        CastDeviceModelToKnownName((string) identReg.GetValue("Desc"), "Windows Mobile");
                    }
                }
                else if ((string)identReg.GetValue("OrigName") == "Lynx" && (string)drivers.GetValue("Product") == "Datalogic Serial")
                {
                    CastDeviceModelToKnownName((string)identReg.GetValue("OrigName"), (string)drivers.GetValue("Product"));
                }
                else if (string.IsNullOrEmpty((string)identReg.GetValue("Desc")) && CERegistry.CurrentUser.OpenSubKey("\\Software\\Symbol\\MC3100Security") != null)
                {
                    CastDeviceModelToKnownName("MC319Z", (string)drivers.GetValue("Product"));
                }
                else
                {
                    CastDeviceModelToKnownName((string)identReg.GetValue("Desc"), (string)drivers.GetValue("Product"));
                }
            }
            catch (Exception)
            {
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to determine the Device model and platform."), DispatcherPriority.DataBind);
                DeviceModel = "Unknwon Device...";
                DevicePlatform = "Unknown Platform...";
                ExecuteCancelDeployCommand();
                return;
            }
            finally
            {
                _cannotExitViewFlag = false;
            }
            // Reached only after a successful mapping, because the catch returns.
            _isConnected = true;

            Galsavio.Communication.Center.Core.ExtensionMethod.ExtensionMethods.InvokeIfRequired(ParentWindow, () => CommandManager.InvalidateRequerySuggested(), DispatcherPriority.DataBind);

            string packageMessage = string.IsNullOrEmpty(InstallationPackagePath)
                ? "Choose installation package to deploy and press 'Deploy Installation' to continue."
                : "Press 'Deploy Installation' to continue.";
            DeploymentStatus = "Device Connected. " + packageMessage;

            // Setting 100 and then 0 leaves the bar hidden once the device is ready.
            Progress = 100;
            Progress = 0;
        }

        /// <summary>
        /// Callback step where Progress moves to 50 and the connection is opened. A failure is
        /// logged and shown; the page keeps its current state.
        /// </summary>
        public void OnRAPIActive()
        {
            DeploymentStatus = "Device is active.";
            Progress = 50;
            try
            {
                _remoteAPI.Connect(false);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("It was not possible to load the licenses in use.\n\nPlease try again."), DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// Blocks leaving the page until OnRAPIConnected's finally clears the flag, and moves
        /// Progress to 25.
        /// </summary>
        public void OnRAPIAnswer()
        {
            _cannotExitViewFlag = true;
            DeploymentStatus = "Device Connecting.";
            Progress = 25;
        }

        /// <summary>
        /// On disconnect it flags a drop during deployment, then resets the device state. Reset
        /// leaves _isSearching set, so the page goes back to waiting for a device.
        /// </summary>
        public void OnRAPIDisconnected()
        {
            if (_isDeploying)
            {
                _isDisconnectedWhileInProgress = true;
            }

            Reset();
            DeploymentStatus = "Searching for the device. Please dock the device now in order to be discovered.";
        }

        /// <summary>
        /// With events enabled, shows "x KB / y KB" and sets Progress to the bytes sent. For
        /// example, 512,000 of 1,024,000 bytes reads "500 KB / 1,000 KB" and a half-full bar when
        /// the maximum is the file size. Exceptions are swallowed, so a failed update never
        /// interrupts the copy.
        /// </summary>
        public void OnRAPIBytesTransfered(object sender, BytesTransferedEventArgs e)
        {
            try
            {
                if (!_suppressEvents)
                {
                    DeploymentStatus = "Transfering installation package " + ConvertToFilesize(e.BytesTransfered) + " / " + ConvertToFilesize(e.FileSize);
                    Progress = e.BytesTransfered;
                }
            }
            catch (Exception) { }
        }

        #endregion

        #region Help Classes

        /// <summary>
        /// Copies the kill helper from the assembly folder to the device root and runs it. It polls
        /// for Done.txt every 100 ms, then deletes both files. Transfer events stay suppressed so
        /// the helper copy does not move the bar. A timeout throws, which makes
        /// UninstallGalsavioClientOnDevice return false.
        /// </summary>
        private void KillRunningGalsavioClient()
        {
            var deviceHelperPath = "\\KillGalsavioClient.exe";
            var localHelperPath = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "KillGalsavioClient.exe");

            _suppressEvents = true;
            
            _remoteAPI.CopyFileToDevice(localHelperPath, deviceHelperPath, true);

            _remoteAPI.CreateProcess(deviceHelperPath);

            // The helper writes Done.txt when the client has ended; without it after 30 seconds the uninstall fails
            var polls = 0;
            while (!_remoteAPI.DeviceFileExists(@"\Done.txt"))
            {
                if (++polls > 300)
                {
                    _suppressEvents = false;
                    throw new System.TimeoutException("The Galsavio Client on the device did not end in time.");
                }
                Thread.Sleep(100);
            }

            // Extra 2-second pause after the marker appears, before the helper and marker are
            // deleted.
            Thread.Sleep(2000);

            _remoteAPI.DeleteDeviceFile(deviceHelperPath);
            _remoteAPI.DeleteDeviceFile(@"\Done.txt");

            // Enables transfer events again so later copies can drive the progress bar.
            _suppressEvents = false;

        }
        #endregion
    }
}
