/*
 * Backs the About page with commands that check for updates, refresh the license status, change or
 * copy the license key, and open a support dialog. Update checks and license refreshes each go
 * through a BackgroundTaskManager. Its work delegate queries the license or update server and
 * returns a result object, and a completion delegate turns that result into dialogs or messages.
 * The private IsRunningBackgroundTask flag is set at the start of each work delegate and cleared
 * by the result handlers. The update, change-license and refresh commands are disabled while it is
 * set. License changes are broadcast through the Mediator as LicenseInformationChanged, which this
 * class also receives to re-raise LicenseStatus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Galsavio.Communication.Center.Core;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.SerialEngine;
using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.Core.Threading;
using Galsavio.Communication.Center.Core.PropertyObserver;
using Galsavio.Communication.Center.License;
using Galsavio.Communication.Center.Core.ExtensionMethod;
using AutoUpdateDLL;

namespace Galsavio.Communication.Center.ViewModel
{
    /// <summary>
    /// Carries the outcome of a license refresh from the work delegate to
    /// HandleRefreshLicenseResult. OldValue and NewValue hold display text for the message shown to
    /// the user.
    /// </summary>
    public class RefreshLicenseResult
    {
        /// <summary>
        /// NewType means the license type differs from the stored one, ClientAmount means only the
        /// maximum client count differs, and None means nothing changed.
        /// </summary>
        public enum ChangeType
        {
            NewType,
            ClientAmount,
            None
        }

        /// <summary>
        /// A freshly constructed result has Type NewType (the enum's first value) with Success and
        /// HasError both false, which HandleRefreshLicenseResult treats as nothing to report.
        /// </summary>
        public ChangeType Type { get; set; }
        public bool Success { get; set; }
        public bool HasError { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }

        public RefreshLicenseResult()
        {
        }
    }

    public sealed class AboutViewModel : PageViewModel
    {
        private readonly RelayCommand _checkForUpdatesCommand;
        private BackgroundTaskManager<AutoUpdateResult> _backgroundWorkerCheckForUpdates;
        private BackgroundTaskManager<RefreshLicenseResult> _backgroundWorkerRefreshLicense;
        /// <summary>
        /// Busy flag read by the CanExecute delegates of the update, change-license and refresh
        /// commands.
        /// </summary>
        private bool _isRunningBackgroundTask;
        private readonly IMessageBoxService _messageBoxService;
        private readonly RelayCommand _changeLicenseCommand;
        private readonly RelayCommand _copyToClipboardCommand;
        private readonly RelayCommand _refreshLicenseStatusCommand;

        /// <summary>
        /// The event args are built once and reused, so each notification does not rebuild them.
        /// </summary>
        private static readonly PropertyChangedEventArgs _isRunningBackgroundTaskChangeArgs =
      ObservableHelper.CreateArgs<AboutViewModel>(x => x.IsRunningBackgroundTask);

        private static readonly PropertyChangedEventArgs _licenseStatusChangeArgs =
      ObservableHelper.CreateArgs<AboutViewModel>(x => x.LicenseStatus);

        public AboutViewModel()
        {
            DisplayName = "About";

            // Enabled only while IsAllowedToGetUpdate is true and no background task is running.
            _checkForUpdatesCommand = new RelayCommand(ExecuteCheckForUpdates,
                                                       x =>
                                                       IsAllowedToGetUpdate &&
                                                       !IsRunningBackgroundTask);
            _changeLicenseCommand = new RelayCommand(x => ExecuteChangeLicenseCommand(), x => !IsRunningBackgroundTask);
            _copyToClipboardCommand = new RelayCommand(x => ExecuteCopyToClipboardCommand());
            _messageBoxService = ServiceProvider.Resolve<IMessageBoxService>();
            SupportRequestCommand = new RelayCommand(x => ExecuteSupportRequest());
            // Refreshing is not offered on trial licenses; those go through the activation dialog
            // in ExecuteChangeLicenseCommand instead.
            _refreshLicenseStatusCommand = new RelayCommand(x => ExecuteRefreshLicenseStatusCommand(),
                                                            x => !UserActivationInfo.IsTrial && !IsRunningBackgroundTask);
            // Builds both task managers; the update and refresh commands call RunBackgroundTask on
            // them, so they must exist before any command executes.
            SetupBackgroundWorker();
        }

        private void ExecuteSupportRequest()
        {
            ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("SupportHelpPopup", new SupportHelpPopupViewModel());
        }

        private void ExecuteCopyToClipboardCommand()
        {
            // Any exception from the clipboard call is caught and reported as an error message
            // instead of propagating.
            try
            {
                Clipboard.SetText(UserActivationInfo.LicenseKey, TextDataFormat.Text);
                _messageBoxService.ShowInformation("Licensekey successfully copied to Clipboard");
            }
            catch
            {
                _messageBoxService.ShowError("It was not possible to copy the license key to the clipboard.\n\nPlease try again");
            }
        }

        private void ExecuteRefreshLicenseStatusCommand()
        {
            _backgroundWorkerRefreshLicense.RunBackgroundTask();
        }

        private void SetupBackgroundWorker()
        {
            // Work delegate for update checks; whatever it returns, null included, is passed to
            // HandleAutoUpdateResult.
            _backgroundWorkerCheckForUpdates = new BackgroundTaskManager<AutoUpdateResult>(() =>
            {
                IsRunningBackgroundTask = true;

                if (!TestConnection())
                    return new AutoUpdateResult { CouldNotReachDestination = true };

                var daysLeft = DaysLeft;

                // -1 means DaysLeft failed and already showed its own error, so returning null
                // makes the handler only clear the busy flag.
                if (daysLeft == -1)
                    return null;

                // An expired license, or no expiry date from the server, stops the check before
                // the update service is contacted.
                if (daysLeft == 0)
                    return new AutoUpdateResult { IsLicenseExpired = true };

                try
                {
                    List<AutoUpdateDLL.com.galsavio.www.PluginAutoUpdateInformation> plugins = null;
                    // Only plugins that are not Windows services are reported. When no plugins are
                    // installed, plugins stays null, so CheckAutoUpdate receives null rather than
                    // an empty list.
                    if (PluginLicenseHandler.HasPluginInstalled && PluginLicenseHandler.InstalledPlugins_Static != null)
                    {
                        plugins = new List<AutoUpdateDLL.com.galsavio.www.PluginAutoUpdateInformation>();
                        PluginLicenseHandler.InstalledPlugins_Static.Where(x => x.IsWindowsService == false).ToList().ForEach(x => plugins.Add(new AutoUpdateDLL.com.galsavio.www.PluginAutoUpdateInformation { PluginId = x.DecryptedModuleId, Version = x.PluginVersion, PluginName = x.PluginName }));
                    }

                    var result = AutoUpdateManager.CheckAutoUpdate(GetProxy(), UserActivationInfo.LicenseKey, UserActivationInfo.MachineID, UserActivationInfo.CurrentInstalledVersion, true, plugins);
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    // The error box goes through ParentWindow.InvokeIfRequired so it is shown on
                    // the window's dispatcher; the null return then makes the handler just clear
                    // the busy flag.
                    ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError(ex.Message), DispatcherPriority.Send);
                    return null;
                }
            }, result =>
            {
                HandleAutoUpdateResult(result);
            });

            // Work delegate for license refresh. It asks the license server for the current type
            // and client count and compares them with the stored UserActivationInfo. On a
            // difference, it rewrites the local license data, then reports which kind of change
            // happened.
            _backgroundWorkerRefreshLicense = new BackgroundTaskManager<RefreshLicenseResult>(() =>
            {
                try
                {
                    IsRunningBackgroundTask = true;

                    using (var proxy = new Core.GalsavioLicenseServer.GalsavioLicenseServer())
                    {
                        var engine = new SerialEngine.SerialEngine();
                        proxy.Proxy = GetProxy();

                        var result = proxy.GetGalsavioCommunicationLicenseInformation(UserActivationInfo.LicenseKey,
                                                                   UserActivationInfo.MachineID,
                                                                   UserActivationInfo.CurrentInstalledVersion, UserActivationInfo.LicenseType.ToString(), UserActivationInfo.LicenseKey);

                        // The reply is read as comma-separated fields, with type first and client
                        // count second, so fewer than three fields is logged and returned as an
                        // error. For example, a reply with no commas splits into one field and is
                        // rejected.
                        if (result.Split((char)',').Length < 3)
                        {
Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, string.Concat("Unable to retrive the correct information from the licenseserver: ", result), null)); return new RefreshLicenseResult { HasError = true, Success = false }; 
                        }

                        var licenseInformationSplitted = result.Split((char)',');
                        // Enum.Parse throws on a name that is not a LicenseType member; the outer
                        // catch turns that into an error result.
                        var licenseType = (LicenseType)Enum.Parse(typeof(LicenseType), licenseInformationSplitted[0]);
                        var numberOfClients = licenseInformationSplitted[1];
                        var machineId = licenseInformationSplitted[2];

                        // Trial and plugin licenses keep the server's client count. NONE ends the
                        // refresh with a default result for which the handler shows nothing. Every
                        // other type takes its count from GetMaxWIFIClients instead of the server
                        // field.
                        switch (licenseType)
                        {
                            case LicenseType.LITE_15_DAYS_TRIAL:
                            case LicenseType.PRO_30_DAYS_TRIAL:
                            case LicenseType.PLUGIN:
                                break;
                            case LicenseType.NONE:
                                return new RefreshLicenseResult();
                            default:
                                numberOfClients = engine.GetMaxWIFIClients(licenseType.ToString()).ToString();
                                break;
                        }

                        var clients = UserActivationInfo.MaxWIFIClients.ToString();
                        // A type change is checked before a client-count change. The new license
                        // data comes from ChangeLicense, is converted, written beside the
                        // executing assembly and read back, so UserActivationInfo reflects the
                        // written file.
                        if (!Equals(UserActivationInfo.LicenseType, licenseType))
                        {
                            var refeshResult = new RefreshLicenseResult();
                            refeshResult.Type = RefreshLicenseResult.ChangeType.NewType;
                            // Both texts have the form "<type>, <count> clients"; the handler
                            // shows them with underscores replaced by spaces.
                            refeshResult.OldValue = UserActivationInfo.LicenseType + ", " + clients + " clients";
                            refeshResult.NewValue = licenseType + ", " + numberOfClients + " clients";

                            var licenseInformationFromServer =
                                proxy.ChangeLicense(UserActivationInfo.MachineID, UserActivationInfo.LicenseKey,
                                                    UserActivationInfo.LicenseKey);
                            licenseInformationFromServer = engine.ConvertToValidLicenseInformation(licenseInformationFromServer);
                            engine.UpdateLicenseInformation(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), licenseInformationFromServer);
                            UserActivationInfo = engine.ReadHiddenFile();
                            // Broadcast so registered LicenseInformationChanged sinks receive the
                            // reloaded info.
                            Mediator.NotifyColleagues("LicenseInformationChanged", UserActivationInfo);
                            ServiceUtility.StartBelmeVik();

                            // After a license change, the stored client list is cleared and the
                            // registered-client count is reset.
                            HandleClientSerialNumbers.ClearLicenseList();
                            UserActivationInfo.ResetNumberOfRegisteredWifiClients();
                            refeshResult.Success = true;
                            return refeshResult;
                        }

                        // The counts are compared as strings, so a server value of "25" matches a
                        // stored 25, but "025" would count as a change.
                        if (numberOfClients != UserActivationInfo.MaxWIFIClients.ToString())
                        {
                            var refeshResult = new RefreshLicenseResult();
                            refeshResult.Type = RefreshLicenseResult.ChangeType.ClientAmount;
                            refeshResult.OldValue = UserActivationInfo.MaxWIFIClients.ToString();
                            refeshResult.NewValue = numberOfClients;


                            // StopBelmeVik is called before the new count is written and
                            // StartBelmeVik after it; the catch below also calls StartBelmeVik.
                            ServiceUtility.StopBelmeVik();
                            var systemSerialEngine = new SerialEngine.SerialEngine();
                            // The new count is encrypted with EncryptionDecryption.Encrypt before
                            // SerialEngine writes it beside the executing assembly, then the file
                            // is read back.
                            systemSerialEngine.UpdateLicenseClientInformation(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), EncryptionDecryption.Encrypt(numberOfClients));
                            UserActivationInfo = systemSerialEngine.ReadHiddenFile();
                            HandleClientSerialNumbers.ClearLicenseList();
                            UserActivationInfo.ResetNumberOfRegisteredWifiClients();
                            Mediator.NotifyColleagues("LicenseInformationChanged", UserActivationInfo);
                            ServiceUtility.StartBelmeVik();
                            refeshResult.Success = true;
                            return refeshResult;
                        }
                        return new RefreshLicenseResult { Success = true, Type = RefreshLicenseResult.ChangeType.None };
                    }
                }
                catch (Exception ex)
                {
                    // StartBelmeVik is called on any failure, matching the stop/start pairing of
                    // the client-count path.
                    ServiceUtility.StartBelmeVik();
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Unable to refresh license status", ex));
                    return new RefreshLicenseResult { Success = false, HasError = true };
                }
            }, result =>
            {
                HandleRefreshLicenseResult(result);
            });
        }

        /// <summary>
        /// Clears the busy flag first, then shows one message per change type. A result with
        /// Success and HasError both false (the NONE case) shows nothing. LicenseStatus is
        /// re-raised only when the type or count changed.
        /// </summary>
        private void HandleRefreshLicenseResult(RefreshLicenseResult result)
        {
            IsRunningBackgroundTask = false;

            if (result.Success)
            {
                if (result.Type == RefreshLicenseResult.ChangeType.None)
                {
                    ViewModelBase.ServiceProvider.Resolve<IMessageBoxService>().ShowInformation("No new licens information available.");
                    return;
                }
                if (result.Type == RefreshLicenseResult.ChangeType.ClientAmount)
                {
                    NotifyPropertyChanged(_licenseStatusChangeArgs);
                    ViewModelBase.ServiceProvider.Resolve<IMessageBoxService>().ShowInformation("Your license key was successfully refreshed\n\nLicenseStatus was changed from: " + result.OldValue + " to: " + result.NewValue + " Clients.");
                    return;
                }
                if (result.Type == RefreshLicenseResult.ChangeType.NewType)
                {
                    NotifyPropertyChanged(_licenseStatusChangeArgs);
                    ViewModelBase.ServiceProvider.Resolve<IMessageBoxService>().ShowInformation("Your license key was successfully refreshed\n\nLicenseType was changed from: " + result.OldValue.Replace("_", " ") + " to: " + result.NewValue.Replace("_", " "));
                    return;
                }
            }
            else if (result.HasError)
            {
                ViewModelBase.ServiceProvider.Resolve<IMessageBoxService>().ShowInformation("Unable to refresh the license status, try again later - see the log for more information.");
            }
        }

        private void ExecuteChangeLicenseCommand()
        {
            // Trial users get the activation dialog; all others get the change-license dialog.
            if (UserActivationInfo.IsTrial)
            {
                ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("ActivateLicenseKeyWindow", new ActivateLicenseViewModel());
                return;
            }
            ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("ChangeLicenseKeyWindow", new ChangeLicenseViewModel());
        }

        /// <summary>
        /// Receives LicenseInformationChanged through the Mediator, stores the new info and
        /// re-raises LicenseStatus so bound text recomputes.
        /// </summary>
        [Core.Messaging.Mediator.MediatorMessageSink("LicenseInformationChanged", ParameterType = typeof(UserActivationInfo))]
        private void LicenseInformationChangedMessageSink(UserActivationInfo info)
        {
            UserActivationInfo = info;
            NotifyPropertyChanged(_licenseStatusChangeArgs);
        }

        private void HandleAutoUpdateResult(AutoUpdateResult result)
        {

            if (result == null)
            {
                IsRunningBackgroundTask = false;
                return;
            }
            // True only when the plugin list is non-null, non-empty and holds at least one entry
            // with HasUpdate; a null or empty list gives false.
            var hasPluginUpdate = result.PluginAutoUpdateResult != null ? result.PluginAutoUpdateResult.Count > 0 ? result.PluginAutoUpdateResult.FirstOrDefault(x => x.HasUpdate == true) != null : false : false;

            // Expiry is checked before reachability, and only when neither flag is set does the
            // result choose a window. For example, NewVersionExists false with one plugin having
            // HasUpdate still opens the update window.
            if (result.IsLicenseExpired)
            {
               ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("LicenseExpiredForm", new LicenseExpiredViewModel());
            }
            else if (result.CouldNotReachDestination)
            {
                ServiceProvider.Resolve<IMessageBoxService>().ShowError("It was not possible to reach Galsavio Updater Service\n\nPlease verify that you are connected to the Internet and try again");
            }
            else
            {
                if (!result.NewVersionExists && !hasPluginUpdate)
                {
                   ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("NoUpdateWindow", new NoUpdateViewModel());
                }
                else
                {
                  ServiceProvider.Resolve<IUIVisualizerService>().ShowDialog("AutoUpdateWithPluginsWindow", new AutoUpdateViewModel(result));
                }
            }

            // The flag is cleared only after the dialog call returns.
            IsRunningBackgroundTask = false;
        }

        /// <summary>
        /// Raises change notification on every set, even when the value is unchanged.
        /// </summary>
        private bool IsRunningBackgroundTask
        {
            get { return _isRunningBackgroundTask; }
            set
            {
                _isRunningBackgroundTask = value;
                NotifyPropertyChanged(_isRunningBackgroundTaskChangeArgs);
            }
        }

        public RelayCommand CheckForUpdatesCommand
        {
            get { return _checkForUpdatesCommand; }
        }

        public RelayCommand ChangeLicenseCommand
        {
            get { return _changeLicenseCommand; }
        }
        public RelayCommand CopyToClipboardCommand
        {
            get { return _copyToClipboardCommand; }
        }
        public RelayCommand RefreshLicenseStatusCommand
        {
            get { return _refreshLicenseStatusCommand; }
        }
        public RelayCommand SupportRequestCommand { get; private set; }

        private void ExecuteCheckForUpdates(object t)
        {
            _backgroundWorkerCheckForUpdates.RunBackgroundTask();
        }

        /// <summary>
        /// Asks the license server for the key's expiry date and returns whole days left. It
        /// returns 0 when no date comes back or the date has passed, and -1 when the call or
        /// parsing fails. For example, 36 hours left gives Days 1, while 5 hours left gives Days 0
        /// with positive seconds, so 1 is returned.
        /// </summary>
        private int DaysLeft
        {
            get
            {
                try
                {
                  string expireDate = null;
                  using (var proxy = new Core.GalsavioLicenseServer.GalsavioLicenseServer())
                  {
                    proxy.Proxy = GetProxy();
                    expireDate = proxy.GetExpireDate(UserActivationInfo.LicenseKey);
                  }

                    if (expireDate == null)
                        return 0;

                    // The date must be day-month-year with dashes; any other format throws and
                    // yields -1.
                    var date = DateTime.ParseExact(expireDate, "dd-MM-yyyy", CultureInfo.InvariantCulture);

                    var timeSpan = date.Subtract(DateTime.Now);

                    var daysLeft = timeSpan.Days;

                    if (daysLeft > 0)
                        return daysLeft;

                    if (timeSpan.TotalSeconds > 0)
                        return 1;

                    return 0;
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "AutoUpdate: " + ex.Message, ex));
                    ParentWindow.InvokeIfRequired(() => _messageBoxService.ShowError("Could not connect to Galsavio Communication Center Update Service"),
                                                  DispatcherPriority.DataBind);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Shows registered clients against the licensed maximum, for example "3 / 10 users"; when
        /// IsWIFIEnabled is false a fixed LITE message replaces the count.
        /// </summary>
        public string LicenseStatus
        {
            get
            {
                if (!IsWIFIEnabled)
                    return "TCP / IP Not enabled in LITE Edition";

                return HandleClientSerialNumbers.NumberOfRegisteredClients + " / " + UserActivationInfo.MaxWIFIClients + " users";
            }
        }
    }
}
