/*
 * Turns a binding value into a WPF visibility: any non-null value shows the element and null
 * collapses it.
 */
namespace Telvevan.FibroViewLite.ClinicalResearch
{
    using System;
    using System.Windows;
    using System.Windows.Data;
    using System.Globalization;

    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way use works, because a visibility cannot give back the original value, so
            // a call here always throws.
            throw new NotSupportedException();
        }
    }
}
