/*
 * Wraps GZipStream to compress and decompress byte arrays. The string variants encode and decode
 * through UTF-8, so CompressString and DecompressString round-trip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Telvevan.Core
{

    /// <summary>
    /// GZip流的压缩和解压缩的类
    /// </summary>
    public static class GZip
    {
        /// <summary>
        /// 压缩byte[]类型的数据
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            using (var zipStream = new MemoryStream())
            {
                // leaveOpen is true so the inner using can dispose the GZipStream, writing its
                // final block and footer, before zipStream.ToArray reads the complete output.
                using (var zip = new GZipStream(zipStream, CompressionMode.Compress, true))
                {
                    // An empty array still produces a valid GZip header and footer.
                    zip.Write(data, 0, data.Length);
                }
                return zipStream.ToArray();
            }
        }

        /// <summary>
        /// 解压缩GZIP类型的数据
        /// </summary>
        public static byte[] Decompress(byte[] compressedData)
        {
            using (var compressedStream = new MemoryStream(compressedData))
            {
                using (var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                {
                    using (var resultStream = new MemoryStream())
                    {
                        // Input that is not GZip data makes this copy throw, and nothing here
                        // catches it.
                        gzipStream.CopyTo(resultStream);
                        return resultStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// 压缩字符串
        /// </summary>
        public static byte[] CompressString(string str)
        {
            return Compress(Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// 解压缩字符串
        /// </summary>
        public static string DecompressString(byte[] compressedData)
        {
            byte[] decompressedData = Decompress(compressedData);
            return Encoding.UTF8.GetString(decompressedData);
        }
    }
}
