/*
 * Encrypts and decrypts strings with AES in CBC mode with PKCS7 padding, producing Base64 text.
 * Encryption draws a fresh 16-character IV from NextString and puts those 16 bytes in front of the
 * ciphertext. Decryption splits them off again, so both sides share only the key. GetAesKey turns
 * any key text into exactly 16 bytes, which fixes AES at 128 bits. Both public methods return null
 * on empty input or on any exception instead of throwing.
 */
using System;
using System.Text;
using System.Linq;
using System.Security.Cryptography;

namespace Telvevan.Core
{
    /// <summary>
    /// AES加解密扩展工具类
    /// </summary>
    public static class AESExtension
    {
        private static byte[] GetAesKey(byte[] keyArray, string key)
        {
            //判断密钥是否能够最低AES要求
            //使用RijndaelManaged.Key的时候，我们设置的密钥长度决定了采用的加密算法
            //长度为16，使用128位算法进行加密，长度为24，使用192位，长度为32使用256位
            byte[] arrRijndaelKey = new byte[16];
            // Copies the first 16 UTF-8 bytes of the key and zero-fills the rest. A 5-byte key
            // becomes those 5 bytes plus 11 zeros, and a 40-byte key keeps only its first 16
            // bytes.
            for (int n = 0; n < arrRijndaelKey.Length; n++)
            {
                if (n < keyArray.Length)
                {
                    arrRijndaelKey[n] = keyArray[n];
                }
                else
                {
                    arrRijndaelKey[n] = 0;
                }
            }
            return arrRijndaelKey;
        }

        public static string AESEncrypt(
            this string toencrypt,
            string aesKey = ""
        )
        {

            if (string.IsNullOrEmpty(toencrypt))
            {
                return null;
            }
            if (string.IsNullOrEmpty(aesKey))
            {
                // A null or empty key falls back to defaultAesKey, and AESDecrypt does the same,
                // so text encrypted without a key also decrypts without one.
                aesKey = defaultAesKey;
            }
            try
            {
                byte[] toencryptArray = Encoding.UTF8.GetBytes(toencrypt);
                byte[] keyArray = Encoding.UTF8.GetBytes(aesKey);
                // NextString is asked for letters only, each one byte in UTF-8, so the IV is
                // exactly the 16 bytes CBC needs.
                byte[] IV = Encoding.UTF8.GetBytes(NextString(16, false, true, true));


                using RijndaelManaged rDel = new RijndaelManaged { };
                {
                    rDel.Mode = CipherMode.CBC;
                    rDel.Padding = PaddingMode.PKCS7;
                    rDel.Key = GetAesKey(keyArray, aesKey);
                    rDel.IV = IV;
                }
                ICryptoTransform cTransform = rDel.CreateEncryptor();
                byte[] cipherValue = cTransform.TransformFinalBlock(toencryptArray, 0, toencryptArray.Length);

                //将偏移量添加到加密数据开头
                byte[] resData = new byte[IV.Length + cipherValue.Length];
                // The output is the IV followed by the ciphertext. For the 3-byte input "abc",
                // PKCS7 pads to one 16-byte block, giving 32 bytes and 44 Base64 characters.
                IV.CopyTo(resData, 0);
                cipherValue.CopyTo(resData, IV.Length);

                return Convert.ToBase64String(resData);
            }
            catch (Exception)
            {
                // Any failure, including a key or IV the provider rejects, yields null just like
                // empty input.
                return null;

            }

        }

        /// <summary>
        /// aes 解密
        /// </summary>
        /// <param name="encrypted"></param>
        /// <param name="aesKey"></param>
        /// <returns></returns>
        public static string AESDecrypt(
          this string encrypted, string aesKey = ""
          )
        {
            //判断是否是空
            if (string.IsNullOrEmpty(encrypted))
            {
                return null;
            }
            //判断传入的秘钥是否为空
            if (string.IsNullOrEmpty(aesKey))
            {
                aesKey = defaultAesKey;
            }
            try
            {
                // Invalid Base64 throws, lands in the catch and returns null. Valid data shorter
                // than 17 bytes cannot hold the 16-byte IV plus any ciphertext.
                byte[] resData = Convert.FromBase64String(encrypted);

                //16字节偏移量加密文，因此至少17个字节
                if (resData == null || resData.Length < 16 + 1)
                {
                    return null;
                }

              
                byte[] keyArray = Encoding.UTF8.GetBytes(aesKey);
                // The first 16 bytes are the IV written by AESEncrypt, and the remainder is the
                // ciphertext.
                byte[] IV = resData.Take(16).ToArray();
                resData = resData.Skip(16).ToArray();

                using RijndaelManaged rDel = new()
                {
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7,
                    Key = GetAesKey(keyArray, aesKey),
                    IV = IV
                };

                ICryptoTransform cTransform = rDel.CreateDecryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(resData, 0, resData.Length);
                // The decrypted bytes are read as UTF-8, matching the encoding AESEncrypt used for
                // the plain text.
                return Encoding.UTF8.GetString(resultArray);
            }
            catch (Exception)
            {
                return null;

            }

        }


        /// <summary>
        /// 随机字符串
        /// </summary>
        /// <param name="length">长度</param>
        /// <param name="useNum">数字 </param>
        /// <param name="useLow">小写</param>
        /// <param name="useUpp">大写</param>
        /// <param name="useSpe">特殊字符</param>
        /// <param name="custom">自定义字符</param>
        /// <returns>最终随机字符串</returns>
        public static string NextString(int length, bool useNum, bool useLow, bool useUpp, bool useSpe = false, string custom = "")
        {
            byte[] b = new byte[4];
            using (var rng = new RNGCryptoServiceProvider())
            {
                // s starts as null, so a length of 0 or less returns null, not an empty string.
                // Custom characters come first in the pool, and they may repeat characters the
                // flags add.
                string s = null, str = custom;
                if (useNum == true) { str += "0123456789"; }
                if (useLow == true) { str += "abcdefghijklmnopqrstuvwxyz"; }
                if (useUpp == true) { str += "ABCDEFGHIJKLMNOPQRSTUVWXYZ"; }
                if (useSpe == true) { str += "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~"; } //`包住部分数据 用于字符串转义
                for (int i = 0; i < length; i++)
                {
                    rng.GetBytes(b);
                    // Each character takes four random bytes as an unsigned integer modulo the
                    // pool size. With letters only, the pool is 52, so a value of 100 maps to
                    // index 48, which is 'W'.
                    s += str.Substring((int)(BitConverter.ToUInt32(b, 0) % (uint)str.Length), 1);
                }
                return s;
            }
        }

        /// <summary>
        /// The key used by both AESEncrypt and AESDecrypt whenever the caller passes none.
        /// </summary>
        static string defaultAesKey = "YOUR_AES_KEY_PLACEHOLDER";


    }
}
