/*
 * Maps a device model string to a brush for binding. Null gives transparent, "FSPRO" and "FSHANDY"
 * give green, and any other string gets the application's AccentColorBrush resource.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public class DeviceModelToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Brushes.Transparent;

            // A value that is not a string makes this cast throw.
            switch ((string)value)
            {
                case "FSPRO":
                case "FSHANDY":
                    return Brushes.Green;               
                default:
                    // Returns null if the resource is missing or is not a SolidColorBrush.
                    return Application.Current.TryFindResource("AccentColorBrush") as SolidColorBrush;
            }
        }

        /// <summary>
        /// The converter works in one direction only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }        
    }    
}
