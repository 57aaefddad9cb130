/*
 * Holds a QR code's ID, image file reference and content string, with no logic.
 */
namespace Telvevan.Core.Data
{
    public class QRCode
    {
        public string Id { get; set; }
        public string ImageFile { get; set; }
        public string Content { get; set; }
    }
}
