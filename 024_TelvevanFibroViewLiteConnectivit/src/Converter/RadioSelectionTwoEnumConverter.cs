using System;
using System.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.Converter
{
    /// <summary>
    /// Binds a radio button to one enum value. The button is checked when the bound value equals
    /// the parameter.
    /// </summary>
    public class RadioSelectionTwoEnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both value and parameter must be defined members of the value's enum type. Otherwise
            // the button shows as unchecked.
            if (value != null && parameter != null && Enum.IsDefined(value.GetType(), value) && Enum.IsDefined(value.GetType(), parameter))
            {
                return value.Equals(parameter);
            }
            else
            {
                return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A checked button writes the parameter back to the source. An unchecked or null value
            // writes nothing back, so the selection made on another button stays.
            if (value != null && value is bool b && b)
            {
                return parameter;
            }
            else
            {
                return Binding.DoNothing;
            }
        }
    }
}
