/*
 * Backs the no-update dialog; its only command closes the active popup through the inherited
 * CloseActivePopupCommand.
 */
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.SerialEngine;

namespace Galsavio.Communication.Center.ViewModel
{
  public class NoUpdateViewModel : ViewModelBase
  {
    public NoUpdateViewModel()
    {
    }

    public RelayCommand CloseCommand
    {
      // A new RelayCommand is built on each get.
      get { return new RelayCommand(x => CloseActivePopupCommand.Execute(null)); }
    }
  }
}
