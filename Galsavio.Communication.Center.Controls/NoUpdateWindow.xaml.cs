/*
 * A window the user can drag by pressing a mouse button on it.
 */
namespace Galsavio.Communication.Center.Controls
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for NoUpdateWindow.xaml
    /// </summary>
    public partial class NoUpdateWindow : Window
    {
        public NoUpdateWindow()
        {
            InitializeComponent();

            this.MouseDown += (o, s) =>
            {
                try
                {
                    // MouseDown fires for any button, but DragMove throws unless the left button
                    // is down.
                    this.DragMove();
                }
                catch
                {
                }
            };
        }
    }
}
