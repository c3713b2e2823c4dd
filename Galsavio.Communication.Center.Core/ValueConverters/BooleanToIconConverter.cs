using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Galsavio.Communication.Center.Core.ValueConverters {
    /// <summary>
    /// Converts a boolean value to an icon for the ListView
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Image))]
    public class BooleanToIconConverter : IValueConverter {
        /// <summary>
        /// Accepts a bool or anything whose text parses as one, so the strings "True" and "false"
        /// convert too.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, 
                              System.Globalization.CultureInfo culture)
         {

            // Check if the value passed in is null, if it is return a do nothing value to the binding
            if (value == null) {
                return Binding.DoNothing;
            }

            // There is a value so parse it as a bool and return true ? accept icon : disabled icon
            //
            // DoNothing is an instruction to the binding to simply not process the values
            // because we don't have one or we don't know what it is.
            bool boolValue = false;
            // Values that don't parse leave the target untouched. The pack URIs below require both
            // images as resources of the "Galsavio Communication Center" assembly.
            if (!bool.TryParse(value.ToString(), out boolValue))
                return Binding.DoNothing;
            
            // Return the converted image
            return boolValue ?
                new BitmapImage(new Uri(@"pack://application:,,,/Galsavio Communication Center;component/Resources/accept.png")) :
                new BitmapImage(new Uri(@"pack://application:,,,/Galsavio Communication Center;component/Resources/disabled.png"));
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
            // Bind one-way only; a two-way binding would throw here as soon as the target changes.
            throw new System.NotSupportedException();
        }

    }
}
