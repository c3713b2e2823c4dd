namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class ConfigurationErrorScreen : Window
    {
        public ConfigurationErrorScreen()
        {
            InitializeComponent();
        }
    }
}
