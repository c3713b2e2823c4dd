namespace Galsavio.Communication.Center.ViewModel
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using Galsavio.Communication.Center.Core.Commands;
    using Galsavio.Communication.Center.Core.ExtensionMethod;
    using Galsavio.Communication.Center.Core.PropertyObserver;
    using Galsavio.Communication.Center.Core.ServiceInterfaces;
    using Galsavio.Communication.Center.Core.Threading;
    using Galsavio.Communication.Center.Core.ViewModels;
    using Galsavio.Communication.Center.License;
    using Galsavio.Communication.Center.SerialEngine;
    using Galsavio.Communication.Center.Utility;

    /// <summary>
    /// Dialog that swaps the current licence key for a newly entered one through the online licence
    /// service, then stores and broadcasts the new licence information.
    /// </summary>
    public class ChangeLicenseViewModel : ViewModelBase
    {
        #region Fields

        private RelayCommand _closeCommand;
        private RelayCommand _activateCommand;

        private String _licenseKey;

        private BackgroundTaskManager<Object> _backgroundWorkerChangeLicense;
        private Boolean _isRunningBackgroundTask;

        private IMessageBoxService _messageBoxService;
        /// <summary>
        /// Built once and shared by all instances so each change notification for EnteredLicenseKey
        /// reuses the same event args.
        /// </summary>
        private static PropertyChangedEventArgs _licenseKeyChangeArgs = ObservableHelper.CreateArgs<ChangeLicenseViewModel>(x => x.EnteredLicenseKey);

        #endregion Fields

        #region Constructors

        public ChangeLicenseViewModel()
        {
            _messageBoxService = ServiceProvider.Resolve<IMessageBoxService>();
            this.SetupCommands();
            this.SetupBackgroundThread();
        }

        #endregion Constructors

        #region Methods

        private void SetupCommands()
        {
            // Closing is blocked while the licence request runs, so the popup cannot be closed
            // before the callback reports back.
            _closeCommand = new RelayCommand(x =>{ base.CloseActivePopupCommand.Execute(null); }, x => !_isRunningBackgroundTask);
            _activateCommand = new RelayCommand(x => this.ExecuteActivateCommand(), x => CanExecuteActivateCommand());
        }

        private void SetupBackgroundThread()
        {
            this._backgroundWorkerChangeLicense = new BackgroundTaskManager<Object>(
                () => this.ChangeLicenseKey(),
                x => this.ChangeLicenseCallback(x));
        }

        /// <summary>
        /// Receives whatever ChangeLicenseKey returned: null ends silently, an Exception is
        /// reported, anything else is treated as the service's licence result.
        /// </summary>
        private void ChangeLicenseCallback(Object value)
        {
            // Cleared first so Close and Activate become available again on every outcome,
            // including the early returns.
            _isRunningBackgroundTask = false;

            if (value == null)
            {
                return;
            }

            if (value is Exception)
            {
                var e = value as Exception;

                // Messages tagged "DC_ERROR|" are shown to the user, using only the text after the
                // first '|'; the upper-casing makes the tag match regardless of case.
                if (e.Message.ToUpper().Contains("DC_ERROR|"))
                {
                    var window = ViewModelBase.ParentWindow;
                    window.InvokeIfRequired(() => _messageBoxService.ShowError(e.Message.Split('|')[1] + "\n\nIf the problem continues please contact Northwind Solutions for further information"), System.Windows.Threading.DispatcherPriority.DataBind);

                    return;
                }
                else if (e is System.ServiceModel.EndpointNotFoundException)
                {
                    var window = ViewModelBase.ParentWindow;
                    window.InvokeIfRequired(() => _messageBoxService.ShowError("Could not connect to Galsavio Communication Center License Service\n\nIf the problem continues please contact Northwind Solutions for further information"), System.Windows.Threading.DispatcherPriority.DataBind);
                    return;
                }


                // Only unexpected exceptions are logged; the two cases above go straight to the
                // user.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                var windowAction = ViewModelBase.ParentWindow;
                windowAction.InvokeIfRequired(() => this._messageBoxService.ShowError("It was not possible to activate the licensekey\n\nPlease refer to log for more information\n\nIf the problem continues please contact Northwind Solutions for further information"), System.Windows.Threading.DispatcherPriority.DataBind);

                return;
            }

            try
            {
                string stringToBeConverted = this.ConvertResultToEncryptedLine(value.ToString());

                var serialEngine = new SerialEngine("DCS");
                try
                {
                    // The licence information is written to the directory of the executing
                    // assembly's first module.
                    serialEngine.UpdateLicenseInformation(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), stringToBeConverted);
                    // Once new licence information is stored, the cached client licence list is
                    // cleared.
                    HandleClientSerialNumbers.ClearLicenseList();
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    // Replaces the underlying error with a user-facing message; the outer catch
                    // shows it.
                    throw new ArgumentException("Internal error occured in Galsavio Communication Center\n\nPress OK to close Galsavio Communication Center");
                }

                // Reloaded from what was just written, so listeners are notified with the stored
                // licence data.
                this.UserActivationInfo = serialEngine.ReadHiddenFile();
                this.UserActivationInfo.ResetNumberOfRegisteredWifiClients();

                Window windowInvoke1 = ViewModelBase.ParentWindow;
                windowInvoke1.InvokeIfRequired(() =>
                {
                    // Runs on the window's dispatcher so subscribers to
                    // "LicenseInformationChanged" are updated on the UI thread before the popup
                    // closes.
                    Mediator.NotifyColleagues<UserActivationInfo>("LicenseInformationChanged", UserActivationInfo);

                    _messageBoxService.ShowInformation("Your license key was successfully activated\n\nThe new license is applied and ready for use");
                    base.CloseActivePopupCommand.Execute(null);
                }, System.Windows.Threading.DispatcherPriority.DataBind);
            }
            catch (Exception exception)
            {
                var e = exception;
                ViewModelBase.ParentWindow.InvokeIfRequired(() => this._messageBoxService.ShowError(e.Message), System.Windows.Threading.DispatcherPriority.DataBind);
            }
        }

        private String ConvertResultToEncryptedLine(String result)
        {
            var serialEngine = new SerialEngine();
            this._isRunningBackgroundTask = false;

            return serialEngine.ConvertToValidLicenseInformation(result);
        }

        /// <summary>
        /// Runs on the background worker. Failures are returned rather than thrown so the callback
        /// handles every outcome.
        /// </summary>
        private Object ChangeLicenseKey()
        {
            _isRunningBackgroundTask = true;
            try
            {
                using (var proxy = new Core.GalsavioLicenseServer.GalsavioLicenseServer())
                {
                    proxy.Proxy = this.GetProxy();

                    // Sends the machine ID, the current key without dashes, and the entered key
                    // without dashes or spaces.
                    var result = proxy.ChangeLicense(this.UserActivationInfo.MachineID, this.LicenseKey.Replace("-", ""), this.EnteredLicenseKey.Replace("-", "").Replace(" ", ""));

                    return result;
                }
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private Boolean CanExecuteActivateCommand()
        {
            // A key counts as complete only with exactly 25 characters after dashes and spaces are
            // removed, e.g. "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY" has 25.
            return !String.IsNullOrEmpty(this.EnteredLicenseKey) && EnteredLicenseKey.Replace("-", "").Replace(" ", "").Length == 25 && !_isRunningBackgroundTask;
        }

        private void ExecuteActivateCommand()
        {
            // Spaces are kept here, so a key that differs from the current one only by spaces
            // still goes to the service.
            if (this.EnteredLicenseKey.Replace("-", "") == this.LicenseKey.Replace("-", ""))
            {
                _messageBoxService.ShowInformation("The license key is equal with the current key");
                return;
            }

            this._backgroundWorkerChangeLicense.RunBackgroundTask();
        }

        #endregion Methods

        #region Properties

        public String EnteredLicenseKey
        {
            get { return _licenseKey; }
            set
            {
                _licenseKey = value;
                NotifyPropertyChanged(_licenseKeyChangeArgs);
            }
        }

        public RelayCommand CloseCommand
        {
            get { return _closeCommand; }
        }

        public RelayCommand ActivateCommand
        {
            get { return _activateCommand; }
        }

        #endregion Properties
    }
}
