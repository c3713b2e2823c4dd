/*
 * Backs the license-expired popup, exposing a close command that forwards to
 * CloseActivePopupCommand and an order command property.
 */
using Galsavio.Communication.Center.Core;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.ViewModels;

namespace Galsavio.Communication.Center.ViewModel
{
    public class LicenseExpiredViewModel : ViewModelBase
    {
        public LicenseExpiredViewModel()
        {
        }

        public RelayCommand CloseCommand
        {
            get
            {
                // A new RelayCommand is created on each read of this property.
                return new RelayCommand(x=>CloseActivePopupCommand.Execute(null));
            }
        }

        public RelayCommand OrderCommand
        {
            get { return null; }
        }
    }
}
