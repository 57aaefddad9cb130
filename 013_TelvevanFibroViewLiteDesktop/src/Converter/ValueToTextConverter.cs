/*
 * One-way WPF converter that shows "-" when a value is null, empty, or prints as "0", and
 * otherwise shows its ToString text.
 */
using System;
using System.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.Converter
{
    public class ValueToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Compares the printed text, so the int 0 and the double 0.0 both give "-", while a
            // decimal 0.00m prints "0.00" and is shown as is.
            if (value == null || value.ToString() == "0" || value.ToString() == "")
            {
                return "-";
            }
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Editing the bound text back into a value is not supported.
            throw new NotSupportedException();
        }
    }
}
