// Stand-in for Telerik.Reporting (not served by any registry): draws the report text on A4 page images with
// System.Drawing, at the deviceInfo DpiX/DpiY (96 when absent), in the deviceInfo OutputFormat (TIFF when absent).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Telerik.Reporting.Processing
{
    internal static class ImageRenderer
    {
        public static List<byte[]> Render(ReportDocumentText document, Hashtable deviceInfo, out string extension, out string mimeType)
        {
            var format = GetFormat(deviceInfo, out extension, out mimeType);
            var dpiX = GetDpi(deviceInfo, "DpiX");
            var dpiY = GetDpi(deviceInfo, "DpiY");
            var result = new List<byte[]>();
            foreach (var page in PdfRenderer.Paginate(document.Lines))
            {
                // Every page is a fixed A4 bitmap of text lines drawn in a 10-point sans-serif
                // font. Telerik's image rendering instead takes the page size from the report's
                // page settings and draws the report's items.
                using (var bmp = new Bitmap((int)Math.Round(8.27 * dpiX), (int)Math.Round(11.69 * dpiY)))
                {
                    bmp.SetResolution(dpiX, dpiY);
                    using (var g = Graphics.FromImage(bmp))
                    using (var font = new Font(FontFamily.GenericSansSerif, 10f, GraphicsUnit.Point))
                    {
                        g.Clear(Color.White);
                        g.PageUnit = GraphicsUnit.Point;
                        float y = 50f;
                        foreach (var line in page)
                        {
                            g.DrawString(line, font, Brushes.Black, 50f, y);
                            y += 14f;
                        }
                    }
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, format);
                        result.Add(ms.ToArray());
                    }
                }
            }
            return result;
        }

        public static bool IsTiff(Hashtable deviceInfo)
        {
            GetFormat(deviceInfo, out var ext, out _);
            return ext == "tif";
        }

        /// <summary>One image holding every page: a multi-frame TIFF when asked for TIFF, else the first page.</summary>
        public static byte[] Combine(List<byte[]> pages, Hashtable deviceInfo)
        {
            if (pages.Count == 1 || !IsTiff(deviceInfo))
                return pages[0];
            var images = pages.Select(p => Image.FromStream(new MemoryStream(p))).ToList();
            try
            {
                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Tiff.Guid);
                using (var ms = new MemoryStream())
                using (var parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
                    images[0].Save(ms, codec, parameters);
                    parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                    foreach (var img in images.Skip(1))
                        images[0].SaveAdd(img, parameters);
                    parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
                    images[0].SaveAdd(parameters);
                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                return pages[0];
            }
            finally
            {
                images.ForEach(i => i.Dispose());
            }
        }

        static ImageFormat GetFormat(Hashtable deviceInfo, out string extension, out string mimeType)
        {
            var name = (deviceInfo?["OutputFormat"] as string ?? "TIFF").ToLowerInvariant();
            switch (name)
            {
                case "jpeg":
                case "jpg":
                    extension = "jpg"; mimeType = "image/jpeg"; return ImageFormat.Jpeg;
                case "png":
                    extension = "png"; mimeType = "image/png"; return ImageFormat.Png;
                case "bmp":
                    extension = "bmp"; mimeType = "image/bmp"; return ImageFormat.Bmp;
                case "gif":
                    extension = "gif"; mimeType = "image/gif"; return ImageFormat.Gif;
                case "tif":
                case "tiff":
                    extension = "tif"; mimeType = "image/tiff"; return ImageFormat.Tiff;
                default:
                    throw new NotSupportedException("Image output format not supported: " + name);
            }
        }

        static float GetDpi(Hashtable deviceInfo, string key)
        {
            var value = deviceInfo?[key];
            if (value == null)
                return 96f;
            var dpi = Convert.ToSingle(value, CultureInfo.InvariantCulture);
            return dpi > 0 ? dpi : 96f;
        }
    }
}
