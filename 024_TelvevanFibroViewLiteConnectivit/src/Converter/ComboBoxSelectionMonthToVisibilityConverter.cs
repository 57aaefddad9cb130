/*
 * Makes an element visible only when the bound value is a ComboBoxItem whose Content text equals
 * one fixed string. Null, a plain string or any other value collapses it, and ConvertBack throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.Converter
{
    public class ComboBoxSelectionMonthToVisibilityConverter :  IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var item = value as  ComboBoxItem;
            if (item == null)
            {
                return Visibility.Collapsed;
            }
            return value != null && item.Content.ToString() == "每月" ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
