/*
 * Decides which of several elements is visible for an activation status. Each element passes its
 * own parameter and is shown only when that parameter names the current status, with NotActivated
 * matched by "Activating".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.Converter
{
    public class StatusToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing assumes an ActivationViewStatus, so a null or differently typed value
            // throws here.
            var currentStatus = (ActivationViewStatus)value;
            string param = (string)parameter;

            switch (currentStatus)
            {
                case ActivationViewStatus.Activated:
                    return string.Equals(param, "Activated") ? Visibility.Visible : Visibility.Collapsed;
                case ActivationViewStatus.NotActivated:
                    return string.Equals(param, "Activating") ? Visibility.Visible : Visibility.Collapsed;
                case ActivationViewStatus.FailToActivated:
                    return string.Equals(param, "Failed") ? Visibility.Visible : Visibility.Collapsed;
                // Any other status value makes every element visible, whatever its parameter.
                default:
                    return Visibility.Visible;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
