/*
 * Re-encodes an image read from a stream at a given quality and returns the encoded bytes.
 * CompressionImage decodes the stream, copies it into a new Bitmap, and picks a codec through
 * getImageEncoder by matching the source's raw format. It then saves the copy to memory with a
 * single Quality encoder parameter.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace Telvevan.FSConnect.UserManagement.Common
{
    public static class ImageHelper
    {
        /// <summary>
        /// 取得图片的编码器
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        private static ImageCodecInfo getImageEncoder(ImageFormat format)
        {
            // Scans the installed codec list and returns the first entry whose FormatID equals the
            // format's Guid, or null when no entry matches.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
        /// <summary>
        /// 图片压缩
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="quality"></param>
        /// <returns>压缩后的图片</returns>
        public static byte[] CompressionImage(Stream fileStream, long quality)
        {
            using (var originBitmap = Image.FromStream(fileStream))
            {
                using (var bitmap = new Bitmap(originBitmap))
                {
                    ImageCodecInfo image = getImageEncoder(originBitmap.RawFormat); //取得图片的编码器
                    var myEncoder = Encoder.Quality;
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);
                    // quality is passed as a long; the JPEG codec reads it as a 0–100 quality
                    // level.
                    EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, quality);

                    myEncoderParameters.Param[0] = myEncoderParameter;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bitmap.Save(ms, image, myEncoderParameters);
                        myEncoderParameters.Dispose();
                        myEncoderParameter.Dispose();
                        // On success the caller's stream is closed here, so this method takes
                        // ownership of it and the caller must not read it again.
                        fileStream.Close();
                        // ToArray copies the encoded bytes out before the MemoryStream is
                        // disposed.
                        return ms.ToArray();
                    }
                }
            }
        }

    }
}
