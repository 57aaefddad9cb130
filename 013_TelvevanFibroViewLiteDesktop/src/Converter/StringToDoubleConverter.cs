/*
 * Parses bound text to a double using the current culture, returning 0 for null or unparsable
 * input in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Desktop.Converter
{
    public class StringToDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (double.TryParse(value?.ToString(), out double convertedValue))
            {
                return convertedValue;
            }
            else
            {
                return 0d;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (double.TryParse(value?.ToString(), out double convertedValue))
            {
                string val = convertedValue.ToString();
                // When the default text of the number is longer than 10 characters, the value is
                // rounded to 10 significant digits: 1.23456789012 (13 characters) becomes
                // 1.23456789.
                if (val.Length > 10)
                {
                    return double.Parse(convertedValue.ToString("G10"));
                }
                else
                {
                    return convertedValue;
                }
            }
            else
            {
                return 0d;
            }
        }
    }
}
