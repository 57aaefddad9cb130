/*
 * Shows or collapses an element depending on whether the bound role string occurs inside the
 * converter parameter. For example, role "Doctor " against parameter "Admin,Doctor" matches after
 * lower-casing and trimming, giving Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.Converter
{
    public class RoleToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// When true, a match gives Collapsed and no match gives Visible.
        /// </summary>
        public bool IsInverted { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string role)
            {
                if (!string.IsNullOrWhiteSpace(parameter?.ToString()))
                {
                    string originalRole = role.ToLower().Trim();
                    string currentRole = parameter.ToString().ToLower();

                    if (IsInverted)
                        return currentRole.Contains(originalRole) ? Visibility.Collapsed : Visibility.Visible;
                    else
                        return currentRole.Contains(originalRole) ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // A non-string value or a blank parameter always yields Visible, even when IsInverted
            // is set.
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
