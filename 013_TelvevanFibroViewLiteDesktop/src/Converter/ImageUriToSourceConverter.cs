/*
 * Loads the image file named by the bound value into a frozen BitmapImage; if the trimmed text is
 * not an existing file, the original value is returned unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Telvevan.FibroViewLite.Desktop.Converter
{
    public class ImageUriToSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var imagePath = value?.ToString().Trim();
            if (File.Exists(imagePath))
            {
                // The whole file is read into memory first, so the bitmap decodes from a
                // MemoryStream and no file handle stays open afterwards.
                byte[] imageBytes = File.ReadAllBytes(imagePath);

                var imageStream = new MemoryStream(imageBytes) { Position = 0 };
                var imageSource = new BitmapImage();
                imageSource.BeginInit();
                imageSource.StreamSource = imageStream;
                imageSource.CacheOption = BitmapCacheOption.Default;
                imageSource.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                imageSource.Freeze();

                return imageSource;
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
