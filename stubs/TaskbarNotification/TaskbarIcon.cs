// Stand-in for the tray icon control of the Hardcodet.Wpf.TaskbarNotification library: the
// Windows notification area belongs to the host. Here the custom balloon is a WPF popup shown at
// the bottom right of the work area, with the members the client calls.
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        private DispatcherTimer _balloonCloseTimer;

        /// <summary>
        /// The popup of the balloon that is open, or null.
        /// </summary>
        public Popup CustomBalloon { get; private set; }

        /// <summary>
        /// Shows the element in a balloon popup, replacing an open one; with a timeout (ms) it
        /// closes by itself.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            CloseBalloon();
            CustomBalloon = new Popup
            {
                Child = balloon,
                PopupAnimation = animation,
                AllowsTransparency = true,
                StaysOpen = true,
                Placement = PlacementMode.AbsolutePoint,
                HorizontalOffset = SystemParameters.WorkArea.Right,
                VerticalOffset = SystemParameters.WorkArea.Bottom,
                IsOpen = true
            };
            if (timeout.HasValue)
            {
                _balloonCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
                _balloonCloseTimer.Tick += (s, e) => CloseBalloon();
                _balloonCloseTimer.Start();
            }
        }

        public void CloseBalloon()
        {
            if (_balloonCloseTimer != null)
            {
                _balloonCloseTimer.Stop();
                _balloonCloseTimer = null;
            }
            if (CustomBalloon != null)
            {
                CustomBalloon.IsOpen = false;
                CustomBalloon.Child = null;
                CustomBalloon = null;
            }
        }
    }
}
