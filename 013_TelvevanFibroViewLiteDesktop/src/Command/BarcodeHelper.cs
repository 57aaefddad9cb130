/*
 * Turns a model into a QR code image and back. When writing, the model is serialized with
 * MsgPackHelpers, optionally AES-encrypted, rendered as Base32Converter text and placed in a
 * slash-separated content string: url, identifier, version, payload and, for a per-call IV, the
 * IV. When reading, the QR image is decoded to text, that string is split by ParsePayload, the
 * version is checked, the payload is decrypted if needed, and it is deserialized. Writer and
 * reader must agree on the encryption flag, because nothing in the payload records whether it is
 * encrypted.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZXing;
using ZXing.Common;
using Telvevan.Core;
using ZXing.QrCode;

namespace Telvevan.FibroViewLite.Desktop.Command
{
    public static class BarcodeHelper
    {
        private const string QRCODEVERSION = "4";
        private const string DEFAULTQRCODEIDENTIFIER = "m";
        private const string AES_KEY = "AES_KEY_PLACEHOLDER";
        private const string AES_IV = "AES_IV_PLACEHOLDER";

        /// <summary>
        /// Null height or width falls back to 295 pixels each. Any failure inside the writer, such
        /// as content too long for a QR symbol, is caught and leaves the result null, so callers
        /// must check for null.
        /// </summary>
        public static Bitmap GenerateQrCode(string content, int? height = null, int? width = null)
        {
            Bitmap qrCodeImage = null;
            try
            {
                var barcodeWriter = new BarcodeWriter
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new QrCodeEncodingOptions
                    {
                        Height = height ?? 295,
                        Width = width ?? 295,
                        DisableECI = true,
                        CharacterSet = "UTF-8",
                    }
                };
                qrCodeImage = barcodeWriter.Write(content);
            }
            catch (System.Exception)
            {
            }

            return qrCodeImage;
        }

        public static Bitmap GenerateQrCode<T>(T model, string url, int height, int width, bool encrpytContent = true, bool useFixedIv = true, string qrcodeid = null, string qrCodeVersion = null)
        {
            try
            {
                var stringBuilder = new System.Text.StringBuilder();
                qrcodeid = qrcodeid ?? DEFAULTQRCODEIDENTIFIER;
                stringBuilder.AppendFormat("{0}/{1}/{2}/", url?.TrimEnd('/'), qrcodeid, qrCodeVersion ?? QRCODEVERSION);

                var content = GenerateQrCodeContent(model, useFixedIv, out var iv, encrpytContent);
                stringBuilder.Append(content);
                // A fixed IV is never written into the code, because the reader falls back to the
                // same constant. A random IV must travel as a sixth segment, or the code could not
                // be decrypted.
                if (encrpytContent && !useFixedIv)
                {
                    stringBuilder.AppendFormat("/{0}", new Telvevan.Core.Messaging.Base32Converter().ToString(iv));
                }
                content = stringBuilder.ToString();

                // Any exception while building the string, including an empty serialized model
                // rejected by Encrypt, makes this method return null.
                return GenerateQrCode(content, height, width);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The iv out value is null when encryption is off. When encryption is on, it holds the IV
        /// that was used, either the fixed one or a freshly generated one.
        /// </summary>
        public static string GenerateQrCodeContent<T>(T model, bool useFixedIv, out byte[] iv, bool encryptContent = true)
        {
            var msBytes = MsgPackHelpers.SerializeToByteArray(model);
            if (encryptContent)
            {
                msBytes = Encrypt(msBytes, out iv, null, useFixedIv);
            }
            else
            {
                iv = null;
            }

            return new Telvevan.Core.Messaging.Base32Converter().ToString(msBytes);
        }

        /// <summary>
        /// TryHarder asks ZXing to spend more effort on hard-to-read images. A null decode result
        /// and any thrown error both give false, with model left at its default.
        /// </summary>
        public static bool TryInterprete<T>(Bitmap qrcode, out T model, bool isContentEncrypted = true)
        {
            model = default(T);
            try
            {
                Result result;
                var barcodeReader = new BarcodeReader
                {
                    Options = new DecodingOptions()
                    {
                        PossibleFormats = new BarcodeFormat[] { BarcodeFormat.QR_CODE },
                        CharacterSet = "UTF-8",
                        TryHarder = true
                    },
                };
                result = barcodeReader.Decode(qrcode);
                if (result == null)
                {
                    return false;
                }

                return TryInterprete(result.Text, out model, isContentEncrypted);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Content with a version other than the one in QRCODEVERSION is always rejected. This
        /// applies even when the code was generated with a different qrCodeVersion argument.
        /// </summary>
        public static bool TryInterprete<T>(string content, out T model, bool isContentEncrypted = true)
        {
            model = default(T);
            try
            {
                // Get playload.
                byte[] iv = null;
                string version = null;
                byte[] bytes = ParsePayload(content, out iv, out version);
                if (version != QRCODEVERSION)
                {
                    throw new NotSupportedException("QRCode version is not supported.");
                }

                // Decrypt content.
                if (isContentEncrypted)
                {
                    // When ParsePayload found no sixth segment, iv is null, and Decrypt then
                    // substitutes the fixed IV. A five-segment code therefore decrypts only if it
                    // was made with useFixedIv true.
                    bytes = Decrypt(bytes, Convert.FromBase64String(AES_KEY), iv);
                }

                model = MsgPackHelpers.Deserialize<T>(bytes);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The key and IV must match those used by Encrypt, and both sides use PKCS7 padding. A
        /// wrong key or IV normally surfaces as a CryptographicException when the stream is
        /// disposed, which TryInterprete turns into false.
        /// </summary>
        private static byte[] Decrypt(byte[] encrypted, byte[] key, byte[] iv)
        {
            try
            {
                iv = iv ?? Convert.FromBase64String(AES_IV);
                if (encrypted == null || encrypted.Length == 0)
                {
                    throw new ArgumentNullException("encrypted");
                }

                if (iv == null || iv.Length == 0)
                {
                    throw new ArgumentNullException("iv");
                }

                byte[] decrypted;
                using (var aesAlgorithm = System.Security.Cryptography.Aes.Create())
                {
                    aesAlgorithm.Key = key;
                    aesAlgorithm.IV = iv;
                    aesAlgorithm.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    var decryptor = aesAlgorithm.CreateDecryptor(aesAlgorithm.Key, aesAlgorithm.IV);
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // Disposing the CryptoStream flushes the final padded block. This is why
                        // the result is read from memoryStream only after the inner using block
                        // closes.
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(encrypted, 0, encrypted.Length);
                        }
                        decrypted = memoryStream.ToArray();
                    }
                }

                return decrypted;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// When useFixedIv is false, the IV is the random one that Aes.Create generated, and it is
        /// handed back through iv so the caller can publish it. Null or empty content throws before
        /// any cipher is created.
        /// </summary>
        private static byte[] Encrypt(byte[] content, out byte[] iv, byte[] key = null, bool useFixedIv = true)
        {
            try
            {
                key = key ?? Convert.FromBase64String(AES_KEY);
                iv = useFixedIv ? Convert.FromBase64String(AES_IV) : null;
                if (content == null || content.Length == 0)
                {
                    throw new ArgumentNullException("content");
                }

                byte[] encrypted;
                using (var aesAlgorithm = System.Security.Cryptography.Aes.Create())
                {
                    aesAlgorithm.Key = key;
                    if (useFixedIv)
                    {
                        aesAlgorithm.IV = iv;
                    }
                    else
                    {
                        iv = aesAlgorithm.IV;
                    }

                    aesAlgorithm.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    var encryptor = aesAlgorithm.CreateEncryptor(aesAlgorithm.Key, aesAlgorithm.IV);
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(content, 0, content.Length);
                        }
                        encrypted = memoryStream.ToArray();
                    }
                }

                return encrypted;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The split drops empty entries, so "//" in the url does not produce a segment. The fixed
        /// indexes assume the url yields exactly two segments, such as "https:" and a host. For
        /// example, "https:/host/m/4/PAYLOAD/IV" splits into six parts, with version at index 3,
        /// payload at 4 and IV at 5.
        /// </summary>
        private static byte[] ParsePayload(string content, out byte[] iv, out string version)
        {
            try
            {
                if (string.IsNullOrEmpty(content))
                {
                    throw new ArgumentNullException("content");
                }

                iv = null;
                var ary = content.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // Fewer than five parts means the payload segment is missing. A url with a path
                // adds segments and shifts every index, so the wrong part would be read as the
                // version.
                if (ary.Length < 5)
                {
                    throw new NotSupportedException("content is not supported");
                }

                version = ary[3];
                // Exactly six parts carries an IV. Seven or more parts are accepted, but the extra
                // segments are ignored.
                if (ary.Length == 6)
                {
                    iv = new Telvevan.Core.Messaging.Base32Converter().ToBytes(ary[5]);
                }

                return new Telvevan.Core.Messaging.Base32Converter().ToBytes(ary[4]);
            }
            catch (System.Exception)
            {
                throw;
            }
        }
    }
}
