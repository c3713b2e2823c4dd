namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class ChangeLicenseKeyWindow : Window
    {
        public ChangeLicenseKeyWindow()
        {
            InitializeComponent();
        }
    }
}
