namespace Galsavio.Communication.Center
{
    using System.Windows;
    using DataContractLibrary;
    using ViewModel;

    /// <summary>
    /// The main window: the menu of the view model's commands and its current page; it keeps its
    /// size and place in CurrentStatus.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            var status = CurrentStatus.Instance;
            // -1 (the default) means no size or place has been kept yet.
            if (status.Width > 0 && status.Height > 0)
            {
                Width = status.Width;
                Height = status.Height;
                Left = status.Point_X;
                Top = status.Point_Y;
                WindowStartupLocation = WindowStartupLocation.Manual;
            }

            Closing += (s, e) =>
            {
                status.Width = (int)ActualWidth;
                status.Height = (int)ActualHeight;
                status.Point_X = (int)Left;
                status.Point_Y = (int)Top;
            };
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindowViewModel)DataContext).ExecuteSupportHelp();
        }
    }
}
