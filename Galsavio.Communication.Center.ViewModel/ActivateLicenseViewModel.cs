/*
 * Backs the license activation dialog: it validates the name, organization, email and 25-character
 * key the user enters, and on activation hands ActivateLicenseKey to a BackgroundTaskManager, with
 * ChangeLicenseCallback as its callback. The task stops the service and calls the license web
 * service, returning null, an Exception or the server response. The callback turns each outcome
 * into a message box or, on success, decrypts the response, re-encrypts a rebuilt record, stores
 * it through SerialEngine, announces it, restarts the service and closes the popup.
 * IsRunningBackgroundJob, set at the start of the task, gates both commands while the work runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Galsavio.Communication.Center.Core;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.ExtensionMethod;
using Galsavio.Communication.Center.Core.PropertyObserver;
using Galsavio.Communication.Center.Core.Threading;
using Galsavio.Communication.Center.Core.GalsavioLicenseServer;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.SerialEngine;
using Galsavio.Communication.Center.Utility;

namespace Galsavio.Communication.Center.ViewModel
{
    /// <summary>
    /// Implements IDataErrorInfo so that bound fields are validated through the string indexer,
    /// which also records each current message in Errors.
    /// </summary>
    public class ActivateLicenseViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        #region Members

        //Dictionary holding objects for errors occured in view
        private readonly Dictionary<string, string> _errors = new Dictionary<string, string>();

        //Command upon closing the view
        private RelayCommand _closeCommand;

        //Command used to activate the license 
        private RelayCommand _activateCommand;

        //License key string
        private string _licenseKey;

        //Name string
        private string _name;

        //Organization string
        private string _organization;

        //Email string
        private string _email;

        //Backgroundworker taking care of UI interaction upon change of license
        private BackgroundTaskManager<object> _backgroundWorkerChangeLicense;

        //Bool saying whether backgorund worker is running
        private bool _isRunningBackgroundTask;

        #endregion

        #region PropertyChangedEventArgs

        /// <summary>
        /// Each notification argument is built once from a property lambda and reused on every
        /// change of that property.
        /// </summary>
        private static readonly PropertyChangedEventArgs _licenseKeyChangeArgs = ObservableHelper.CreateArgs<ActivateLicenseViewModel>(x => x.EnteredLicenseKey);
        private static readonly PropertyChangedEventArgs _isRunningBackgroundTaskChangeArgs = ObservableHelper.CreateArgs<ActivateLicenseViewModel>(x => x.IsRunningBackgroundJob);
        private static readonly PropertyChangedEventArgs _isNotRunningBackgroundTaskChangeArgs = ObservableHelper.CreateArgs<ActivateLicenseViewModel>(x => x.IsNotRunningBackgroundJob);
        private static readonly PropertyChangedEventArgs _nameChangeArgs = ObservableHelper.CreateArgs<ActivateLicenseViewModel>(x => x.Name);
        private static readonly PropertyChangedEventArgs _organizationChangeArgs = ObservableHelper.CreateArgs<ActivateLicenseViewModel>(x => x.Organization);
        private static readonly PropertyChangedEventArgs _emailChangeArgs = ObservableHelper.CreateArgs<ActivateLicenseViewModel>(x => x.Email);

        #endregion

        #region Constructor

        public ActivateLicenseViewModel()
        {
            // Close stays disabled while the activation task runs, so the popup cannot be
            // dismissed mid-activation.
            _closeCommand = new RelayCommand(x => CloseActivePopupCommand.Execute(null), x=>!_isRunningBackgroundTask);

            // Activation is enabled only while CanExecuteActivateCommand returns true.
            _activateCommand = new RelayCommand(x => ExecuteActivateCommand(), x => CanExecuteActivateCommand());

            // ActivateLicenseKey is the task, and its return value is what ChangeLicenseCallback
            // receives: null, an Exception or the server response.
            _backgroundWorkerChangeLicense = new BackgroundTaskManager<object>(() => ActivateLicenseKey(), x => ChangeLicenseCallback(x));
        }

        #endregion

        #region GalsavioActivate command and callback


        /// <summary>
        /// Method connecting to the license server and
        /// sending the information to the server
        /// </summary>
        /// <returns></returns>
        private object ActivateLicenseKey()
        {
            // The busy flag is raised inside the task, not in ExecuteActivateCommand; the null and
            // exception outcomes clear it through the property, while the success path clears only
            // the backing field.
            IsRunningBackgroundJob = true;

            #region Stop Galsavio Communication Center Service

            //Stop Galsavio Communication Center Service
            try
            {
                // The service is stopped before activation and is started again only on the
                // success path of ChangeLicenseCallback.
                ServiceUtility.StopBelmeVik();
            }
            catch (Exception)
            {
                ParentWindow.InvokeIfRequired(() => ServiceProvider.Resolve<IMessageBoxService>().ShowError("Please Run Galsavio Communication Center with Administraive rights. \r\nIt was not possible to activate the license, because the Galsavio Communication Center Service could not be shut down.\n\nIf the problem continues please contact Galsavio Technologies A/S for assistance")
                    , DispatcherPriority.DataBind);
                // The error has already been shown, so returning null makes the callback do
                // nothing but reset the busy flag.
                return null;
            }

            #endregion

            #region Activate License

            try
            {
                using (var ws = new GalsavioLicenseServer())
                {
                    ws.Proxy = GetProxy();


                    // Dashes and spaces are stripped from the key before sending, so
                    // "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY" goes out as 25 characters; the machine ID
                    // and the installed version come from UserActivationInfo.
                    return
                        ws.ActivateGalsavioCommunicationCenter(Name, Organization, Email, UserActivationInfo.MachineID, EnteredLicenseKey.Replace("-", "").Replace(" ", ""), UserActivationInfo.CurrentInstalledVersion);

                }

            }
            catch (Exception ex)
            {
                // Exceptions are returned, not thrown, so that the callback can pick the message
                // by exception type.
                return ex;
            }

            #endregion
        }

        /// <summary>
        /// Method connected as callback for the GalsavioActivateCommand.
        /// Mwthod takes object as a paramater. Object contains the response
        /// received from the Webserver (Encrypted string)
        /// </summary>
        /// <param name="value"></param>
        private void ChangeLicenseCallback(object value)
        {
            #region If loaded object is not received

            // Null means the service could not be stopped and the user has already been told, so
            // only the busy flag is reset.
            if (value == null)
                IsRunningBackgroundJob = false;

            #endregion

                #region If value are of type Exception

            else if (value is Exception)
            {
                var x = value as Exception;

                // A message with the DC_ERROR| marker, matched case-insensitively, is shown using
                // the segment after the first '|'; for example, "DC_ERROR|Key already used" shows
                // "Key already used".
                if (x.Message.ToUpper().Contains("DC_ERROR|"))
                    ParentWindow.InvokeIfRequired(
                        () => ServiceProvider.Resolve<IMessageBoxService>().ShowError(
                            x.Message.Split('|')[1] + "\n\nIf the problem continues please contact Galsavio Technologies A/S for further information"),
                        DispatcherPriority.DataBind);

                else if (x is System.ServiceModel.EndpointNotFoundException)
                    ParentWindow.InvokeIfRequired(
                        () => ServiceProvider.Resolve<IMessageBoxService>().ShowError(
                            "Could not connect to Galsavio Communication Center License Service\n\nIf the problem continues please contact Galsavio Technologies A/S for further information"),
                        DispatcherPriority.DataBind);

                else
                {
                    // Only unrecognised exceptions are logged; the user sees a generic message
                    // that points to the log.
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, x.Message, x));
                    ParentWindow.InvokeIfRequired(
                        () => ServiceProvider.Resolve<IMessageBoxService>().ShowError(
                            "It was not possible to activate the licensekey\n\nPlease refer to log for more information\n\nIf the problem continues please contact Galsavio Technologies A/S for further information"),
                        DispatcherPriority.DataBind);
                }

                // All three exception branches reset the busy flag through the property, so the
                // dialog and its commands become usable again.
                IsRunningBackgroundJob = false;
            }

            #endregion

                #region Save new License information

                else
            {
                // Any failure while parsing or saving lands in the catch below, which shows the
                // exception message to the user; that is why the ArgumentExceptions thrown in this
                // block carry user-facing text.
                try
                {
                    //Initialize X
                    var x = "0";

                    //Decrypt and split match-string
                    var match = EncryptionDecryption.Decrypt(value.ToString());
                    // The decrypted response must hold at least five comma-separated fields, read
                    // in order as serial, license type, a third field, name and organization.
                    if (match.Split(',').Length < 5) throw new ArgumentException("The response received from server was invalid\n\nPlease Contact Galsavio Technologies A/S for further information");

                    var serial = match.Split(',')[0]; 
                    var lType = match.Split(',')[1];
                    // Enum.Parse throws if the type text names no LicenseType member, which ends
                    // in the error box from the catch below.
                    var licenseType = (LicenseType)Enum.Parse(typeof(LicenseType), lType);
                    var exp = match.Split(',')[2];
                    var name = match.Split(',')[3];
                    var orga = match.Split(',')[4];
                    var isTrial = false;

                    // An optional sixth field means different things by type. For Time_Trial,
                    // Floating_Time_Trial and Floating_Time_Online it is kept as text in x. For
                    // every other type it is parsed as the Boolean trial flag, and Boolean.Parse
                    // throws on text other than true or false.
                    if (match.Split(',').Length > 5)
                    {
                        if (licenseType != LicenseType.Time_Trial && licenseType != LicenseType.Floating_Time_Trial &&
                            licenseType != LicenseType.Floating_Time_Online)
                            isTrial = Boolean.Parse(match.Split(',')[5]);
                        else x = match.Split(',')[5];
                    }

                    // Only the backing field is cleared, so no change notification is raised here;
                    // on a later failure the catch below resets the flag again through the
                    // property.
                    _isRunningBackgroundTask = false;

                    // Builds the seven-field stored record. For example, a non-trial response with
                    // only five fields ends in ",False,0", because isTrial defaults to false and x
                    // to "0".
                    var newLicenseInformation = new StringBuilder();
                    newLicenseInformation.Append(EnteredLicenseKey.Replace("-", "")).Append(",");    //Serial key
                    newLicenseInformation.Append(serial.Replace("-", "")).Append(",");               //Hashed serial key from server
                    newLicenseInformation.Append(lType).Append(",");                                 //licensetype
                    newLicenseInformation.Append(name).Append(",");                                  //User
                    newLicenseInformation.Append(orga).Append(",");                                  //Organization
                    newLicenseInformation.Append(isTrial).Append(",");                               //Trial
                    newLicenseInformation.Append(x);                                                 //Expiration

                    try
                    {
                        // The encrypted record is written through SerialEngine for the directory
                        // of the executing assembly's first module. UserActivationInfo is then
                        // reloaded from the hidden file, so it reflects what was stored.
                        var serialEngine = new SerialEngine.SerialEngine("DCS");
                        serialEngine.UpdateLicenseInformation(
                            Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName),
                            EncryptionDecryption.Encrypt(newLicenseInformation.ToString()));

                        UserActivationInfo = serialEngine.ReadHiddenFile();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                        // Storage failures are logged in detail, but the user only sees a generic
                        // message raised to the outer catch.
                        throw new ArgumentException(
                            "Internal error occured in Galsavio Communication Center\n\nPress OK to close Galsavio Communication Center");
                    }

                    // Through InvokeIfRequired, colleagues receive the reloaded info through the
                    // mediator before the service is restarted, the success message is shown and
                    // the popup is closed.
                    ParentWindow.InvokeIfRequired(() =>
                    {
                        Mediator.NotifyColleagues("LicenseInformationChanged", UserActivationInfo);
                        ServiceUtility.StartBelmeVik();
                        ServiceProvider.Resolve<IMessageBoxService>().ShowInformation(
                            "Your license key was successfully activated\n\nThe new license is applied and ready for use");
                        CloseActivePopupCommand.Execute(null);
                    }
                    , DispatcherPriority.DataBind);

                }
                catch (Exception ex)
                {
                    // Reset through the property so that bindings and both commands see the
                    // change.
                    IsRunningBackgroundJob = false;
                    ParentWindow.InvokeIfRequired(() => ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message)
                        , DispatcherPriority.DataBind);
                }
            }

            #endregion
        }

        /// <summary>
        /// Checks whether the license key, mail, name and organization
        /// is entered to activate the license key
        /// </summary>
        /// <returns></returns>
        private bool CanExecuteActivateCommand()
        {
            // Uses the same field rules as the indexer, so the button is disabled whenever a field
            // would show an error, and also while the task runs. The key must have 25 characters
            // after dashes and spaces are removed.
            return (
                !String.IsNullOrEmpty(EnteredLicenseKey)
                && EnteredLicenseKey.Replace("-", "").Replace(" ", "").Length == 25
                && !IsRunningBackgroundJob
                && !String.IsNullOrEmpty(Name)
                && !String.IsNullOrEmpty(Organization)
                && !String.IsNullOrEmpty(Email)
                && Email.IsValidEmail()
                );
        }

        /// <summary>
        /// Executes the GalsavioActivateCommand.
        /// Runs a BackgroundTask with the method
        /// </summary>
        private void ExecuteActivateCommand()
        {
            // Only starts the task; the busy flag is raised inside ActivateLicenseKey.
            _backgroundWorkerChangeLicense.RunBackgroundTask();
        }

        #endregion

        #region Properties

        #region EnteredLicenseKey

        /// <summary>
        /// Gets and sets the licensekey entered
        /// </summary>
        public string EnteredLicenseKey
        {
            get { return _licenseKey; }
            set
            {
                _licenseKey = value;
                NotifyPropertyChanged(_licenseKeyChangeArgs);
            }
        }

        #endregion

        #region GalsavioActivateCommand

        /// <summary>
        /// Gets the CloseCommand
        /// </summary>
        public RelayCommand CloseCommand
        {
            get { return _closeCommand; }
        }

        /// <summary>
        /// Gets the GalsavioActivateCommand
        /// </summary>
        public RelayCommand ActivateCommand
        {
            get { return _activateCommand; }
        }

        #endregion

        #region IsRunningBackgroundJob

        /// <summary>
        /// Gets and sets whether Baackroundworker is running
        /// </summary>
        public bool IsRunningBackgroundJob
        {
            get { return _isRunningBackgroundTask; }
            set
            {
                _isRunningBackgroundTask = value;
                // IsNotRunningBackgroundJob is derived from the same field, so both notifications
                // are raised.
                NotifyPropertyChanged(_isRunningBackgroundTaskChangeArgs);
                NotifyPropertyChanged(_isNotRunningBackgroundTaskChangeArgs);

            }
        }

        /// <summary>
        /// Gets whether BackgroundWorker is not running
        /// </summary>
        public bool IsNotRunningBackgroundJob
        {
            get
            {
                return !_isRunningBackgroundTask;
            }
        }

        #endregion

        #region Name

        /// <summary>
        /// Gets and sets the name of the user
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyPropertyChanged(_nameChangeArgs);
            }
        }

        #endregion

        #region Organization

        /// <summary>
        /// Gets and sets the organization entered by user
        /// </summary>
        public string Organization
        {
            get { return _organization; }
            set
            {
                _organization = value;
                NotifyPropertyChanged(_organizationChangeArgs);
            }
        }

        #endregion

        #region Email

        /// <summary>
        /// Gets and sets the email-address entered by user
        /// </summary>
        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                NotifyPropertyChanged(_emailChangeArgs);
            }
        }

        #endregion

        #region Change License errors

        /// <summary>
        /// Gets the dictionary holding the possible errors occuring at the view
        /// </summary>
        public Dictionary<string, string> Errors
        {
            get { return _errors; }
        }

        #endregion

        #region Indexers and validation

        /// <summary>
        /// Field validation for the ActivateLicenseView
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public string this[string columnName]
        {
            get
            {
                string result = string.Empty;
                // The previous entry for this property is removed first, so Errors holds at most
                // one current message per property and the Add below cannot hit a duplicate key.
                Errors.Remove(columnName);

                switch (columnName)
                {
                    case "Name": if (string.IsNullOrEmpty(Name)) result = "The name cannot be empty";
                        break;

                    case "Organization": if (string.IsNullOrEmpty(Organization))
                            result = "The organization cannot be empty";
                        break;

                    // Emptiness is checked before IsValidEmail is called on the value.
                    case "Email":
                        if (string.IsNullOrEmpty(Email)) result = "The Email cannot be empty";
                        else if (!Email.IsValidEmail()) result = "The entered email is not valid";
                        break;

                    case "EnteredLicenseKey":
                        if (string.IsNullOrEmpty(EnteredLicenseKey))
                            result = "The license key cannot be empty";
                        else if (EnteredLicenseKey.Replace("-", "").Replace(" ", "").Length != 25)
                            result = "Invalid license key entered\n\nThe license key is 25 characters";
                        break;
                    // Properties without rules validate to the empty string, which means no error.
                    default: break;
                }

                if (!string.IsNullOrEmpty(result))
                    Errors.Add(columnName, result);
                return result;
            }
        }

        /// <summary>
        /// Gets the error of the object as a whole; always null
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        
        #endregion

        #endregion
    }
}
