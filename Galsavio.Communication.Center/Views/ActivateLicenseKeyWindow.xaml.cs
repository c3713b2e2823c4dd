namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class ActivateLicenseKeyWindow : Window
    {
        public ActivateLicenseKeyWindow()
        {
            InitializeComponent();
        }
    }
}
