/*
 * Turns a bound value and its maximum into a percentage for WPF multi-bindings, returning 0 unless
 * given exactly two doubles; converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.Converter
{
    public class ValueMaximumToPercentageConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 2)
            {
                if (values[0] is double && values[1] is double)
                {
                    double value = (double)values[0];
                    double maximum = (double)values[1];
                    // For example, 25 of 50 gives 50; a zero maximum gives infinity or NaN under
                    // double division.
                    return (value / maximum) * 100;
                }
            }
            return 0d;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

}
