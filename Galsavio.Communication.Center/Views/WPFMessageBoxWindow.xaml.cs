namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class WPFMessageBoxWindow : Window
    {
        public WPFMessageBoxWindow()
        {
            InitializeComponent();
        }
    }
}
