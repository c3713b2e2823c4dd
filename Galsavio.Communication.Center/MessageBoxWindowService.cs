namespace Galsavio.Communication.Center
{
    using System.Windows;
    using Core.ServiceInterfaces;
    using Core.ViewModels;
    using ViewModel;

    /// <summary>
    /// Shows the client's own message box window (WPFMessageBoxWindowViewModel) in place of the
    /// system message box that Core registers by default.
    /// </summary>
    public class MessageBoxWindowService : IMessageBoxService
    {
        private const string Title = "Galsavio Communication Center";

        private static bool? Show(string message, CustomDialogButtons buttons, WPFMessageBoxIcon icon)
        {
            // Callers on pool threads too: the window is made on the UI thread
            return Application.Current.Dispatcher.Invoke(() => ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>()
                .ShowDialog("WPFMessageBoxWindow", new WPFMessageBoxWindowViewModel(message, Title, buttons, icon)));
        }

        public void ShowError(string message)
        {
            Show(message, CustomDialogButtons.Ok, WPFMessageBoxIcon.Error);
        }

        public void ShowInformation(string message)
        {
            Show(message, CustomDialogButtons.Ok, WPFMessageBoxIcon.Information);
        }

        public CustomDialogResults ShowYesNo(string message, CustomDialogIcons icon)
        {
            var boxIcon = icon == CustomDialogIcons.Question ? WPFMessageBoxIcon.Question : WPFMessageBoxIcon.Warning;
            return Show(message, CustomDialogButtons.YesNo, boxIcon) == true ? CustomDialogResults.Yes : CustomDialogResults.No;
        }
    }
}
