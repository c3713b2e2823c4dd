namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class ChangeDeviceSerialNumberWindow : Window
    {
        public ChangeDeviceSerialNumberWindow()
        {
            InitializeComponent();
        }
    }
}
