namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class SupportHelpPopup : Window
    {
        public SupportHelpPopup()
        {
            InitializeComponent();
        }
    }
}
