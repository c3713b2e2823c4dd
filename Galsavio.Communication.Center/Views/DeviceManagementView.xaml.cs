namespace Galsavio.Communication.Center.Views
{
    using System.Windows.Controls;

    public partial class DeviceManagementView : UserControl
    {
        public DeviceManagementView()
        {
            InitializeComponent();
        }
    }
}
