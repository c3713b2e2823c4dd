using Galsavio.Communication.Center.Core.ViewModels;

namespace Galsavio.Communication.Center.ViewModel
{
    /// <summary>
    /// The view model of the support help dialog (opened from the main window and About); the
    /// dialog closes through CloseActivePopupCommand.
    /// </summary>
    public class SupportHelpPopupViewModel : ViewModelBase
    {
        public SupportHelpPopupViewModel()
        {
        }
    }
}
