/*
 * Turns image streams into byte arrays, and can re-encode an image at a chosen quality in its own
 * format. CompressionImage decodes the stream and copies it to a Bitmap. It then finds the codec
 * for the source format through getImageEncoder and saves through that codec with a single Quality
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

namespace Telvevan.FibroViewLite.Connectivity
{
    public static class ImageHelper
    {
        private static ImageCodecInfo getImageEncoder(ImageFormat format)
        {
            // Codecs are matched by format GUID, and the method returns null when none matches.
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;

                }
            }
            return null;
        }

        public static byte[] StreamToByteArray(Stream stream)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                // Copying starts at the stream's current position, so a partly read stream yields
                // only what remains.
                stream.CopyTo(memStream);
                return memStream.ToArray();
            }
        }


        public static byte[] CompressionImage(Stream fileStream, long quality)
        {
            using (System.Drawing.Image sourceImage = System.Drawing.Image.FromStream(fileStream))
            using (Bitmap customImage = new Bitmap(sourceImage))
            {
                // Get image codec
                ImageCodecInfo imageCodecInfo = getImageEncoder(sourceImage.RawFormat);
                // Create parameter
                System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;

                // Create Encoder parameters
                EncoderParameters encoderParameters = new EncoderParameters(1);
                // Create individual encoder
                EncoderParameter encoderParameter = new EncoderParameter(encoder, quality);
                // Put encoder into parameters structure
                encoderParameters.Param[0] = encoderParameter;
                using (MemoryStream memStream = new MemoryStream())
                {
                    customImage.Save(memStream, imageCodecInfo, encoderParameters);
                    encoderParameters.Dispose();
                    encoderParameter.Dispose();
                    // The caller's stream is closed here, so it can't be read again after this
                    // call.
                    fileStream.Close();
                    return memStream.ToArray();
                }
            }


        }
    }
}
