/*
 * Converts images between base64 text, file bytes, web downloads and two in-memory image types,
 * the GDI+ Bitmap and the WPF BitmapImage.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Telvevan.Core.Common
{
    public class ImageHelper
    {
        /// <summary>
        /// The stream is left open for the Bitmap's lifetime, because GDI+ may read from it
        /// after the Bitmap is made.
        /// </summary>
        public static Bitmap ConvertBase64ToBitmap(string base64String)
        {
            // Text that is not valid base64 throws FormatException before any stream is made.
            byte[] imageBytes = Convert.FromBase64String(base64String);
            MemoryStream ms = new MemoryStream(imageBytes);
            {
                return new Bitmap(ms);
            }
        }

        public static BitmapImage ConvertBase64ToImageSource(string base64String)
        {
            byte[] imageBytes = Convert.FromBase64String(base64String);
            // OnLoad decodes the whole image during EndInit, so the returned BitmapImage stays
            // usable after this block disposes the stream.
            using (MemoryStream ms = new MemoryStream(imageBytes))
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = ms;
                bitmap.CacheOption = BitmapCacheOption.OnLoad; // 确保流未被关闭前加载
                bitmap.EndInit();
                return bitmap;
            }
        }

        public static string ImageToBase64(string imagePath)
        {
            // A null or empty path returns null instead of throwing, but a missing file still
            // throws from ReadAllBytes.
            if(!string.IsNullOrEmpty(imagePath))
            {
                byte[] imageBytes = File.ReadAllBytes(imagePath);
                return Convert.ToBase64String(imageBytes);
            }
            else
            {
                return null;
            }
        }

        public static async Task<string> ImageUrlToBase64(string imageUrl)
        {
            using (HttpClient client = new HttpClient())
            {
                // The whole response body is read into memory, and a non-success status code
                // throws HttpRequestException.
                byte[] imageBytes = await client.GetByteArrayAsync(imageUrl);
                return Convert.ToBase64String(imageBytes);
            }
        }
    }
}
