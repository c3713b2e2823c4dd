namespace Galsavio.Communication.Center.Views
{
    using System.Windows.Controls;

    public partial class DefaultStartupView : UserControl
    {
        public DefaultStartupView()
        {
            InitializeComponent();
        }
    }
}
