namespace Galsavio.Communication.Center.Views
{
    using System.Windows.Controls;

    public partial class PluginManagerView : UserControl
    {
        public PluginManagerView()
        {
            InitializeComponent();
        }
    }
}
