namespace Galsavio.Communication.Center.Views
{
    using System.Windows.Controls;

    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
