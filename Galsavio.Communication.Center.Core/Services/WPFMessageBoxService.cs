using System.Windows;
using Galsavio.Communication.Center.Core.ServiceInterfaces;

namespace Galsavio.Communication.Center.Core.Services
{
    /// <summary>
    /// Represent an implementation of the IMessageBoxService interface, which shows WPF message boxes.
    /// </summary>
    public class WPFMessageBoxService : IMessageBoxService
    {
        private const string Caption = "Galsavio Communication Center";

        public void ShowError(string message)
        {
            MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowInformation(string message)
        {
            MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public CustomDialogResults ShowYesNo(string message, CustomDialogIcons icon)
        {
            MessageBoxImage image = MessageBoxImage.Question;
            switch (icon)
            {
                case CustomDialogIcons.Exclamation:
                    image = MessageBoxImage.Exclamation;
                    break;
                case CustomDialogIcons.Warning:
                    image = MessageBoxImage.Warning;
                    break;
                case CustomDialogIcons.StopSign:
                    image = MessageBoxImage.Stop;
                    break;
            }
            return MessageBox.Show(message, Caption, MessageBoxButton.YesNo, image) == MessageBoxResult.Yes
                       ? CustomDialogResults.Yes
                       : CustomDialogResults.No;
        }
    }
}
