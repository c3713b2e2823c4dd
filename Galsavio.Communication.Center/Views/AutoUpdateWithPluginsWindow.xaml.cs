namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class AutoUpdateWithPluginsWindow : Window
    {
        public AutoUpdateWithPluginsWindow()
        {
            InitializeComponent();
        }
    }
}
