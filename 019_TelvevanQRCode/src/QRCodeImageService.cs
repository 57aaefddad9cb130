/*
 * Renders content text as a 300 by 300 pixel QR code through ZXing, either returning the image or
 * saving it as a PNG file.
 */
using Telvevan.Core;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ZXing;
using ZXing.QrCode;

namespace Telvevan.QRCode
{
    public class QRCodeImageService : IQRCodeImageService
    {
        public QRCodeImageService()
        {

        }

        public Image GetImage(string content)
        {
            // Margin 1 keeps the quiet zone narrow, and UTF-8 lets non-ASCII content be encoded.
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions { Width = 300, Height = 300, Margin = 1, CharacterSet = "UTF-8" }
            };
            return writer.Write(content);
        }

        /// <summary>
        /// Writes the QR code as a PNG file in the temp folder and returns its path.
        /// </summary>
        public string GetImageFile(string content)
        {
            // The GUID in N format gives 32 hex digits without hyphens, so each call gets a fresh
            // file name; the file is left for the caller to delete.
            var file = Path.Combine(Path.GetTempPath(), "qrcode_" + Guid.NewGuid().ToString("N") + ".png");
            using (var image = GetImage(content))
            {
                image.Save(file, ImageFormat.Png);
            }
            return file;
        }
    }
}
