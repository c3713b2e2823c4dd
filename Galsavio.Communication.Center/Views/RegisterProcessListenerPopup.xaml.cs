namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class RegisterProcessListenerPopup : Window
    {
        public RegisterProcessListenerPopup()
        {
            InitializeComponent();
        }
    }
}
