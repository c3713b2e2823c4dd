// Stand-in for the tray icon control of the Hardcodet.Wpf.TaskbarNotification library: the
// Windows notification area belongs to the host. Here the custom balloon is a WPF popup shown at
// the bottom right of the work area, with the members the client calls.
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        /// <summary>
        /// The popup of the balloon that is open, or null.
        /// </summary>
        public Popup CustomBalloon { get; private set; }

        /// <summary>
        /// Shows the element in a balloon popup, replacing an open one (the client closes it itself).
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
        }

        public void CloseBalloon()
        {
            if (CustomBalloon != null)
            {
                CustomBalloon.IsOpen = false;
                CustomBalloon.Child = null;
                CustomBalloon = null;
            }
        }
    }
}
