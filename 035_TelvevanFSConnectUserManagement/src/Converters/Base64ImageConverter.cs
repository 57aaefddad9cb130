/*
 * A WPF binding converter that turns base64 image text into a frozen BitmapImage. Values that are
 * not strings pass through unchanged, and converting back always gives null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Telvevan.FSConnect.UserManagement.Converters
{
    /// <summary>
    /// Shows a signature held as base64 image text (the view models' ImageSouce); empty text shows
    /// no image.
    /// </summary>
    public class Base64ImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string base64)
            {
                if (string.IsNullOrEmpty(base64))
                {
                    return null;
                }
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // System.Convert is written out in full because this method's own name, Convert,
                // hides the class.
                bitmap.StreamSource = new MemoryStream(System.Convert.FromBase64String(base64));
                bitmap.EndInit();
                // Freezing makes the bitmap read-only, which lets it be used on a thread other
                // than the one that decoded it.
                bitmap.Freeze();
                return bitmap;
            }
            // A null or non-string value reaches the target unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
