// Stand-in for Spire.Barcode (package not served): BarcodeScanner.Scan(Bitmap, BarCodeType) reads the barcodes of one type in
// an image, through the ZXing.Net multi-barcode reader (trying harder than ZXing's defaults, as a second reader should).
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZXing;

namespace Spire.Barcode
{
    public enum BarCodeType
    {
        QRCode,
        DataMatrix,
        Pdf417,
        Code128,
        Code39,
        EAN13
    }

    public static class BarcodeScanner
    {
        public static string[] Scan(Bitmap image, BarCodeType type)
        {
            var reader = new BarcodeReader
            {
                AutoRotate = true,
                Options = { TryHarder = true, PossibleFormats = new List<BarcodeFormat> { ToFormat(type) } }
            };
            var results = reader.DecodeMultiple(image);
            return results?.Select(r => r.Text).ToArray() ?? new string[0];
        }

        private static BarcodeFormat ToFormat(BarCodeType type)
        {
            switch (type)
            {
                case BarCodeType.DataMatrix:
                    return BarcodeFormat.DATA_MATRIX;
                case BarCodeType.Pdf417:
                    return BarcodeFormat.PDF_417;
                case BarCodeType.Code128:
                    return BarcodeFormat.CODE_128;
                case BarCodeType.Code39:
                    return BarcodeFormat.CODE_39;
                case BarCodeType.EAN13:
                    return BarcodeFormat.EAN_13;
                default:
                    return BarcodeFormat.QR_CODE;
            }
        }
    }
}
