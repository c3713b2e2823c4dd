namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class LicenseExpiredForm : Window
    {
        public LicenseExpiredForm()
        {
            InitializeComponent();
        }
    }
}
