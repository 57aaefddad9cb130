/*
 * Plain holder for a QR code's identifier, image file path and content text.
 */
namespace Telvevan.QRCode
{
    public class QRCode
    {
        public string Id { get; set; }
        public string ImageFile { get; set; }
        public string Content { get; set; }
    }
}
