/*
 * Contract for turning QR content text into an image, or into an image file.
 */
using Telvevan.Core;
using System.Drawing;

namespace Telvevan.QRCode
{
    public interface IQRCodeImageService
    {
        string GetImageFile(string content);

        Image GetImage(string content);
    }
}
