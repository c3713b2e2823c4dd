namespace Galsavio.Communication.Center.Core.ViewModels.Bases
{
    /// <summary>
    /// A page that may refuse to be left, and is told when it is.
    /// </summary>
    public interface INavigateableHelper
    {
        bool CanExitCurrentView { get; }

        void OnExitCurrentView();
    }
}
