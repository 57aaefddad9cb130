/*
 * Converts a device model into a relative image URI for one-way bindings. ConvertBack always
 * throws, and models that are unknown or null fall back to the DEFAULT entry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace Telvevan.FSConnect.DeviceManagementModule
{
    class DeviceTypeToIconConverter : IValueConverter
    {
        static Dictionary<string, Uri> _dic = new Dictionary<string, Uri>()
        {
            {  "FSHANDY",new Uri("Resources/refresh.png", UriKind.Relative)},
            {  "DEFAULT",new Uri("Resources/fshandy.png", UriKind.Relative)},
            {  "FSPRO",new Uri("Resources/fshandy.png", UriKind.Relative) },
        };

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // ToUpper uses the current culture, unlike the invariant upper-casing in the template
            // selector; null input stays null and keeps the DEFAULT key.
            var model = value?.ToString()?.ToUpper();

            var key = "DEFAULT";

            switch (model)
            {
                case "FSHANDY":
                    key = "FSHANDY";
                    break;
                case "FSPRO":
                    key = "FSPRO";
                    break;
            }

            // key is always one of the dictionary's three keys, so the lookup cannot miss.
            return _dic?[key];
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
