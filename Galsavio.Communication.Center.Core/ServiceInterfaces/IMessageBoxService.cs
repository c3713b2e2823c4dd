namespace Galsavio.Communication.Center.Core.ServiceInterfaces
{
    public enum CustomDialogIcons { Question, Exclamation, Warning, StopSign }

    public enum CustomDialogResults { Yes, No }

    public enum CustomDialogButtons { Ok, OkCancel, YesNo, YesNoCancel }

    public enum WPFMessageBoxIcon { Information, Question, Warning, Error }

    public interface IMessageBoxService
    {
        void ShowError(string message);

        void ShowInformation(string message);

        CustomDialogResults ShowYesNo(string message, CustomDialogIcons icon);
    }
}
