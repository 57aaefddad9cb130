/*
 * WPF value converter that inverts a boolean into Visibility: true gives Collapsed, false gives
 * Visible, and any other input also gives Collapsed.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Telvevan.FSConnect.DataManagement.Converts
{
    /// <summary>
    /// 是否显示
    /// </summary>
    public class BoolToVisibilityOppositeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            bool result;
            // The string form is parsed, so both a bool and text such as "False" give Visible;
            // null fails the parse and falls through to Collapsed.
            if (bool.TryParse(value?.ToString(), out result))
            {
                if (result)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            // There is no reverse conversion, so bindings that use this converter must be one-way.
            throw new NotImplementedException();
        }
    }
}
