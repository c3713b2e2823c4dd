using System;
using System.Windows.Data;
using System.Windows.Controls;
using Galsavio.Communication.Center.Core.ExtensionMethod;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.SerialEngine;


namespace Galsavio.Communication.Center.Core.ValueConverters {
    /// <summary>
    /// Converts a LicenseKey to a string, removing extra data
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class LicensekeyToStringConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, 
                              System.Globalization.CultureInfo culture)
         {

            // Check if the value passed in is null, if it is return a do nothing value to the binding
            if (value == null) {
                return Binding.DoNothing;
            }

            // An empty key leaves the target unchanged, the same as null.
            if (string.IsNullOrEmpty(value.ToString())) {
                return Binding.DoNothing;
            }
                        
            // A trial license shows the edition instead of the key
            if (ViewModelBase.ActivationInfo.LicenseType == LicenseType.Trial)
            {
                // The check above reads static state rather than the bound value, so this text
                // updates only when the bound key itself changes. ActivationInfo must be non-null
                // there.
                return "Trial Edition";
            }

            // Return the Licensekey converted string
            return value.ToString().SplitString();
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
