/*
 * Turns a base64 string bound in WPF into a frozen bitmap decoded 300 pixels wide. Other values
 * pass through unchanged, and the reverse direction always yields null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class Base64ImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value is string base64)
            {
                // An empty string gives no image rather than an attempt to decode zero bytes.
                if (string.IsNullOrEmpty(base64))
                {
                    return null;
                }
                byte[] image = System.Convert.FromBase64String(base64);
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(image);
                bitmap.DecodePixelWidth = 300;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only so it can be used from threads other than
                // the one that built it.
                bitmap.Freeze();
                return bitmap;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
