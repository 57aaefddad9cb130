/*
 * Pairs a QR code's text content with an image file path.
 */
namespace Telvevan.FibroViewLite.Client
{
    public class QRCode
    {
        public string Content { get; set; }

        public string ImageFile { get; set; }
    }
}
