/*
 * A one-way WPF converter that turns a service name into a status string. Null or empty input
 * leaves the target unchanged through Binding.DoNothing. An existing service yields the text of
 * ServiceUtility.ServiceStatus, and any other name yields "Not Installed". ConvertBack throws.
 */
namespace Galsavio.Communication.Center.Core.ValueConverters
{
    #region Using Directives

    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Galsavio.Communication.Center.Utility;

    #endregion

    /// <summary>
    ///   Value converter that converts service name to status string
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public sealed class ServiceNameToStatusConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return Binding.DoNothing;
            }

            if (String.IsNullOrEmpty(value.ToString()))
                return Binding.DoNothing;

            // The value's ToString text is used as the service name, so any non-null object can be
            // bound here.
            if (ServiceUtility.VerifyServiceExist(value.ToString()))
            {
                return ServiceUtility.ServiceStatus(value.ToString()).ToString();
            }
            else
            {
                return "Not Installed";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion IValueConverter
    }
}
