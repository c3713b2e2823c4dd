/*
 * A window that, once loaded, endlessly fades its stack panel's opacity between 0.2 and 1 and
 * back. The user can drag it with the left mouse button. CloseWindow closes it through the
 * InvokeIfRequired extension.
 */
namespace Galsavio.Communication.Center.Controls
{
    using Core.ExtensionMethod;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Interaction logic for LoadingScreen.xaml
    /// </summary>
    public partial class LoadingScreen : Window
    {
        public LoadingScreen()
        {
            InitializeComponent();

            this.Loaded += (o, s) =>
            {
                var storyboard = new Storyboard();
                // This is 1 second 700 ms each way, so with AutoReverse one full 0.2 → 1 → 0.2
                // cycle takes 3.4 seconds.
                var duration = new TimeSpan(0, 0, 0, 1, 700);

                // Create a DoubleAnimation to animate the stack panel's opacity property.
                DoubleAnimation animation = new DoubleAnimation();
                animation.From = 0.2;
                animation.To = 1;
                animation.Duration = new Duration(duration);
                animation.RepeatBehavior = RepeatBehavior.Forever;
                animation.AutoReverse = true;

                // Configure the animation to target the stack panel's Opacity property.
                Storyboard.SetTargetName(animation, this.stackPanel.Name);
                Storyboard.SetTargetProperty(animation, new PropertyPath(StackPanel.OpacityProperty));

                // Add the animation to the storyboard.
                storyboard.Children.Add(animation);

                // The window is passed as the containing object so the target name resolves within
                // its name scope.
                storyboard.Begin(this);
            };

            this.MouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    // DragMove throws InvalidOperationException unless the left button is down,
                    // and the empty catch discards that.
                    this.DragMove();
                }
                catch
                {
                }
            };
        }

        public void CloseWindow()
        {
            this.InvokeIfRequired(() =>
            {
                this.Close();
            });
        }
    }
}
