namespace Galsavio.Communication.Center.Views
{
    using System.Windows;

    public partial class ListScreen : Window
    {
        public ListScreen()
        {
            InitializeComponent();
        }
    }
}
