namespace Galsavio.Communication.Center.Views
{
    using System.Windows.Controls;

    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
