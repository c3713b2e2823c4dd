using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace Galsavio.Communication.Center.Core.AttachedBehavior {
    /// <summary>
    /// Attached behaviour that filters keystrokes on a TextBox while IsEnabled is true; other
    /// element types ignore it.
    /// </summary>
    public static class NumericTextBoxBehavior {
        /// <summary>
        /// DependencyProperty for determining whether a textbox should respond only
        /// to numbers and backspace, etc. <br/>
        /// Default value is: false <br/>
        /// Valid values are: true or false
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(NumericTextBoxBehavior),
            new UIPropertyMetadata(false, new PropertyChangedCallback(OnEnabledStateChanged)));

        public static bool GetIsEnabled(DependencyObject source) {
            return (bool)source.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject source, bool value) {
            source.SetValue(IsEnabledProperty, value);
        }

        /// <summary>
        /// AttachedPropertyChanged event handler for the IsEnabled property.<br/>
        /// Will trigger the OnKeyDown event to be fired when the value is True
        /// for the property
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnEnabledStateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            TextBox textBox = sender as TextBox;
            if (textBox == null) {
                return;
            }

            // Unsubscribing first keeps exactly one handler attached, even when the property is
            // set to true repeatedly.
            textBox.PreviewKeyDown -= new KeyEventHandler(OnKeyDown);
            // Any non-bool new value counts as false and leaves the filter off.
            bool newValue = e.NewValue != null && e.NewValue.GetType() == typeof(Boolean) ? (bool)e.NewValue : false;
            if (newValue) {
                textBox.PreviewKeyDown += new KeyEventHandler(OnKeyDown);
            }
        }

        /// <summary>
        /// PreviewKeyDown Method which denies letters
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnKeyDown(object sender, KeyEventArgs e) {
            // Lets the key numbers through
            // also lets through the backspace, delete keys
            // and numpad numbers through
            // this last condition allows for left and right arrow also
            // the tab needs to be let through for accessibility
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                (e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Tab) ||
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)) {
                // Allowed keys pass on to the TextBox unchanged.
                return;
            }



            // Marking the preview event handled stops the key before the TextBox sees it, so
            // letters and other keys outside the list are dropped.
            e.Handled = true;
        }
    }
}
