using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.License;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Galsavio.Communication.Center.Core.PropertyObserver;
using System.ComponentModel;
using Galsavio.Communication.Center.Utility;

namespace Galsavio.Communication.Center.ViewModel
{
    public class ChangeDeviceSerialNumberViewModel : ViewModelBase
    {
        #region private members
        private string _newSerialNumber;
        private string _currentSerialNumber;
        private static PropertyChangedEventArgs _currentSerialNumberChangeArgs = ObservableHelper.CreateArgs<ChangeDeviceSerialNumberViewModel>(x => x.CurrentSerialNumber);
        private static PropertyChangedEventArgs _newSerialNumberChangeArgs = ObservableHelper.CreateArgs<ChangeDeviceSerialNumberViewModel>(x => x.NewSerialNumber);
        private IMessageBoxService _messageBoxService;
        private ObservableCollection<ClientLicenseObject> _serialNumbers;
        #endregion

        #region public members
        /// <summary>
        /// Initializes the view model with the client's serial numbers and the serial number to replace
        /// </summary>
        /// <param name="serialNumbers">Assign all serial numbers in client</param>
        /// <param name="serial">Serial Number</param>
        public ChangeDeviceSerialNumberViewModel(ObservableCollection<ClientLicenseObject> serialNumbers, string serial)
        {
            _serialNumbers = serialNumbers;
            // Starts empty rather than null, because CanExecuteReplaceCommand calls Trim on it and
            // would throw on null.
            NewSerialNumber = "";
            CurrentSerialNumber = serial;
            _messageBoxService = ServiceProvider.Resolve<IMessageBoxService>();
            CloseCommand = new RelayCommand(x =>
            {
                CloseActivePopupCommand.Execute(false);
            }
            );

            ReplaceCommand = new RelayCommand(x =>
               {
                   ExecuteReplaceCommand();
               },
                    x =>
                    {
                        return CanExecuteReplaceCommand();
                    }
                );          
        }

        #region Properties
        public string CurrentSerialNumber
        {
            get { return _currentSerialNumber; }
            set
            {
                _currentSerialNumber = value;
                NotifyPropertyChanged(_currentSerialNumberChangeArgs);
            }
        }
        public string NewSerialNumber
        {
            get { return _newSerialNumber; }
            set
            {
                _newSerialNumber = value;
                NotifyPropertyChanged(_newSerialNumberChangeArgs);
            }
        }
        public RelayCommand CloseCommand { get;private set; }
        public RelayCommand ReplaceCommand { get; private set; }
        #endregion

        #endregion
        #region Methods

        /// <summary>
        /// Replace is enabled only when the trimmed new serial has at least 6 characters, so "
        /// abc12 " (5 after trimming) stays disabled.
        /// </summary>
        bool CanExecuteReplaceCommand()
        {
            return !(String.IsNullOrEmpty(NewSerialNumber.Trim()))
                && !(NewSerialNumber.Trim().Length < 6);
        }

        void ExecuteReplaceCommand()
        {
            // validate two serial numbers
            if (CurrentSerialNumber.Equals(NewSerialNumber, StringComparison.InvariantCultureIgnoreCase))
            {

                _messageBoxService.ShowInformation("It is not possible to replace the serialnumber."
                    + "\nThe new serialnumber is equal to the current serialnumber.");
                return;
            }
            // validate whether the new serial num doesn't already exist
            if (_serialNumbers.ToList().Find(x => x.SerialNumber.Equals(NewSerialNumber, StringComparison.InvariantCultureIgnoreCase)) != null)
            {
                _messageBoxService.ShowInformation("It is not possible to replace the current serialnumber: "
                + CurrentSerialNumber + " with new serial number: " + NewSerialNumber
                + ".\n\nThe new Serial number is already registered.");
                return;
            }

            // Only a successful replace closes the popup with true. On failure the error is logged
            // and shown, and the dialog stays open so the user can retry.
            try
            {
                HandleClientSerialNumbers.ReplaceExistingSerialNumber(CurrentSerialNumber, NewSerialNumber);
                ServiceProvider.Resolve<IMessageBoxService>().ShowError("Serialnumbers successfully replaced.");
                CloseActivePopupCommand.Execute(true);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ServiceProvider.Resolve<IMessageBoxService>().ShowError("It was not possible to replace the existing license with the new license.\n\n" + ex.Message);
            }
        }
        #endregion
    }
}
