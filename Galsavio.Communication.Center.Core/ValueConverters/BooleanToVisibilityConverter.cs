using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;

namespace Galsavio.Communication.Center.Core.ValueConverters {
    /// <summary>
    /// The converter parameter "True" swaps the result. For example, value true with parameter
    /// "True" gives Collapsed.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(System.Windows.Visibility))]
    public sealed class BooleanToVisibilityConverter : IValueConverter {
        public object Convert(object value, Type targetType, object reverseVisibility,
                              System.Globalization.CultureInfo culture)
        {
            
            // Check if the value passed in is null, if it is return a do nothing value to the binding
            if (value == null) {
                return Binding.DoNothing;
            }
            
            // There is a value so parse it as a bool
            //
            // DoNothing is an instruction to the binding to simply not process the values
            // because we don't have one or we don't know what it is.
            bool boolValue = false;
            if (!bool.TryParse(value.ToString(), out boolValue))
                return Binding.DoNothing;

            bool reverseVisibilityValue = false;
           
            if (reverseVisibility != null && reverseVisibility.ToString() != string.Empty)
            {
                // A parameter that doesn't parse leaves reverseVisibilityValue false, so the
                // mapping stays normal.
                bool.TryParse(reverseVisibility.ToString(), out reverseVisibilityValue);
            }
            
            // Collapsed rather than Hidden, so a hidden element takes no layout space.
            return boolValue ?
                (reverseVisibilityValue ? Visibility.Collapsed : Visibility.Visible)
                : (reverseVisibilityValue ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// This method is not supported and throws if called.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture) {
            // Bind one-way only; a two-way binding would throw here.
            throw new System.NotSupportedException();
        }
    }
}
