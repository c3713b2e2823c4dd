namespace Galsavio.Communication.Center.Views
{
    using System.Windows.Controls;

    public partial class MonitorView : UserControl
    {
        public MonitorView()
        {
            InitializeComponent();
        }
    }
}
