/*
 * Turns a role code into display text by matching it against RoleEnum member names.
 */
using Telvevan.Core;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Telvevan.FSConnect.UserManagement.Converters
{
    public class RoleCodeToRoleNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(value?.ToString()))
            {
                // Both sides are lower-cased, so a code that differs from a member name only in
                // letter case still matches. The member's GetDescription result is returned; null,
                // empty or unmatched input gives null.
                foreach (RoleEnum res in Enum.GetValues(typeof(RoleEnum)))
                {
                    if (value?.ToString().ToLower() == res.ToString().ToLower())
                    {
                        return res.GetDescription();
                    }

                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(value?.ToString()))
            {
                if (!string.IsNullOrEmpty(value?.ToString()))
                {
                    foreach (RoleEnum res in Enum.GetValues(typeof(RoleEnum)))
                    {
                        if (value?.ToString().ToLower() == res.ToString().ToLower())
                        {
                            return res.ToString();
                        }

                    }
                }
            }
            return null;
        }


    }
}
