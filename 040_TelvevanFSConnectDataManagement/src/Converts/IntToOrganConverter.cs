/*
 * One-way WPF converter that turns an integer into one of two fixed organ labels: 0 gives "肝脏",
 * and any other integer gives "脾脏".
 */
using System;
using System.Windows.Data;

namespace Telvevan.FSConnect.DataManagement.Converts
{
    public class IntToOrganConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
       System.Globalization.CultureInfo culture)
        {
            int result;
            // The value's string form is parsed, so 0, "0" and "1", and even -3, all convert; null
            // or non-numeric text gives an empty string.
            if (int.TryParse(value?.ToString(), out result))
            {
                if (result==0)
                {
                    return "肝脏";
                }
                else
                {
                    return "脾脏";
                }
            }
            else
                return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            // No reverse conversion exists, so bindings must stay one-way.
            throw new NotImplementedException();
        }
    }
}
