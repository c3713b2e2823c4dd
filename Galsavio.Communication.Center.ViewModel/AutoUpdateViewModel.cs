/*
 * Backs an update dialog that offers a new application version and any plugin updates, downloads
 * them, and then hands installation to a separate service. The constructor reads an
 * AutoUpdateResult and decides which grids are shown. The Apply command runs a background task
 * that downloads the files and unzips every archive in the AutoUpdate folder. That task's callback
 * switches the view to either an error grid or an install grid. The Install command makes sure the
 * BelmeVik service is running, stops plugin services and queues the update request on the thread
 * pool. Two flags, _canExecuteInstallCommand and _isTryingToInstall, stop Install from running
 * twice and keep Close disabled while the service call is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AutoUpdateDLL;
using AutoUpdateDLL.com.galsavio.www;
using Galsavio.Communication.Center.Controls.Controls.DynamicListView;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.ExtensionMethod;
using Galsavio.Communication.Center.Core.Helper;
using Galsavio.Communication.Center.Core.PropertyObserver;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using Galsavio.Communication.Center.Core.Threading;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.SerialEngine;
using Galsavio.Communication.Center.Utility;
using ZipLibrary;

namespace Galsavio.Communication.Center.ViewModel
{
    public class AutoUpdateViewModel : ViewModelBase
    {
        private RelayCommand _installCommand;
        private RelayCommand _applyCommand;
        private RelayCommand _changeLogCommand;
        /// <summary>
        /// Backing field for IsBackgroundTaskRunning; the Apply command's CanExecute reads it, so
        /// the download cannot be started while it is already running.
        /// </summary>
        private bool _isBackgroundTaskRunning;
        /// <summary>
        /// Created once in SetupBackgroundWorker and reused, so "Try Again" after a failure runs
        /// the same download-and-unzip task again.
        /// </summary>
        private BackgroundTaskManager<Exception> _backgroundWorker;
        /// <summary>
        /// True only while HandleAutoUpdate runs on a pool thread; CloseCommand is disabled for
        /// that time.
        /// </summary>
        private bool _isTryingToInstall = false;
        private PluginAutoUpdateInformation _selectedPluginUpdate;
        /// <summary>
        /// Computed once in the constructor and never recomputed, so deleting every plugin update
        /// leaves it true and the background task just iterates an empty collection.
        /// </summary>
        private bool hasPluginUpdate;
        /// <summary>
        /// Kept in a field so the completion handler can dispose the same instance that started the
        /// request.
        /// </summary>
        private GalsavioLicenseServer server;

        /// <summary>
        /// Supplies the version, file name, size and plugin results that the constructor and
        /// background task read.
        /// </summary>
        public AutoUpdateDLL.AutoUpdateResult Result { get; set; }

        #region Changed PropertyArgs
        /// <summary>
        /// The event args are built once per type and reused, because these properties are plain
        /// auto-properties that raise PropertyChanged only when the code calls
        /// NotifyPropertyChanged explicitly.
        /// </summary>
        private static PropertyChangedEventArgs _fileSizeChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.FileSize);
        private static PropertyChangedEventArgs _label1TextChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.Label1Text);
        private static PropertyChangedEventArgs _applyButtonTextChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.ApplyButtonText);
        private static PropertyChangedEventArgs _errorLabelTextChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.ErrorLabelText);
        private static PropertyChangedEventArgs _isDefaultGridVisibilityChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.DefaultGridVisibility);
        private static PropertyChangedEventArgs _isErrorGridVisibilityChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.ErrorGridVisibility);
        private static PropertyChangedEventArgs _InstallGridVisibilityChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.InstallGridVisibility);
        private static PropertyChangedEventArgs _PluginGridVisibilityChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.PluginGridVisibility);
        private static PropertyChangedEventArgs _ButtonApplyVisibilityChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x=>x.ButtonApplyVisibility);
        private static PropertyChangedEventArgs _selectedPluginUpdateChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.SelectedPluginUpdate);
        private static PropertyChangedEventArgs _isRunningBackgroundTaskChangeArgs = ObservableHelper.CreateArgs<AutoUpdateViewModel>(x => x.IsBackgroundTaskRunning);

        //properties changed
        public string FileSize { get; set; }
        public string Label1Text { get; set; }
        public string ApplyButtonText { get; private set; }
        public string ErrorLabelText { get; private set; }

        /*
         * Visibility==Visible when we want to show the Ui to the user
         * to allow him to do an Update
         */
        public Visibility InstallGridVisibility { get; private set; }

        /*
         * Visibility for the main part of Ui
         */
        public Visibility DefaultGridVisibility { get; private set; }

        /*
         * Visibility==Visible when we want to show occured exception message
         * to the user
         */
        public Visibility ErrorGridVisibility { get; private set; }

        /*
         * Visibility==Visible when a pluginupdate was found
         */
        public Visibility PluginGridVisibility { get; private set; }

        /*
         * Visibility==Visible when we want to enable Download buttin which allows interaction 
         */
        public Visibility ButtonApplyVisibility { get; private set; }
        #endregion
        public PluginAutoUpdateInformation SelectedPluginUpdate
        {
            get { return _selectedPluginUpdate; }
            set
            {
                _selectedPluginUpdate = value;
                NotifyPropertyChanged(_selectedPluginUpdateChangeArgs);
            }
        }
        public bool IsBackgroundTaskRunning { get { return _isBackgroundTaskRunning; } set { _isBackgroundTaskRunning = value; NotifyPropertyChanged(_isRunningBackgroundTaskChangeArgs); } }

        public RelayCommand CloseCommand { get; private set; }
        public RelayCommand InstallCommand { get { return _installCommand; } }
        public RelayCommand ApplyCommand { get { return _applyCommand; } }
        public RelayCommand ChangeLogCommand { get { return _changeLogCommand; } }
        public RelayCommand DeletePluginCommand { get; private set; }

        /// <summary>
        /// Set false when Install starts and true again only on failure, so after a successful
        /// hand-off the install cannot be triggered a second time.
        /// </summary>
        private bool _canExecuteInstallCommand = true;
        Stopwatch stopwatch = new Stopwatch();

        public ObservableCollection<PluginAutoUpdateInformation> PluginUpdates { get; set; }
        /// <summary>
        /// ButtonApplyVisibility is never assigned here; its default value is Visibility.Visible
        /// because Visible is the enum's zero member.
        /// </summary>
        public AutoUpdateViewModel(AutoUpdateResult result)
        {
            Result = result;
            ApplyButtonText = "Download";
            PluginUpdates = new ObservableCollection<PluginAutoUpdateInformation>();
            // CloseCommand is refused while the service call is running; afterwards it executes
            // the inherited CloseActivePopupCommand.
            CloseCommand = new RelayCommand(x => CloseActivePopupCommand.Execute(null), x => !_isTryingToInstall);
            _installCommand = new RelayCommand(x => ExecuteInstallCommand(), x => _canExecuteInstallCommand);
            _changeLogCommand = new RelayCommand(x => ExecuteChangeLogCommand(), x => true);
            // Apply just starts the shared background task; CanExecute blocks a second start while
            // IsBackgroundTaskRunning is true.
            _applyCommand = new RelayCommand((x) => { _backgroundWorker.RunBackgroundTask(); }, x => !IsBackgroundTaskRunning);
            DeletePluginCommand = new RelayCommand((x) => { ExecuteDeletePluginUpdateCommand(); }, x => SelectedPluginUpdate != null);
            // The main grid is shown only when a new application version exists; a plugin-only
            // update shows just the plugin grid.
            DefaultGridVisibility = result.NewVersionExists == true ? Visibility.Visible : Visibility.Collapsed;
            // True when the list is non-null and at least one entry has HasUpdate set, e.g. three
            // entries with one HasUpdate gives true and one row in PluginUpdates.
            hasPluginUpdate = result.PluginAutoUpdateResult != null && result.PluginAutoUpdateResult.Count != 0 && result.PluginAutoUpdateResult.FirstOrDefault(x => x.HasUpdate) != null;
            if (hasPluginUpdate)
            {
                result.PluginAutoUpdateResult.Where(x => x.HasUpdate).ToList().ForEach(x => PluginUpdates.Add(x));
                PluginGridVisibility = Visibility.Visible;
            }
            else
            {
                PluginGridVisibility = Visibility.Collapsed;
            }
            Label1Text = "Galsavio Communication Center update found : " + result.Version +   "\nDo you want to download and install it now ?";
            // FileSize and Label1Text do not notify on set, so the two calls below publish the new
            // values; the grid properties are published together by UpdateGridVisibility.
            FileSize = HelperMethods.CalculateSize(result.FileSize);
            NotifyPropertyChanged(_fileSizeChangeArgs);
            NotifyPropertyChanged(_label1TextChangeArgs);
            ErrorGridVisibility = Visibility.Collapsed;
            InstallGridVisibility = Visibility.Collapsed;
            UpdateGridVisibility();
            SetupBackgroundWorker();
        }

        /// <summary>
        /// Removes the chosen plugin only after a Yes answer; the command is enabled only while
        /// SelectedPluginUpdate is not null.
        /// </summary>
        private void ExecuteDeletePluginUpdateCommand()
        {
            if (ServiceProvider.Resolve<IMessageBoxService>().ShowYesNo("Would you like to delete the selected plugin update?", CustomDialogIcons.Question) == CustomDialogResults.Yes)
            {
                PluginUpdates.Remove(SelectedPluginUpdate);
                // When the last plugin is removed and there is no main version, nothing is left to
                // download, so the Apply button is hidden.
                if (PluginUpdates.Count == 0)
                {
                    if (!Result.NewVersionExists)
                    {
                        ButtonApplyVisibility = Visibility.Collapsed;
                    }
                    NotifyPropertyChanged(_ButtonApplyVisibilityChangeArgs);
                }
            }
        }

        private void ExecuteChangeLogCommand()
        {
            var versionParts = UserActivationInfo.CurrentInstalledVersion.Split('.');
            //server
            server = new GalsavioLicenseServer();
            server.GetReleaseNotesCompleted += new GetReleaseNotesCompletedEventHandler(server_GetReleaseNotesCompleted);
            server.GetReleaseNotesAsync(int.Parse(versionParts[0]), int.Parse(versionParts[1]), int.Parse(versionParts[2]), int.Parse(versionParts[3]));
        }

        /// <summary>
        /// Shows the release notes only when the call completed without cancellation or error; in
        /// every case the server instance is disposed afterwards.
        /// </summary>
        void server_GetReleaseNotesCompleted(object sender, GetReleaseNotesCompletedEventArgs e)
        {
            if (e.Cancelled == false && e.Error == null)
            {
                List<KeyValuePair<string, LineSplitArray>> releaseNotes = new List<KeyValuePair<string, LineSplitArray>>();

                foreach (var releaseNote in e.Result)
                {
                    // Each note value is cast to LineSplitArray so that the list screen's "Value"
                    // column can bind to it.
                    releaseNotes.Add(new KeyValuePair<string, LineSplitArray>(releaseNote.Key, (LineSplitArray)releaseNote.Value));
                }
                ColumnConfig config = new ColumnConfig
                {
                    Columns = new List<Column>
                        {
                            new Column{Header="Version",DataField="Key"},
                            new Column{Header="Note",DataField="Value"}
                        }
                };
                ListScreenViewModel<KeyValuePair<string, LineSplitArray>> changeLogViewModel = new ListScreenViewModel<KeyValuePair<string, LineSplitArray>>(config, releaseNotes, "Changelog", "\r\nChanges in the new version:");
                ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("ListScreen", changeLogViewModel);
            }
            server.Dispose();
        }

        /// <summary>
        /// The delegate runs on the background task manager's worker, and its returned exception is
        /// passed to BackgroundWorkerCallback; null means success.
        /// </summary>
        private void SetupBackgroundWorker()
        {
            AutoUpdateManager autoUpdateManager = new AutoUpdateManager();
            _backgroundWorker = new BackgroundTaskManager<Exception>(() =>
            {
                // Setting the flag first and then invalidating command state on the UI thread
                // greys out Apply for the duration of the download.
                IsBackgroundTaskRunning = true;
                ParentWindow.InvokeIfRequired(() => CommandManager.InvalidateRequerySuggested(), DispatcherPriority.DataBind);
                try
                {
                    // The main package is downloaded first and each remaining plugin update after
                    // it; the first failure ends the task and skips the unzip step.
                    if (Result.NewVersionExists)
                    {
                        autoUpdateManager.HandleDownloadUpdate(GetProxy(), UserActivationInfo.LicenseKey, UserActivationInfo.MachineID,UserActivationInfo.CurrentInstalledVersion,
                            Result.FileName);
                    }
                    if (hasPluginUpdate)
                    {
                        // The collection is copied with ToList, so the loop works on a snapshot of
                        // the plugins still in the list.
                        PluginUpdates.ToList().ForEach(
                            pluginUpdate =>
                            autoUpdateManager.HandleDownloadPluginUpdate(GetProxy(), UserActivationInfo.LicenseKey,
                                                           UserActivationInfo.MachineID, pluginUpdate));
                    }
                    // Every top-level .zip in the AutoUpdate folder next to the application is
                    // extracted in place, including archives that were already there before this
                    // download.
                    var autoUpdatepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate");
                    foreach (var file in Directory.GetFiles(autoUpdatepath, "*.zip", SearchOption.TopDirectoryOnly))
                    {
                        ZipLibrary.ZipLibrary.Unzip(file, autoUpdatepath, true);  
                    }
                }
                catch (Exception ex)
                {
                    // The exception is returned instead of rethrown so that the callback can show
                    // its message in the error grid.
                    return ex;
                }
                return null;
            }, BackgroundWorkerCallback);
        }

        /// <summary>
        /// The failure path also hides the plugin grid and the Apply button, leaving the error grid
        /// with the "Try Again" text for the next attempt.
        /// </summary>
        private void BackgroundWorkerCallback(Exception ex)
        {
            IsBackgroundTaskRunning = false;
            if (ex != null)
            {
                ErrorGridVisibility = Visibility.Visible;
                DefaultGridVisibility = Visibility.Collapsed;
                ButtonApplyVisibility = Visibility.Collapsed;
                PluginGridVisibility = Visibility.Collapsed;
                ErrorLabelText = ex.Message;
                ApplyButtonText = "Try Again";
                NotifyPropertyChanged(_applyButtonTextChangeArgs);
                NotifyPropertyChanged(_errorLabelTextChangeArgs);
                UpdateGridVisibility();
                return;
            }
            // On success, only the install grid stays visible, which moves the user on to the
            // Install command.
            DefaultGridVisibility = Visibility.Collapsed;
            ButtonApplyVisibility = Visibility.Collapsed;
            PluginGridVisibility = Visibility.Collapsed;
            ErrorGridVisibility = Visibility.Collapsed;
            InstallGridVisibility = Visibility.Visible;
            UpdateGridVisibility();
        }

        /// <summary>
        /// Raises change notifications for all five visibility properties, so callers can assign
        /// several of them and publish them together.
        /// </summary>
        private void UpdateGridVisibility()
        {
            NotifyPropertyChanged(_isDefaultGridVisibilityChangeArgs);
            NotifyPropertyChanged(_isErrorGridVisibilityChangeArgs);
            NotifyPropertyChanged(_InstallGridVisibilityChangeArgs);
            NotifyPropertyChanged(_PluginGridVisibilityChangeArgs);
            NotifyPropertyChanged(_ButtonApplyVisibilityChangeArgs);
        }

        private void ExecuteInstallCommand()
        {
            if (!_canExecuteInstallCommand)
            {
                return;
            }
            // The flag is cleared before any work, so a second click during the service start or
            // the queued call is ignored.
            _canExecuteInstallCommand = false;

            // If the service is not running, it is started and then polled once a second for at
            // most five checks, about five seconds in all; the update request is sent even if the
            // service still has not reached Running.
            if (ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running)
            {
                ServiceProvider.Resolve<IMessageBoxService>().ShowInformation("Galsavio Communication Center is starting Galsavio Updater Service\nPlease Wait...");
                ServiceUtility.StartBelmeVik();
                for (int i = 0; i < 5; i++)
                {
                    if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }

            try
            {
                // Plugin services are told to stop before the update request is queued; the
                // request text carries the target version from Result.
                Mediator.NotifyColleagues("StopAllPluginServices",true);
                var updateRequest = EncryptionDecryption.Encrypt("Galsavio.Communication.Center.Update\nVersion:" + Result.Version);
                // The service call is made on a pool thread so that it does not block the UI; its
                // result is handled in HandleAutoUpdate.
                ThreadPool.QueueUserWorkItem(HandleAutoUpdate,updateRequest);
            }
            catch (Exception ex)
            {
                _canExecuteInstallCommand = true;
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() =>
                {
                    ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message);
                }, DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// The state argument is the encrypted request string built in ExecuteInstallCommand and is
        /// passed on through ToString.
        /// </summary>
        private void HandleAutoUpdate(object state)
        {
            try
            {
                _isTryingToInstall = true;
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Calling Galsavio Communication Center Service For Application Update"));
                bool result = Proxy.ProxySingleton.Instance.ProcessAutoUpdate(state.ToString());
                // A false result re-enables Install and, on the UI thread, offers the manual
                // update tool as an alternative.
                if (result == false)
                {
                    _canExecuteInstallCommand = true;
                    ParentWindow.InvokeIfRequired(() =>
                    {
                        if (ServiceProvider.Resolve<IMessageBoxService>().ShowYesNo("It was not possible to handle the auto-update.\n\nThe user logged on Galsavio Communication Center Service does not have the required permissions.\n\nWould you like to start the Manual Update Tool?\n - This will close Galsavio Communication Center", CustomDialogIcons.Question) == CustomDialogResults.Yes)
                        {
                            // The tool is looked up in the folder of the executing assembly's
                            // first module; if it is missing, the dialog reports that and the
                            // application keeps running.
                            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                            if (!File.Exists(Path.Combine(dir, "AutoUpdate.ManualTool.exe")))
                            {
                                ServiceProvider.Resolve<IMessageBoxService>().ShowError("The manual update tool could not be found.\n\nPlease try again or contact Galsavio Technologies A/S");
                                return;
                            }
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "Starting manual update tool"));
                            Process.Start(Path.Combine(dir, "AutoUpdate.ManualTool.exe"));
                            // The process exits with code -1 straight after launching the manual
                            // tool.
                            Environment.Exit(-1);
                        }
                    }, DispatcherPriority.DataBind);
                }
            }
            catch (Exception ex)
            {
                // Any exception re-enables Install, is logged, and is shown to the user on the UI
                // thread.
                _canExecuteInstallCommand = true;
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ParentWindow.InvokeIfRequired(() =>
                {
                    ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message);
                }, DispatcherPriority.DataBind);
            }
            finally
            {
                // Runs on every path, so Close is enabled again whatever the outcome of the
                // service call.
                _isTryingToInstall = false;
            }
           
        }
    }
}
