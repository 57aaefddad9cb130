/*
 * Computes digests and HMACs of strings and returns them as lowercase hex text. Each input and key
 * becomes UTF-8 bytes through GetBytes, is hashed by a .NET algorithm object, and the bytes are
 * formatted by ToX2String, which Md5 also uses for its hex output. Md5 can also fold an MD5 digest
 * into one 64-bit number.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Telvevan.Core
{
    public class SHA2
    {
        /// <summary>
        /// Each read of these properties calls Create, so every hashing call gets its own new
        /// algorithm instance.
        /// </summary>
        protected static SHA1 sha1 { get { return SHA1.Create(); } }

        protected static SHA256 sha256 { get { return SHA256.Create(); } }

        protected static SHA384 sha384 { get { return SHA384.Create(); } }

        protected static SHA512 sha512 { get { return SHA512.Create(); } }

        /// <summary>
        /// SHA1 gives 20 bytes, so the result is 40 hex characters; SHA256 gives 64, SHA384 96 and
        /// SHA512 128.
        /// </summary>
        public static string SHA1Encrypt(string toEncrypt) {
            return ToX2String(sha1.ComputeHash(GetBytes(toEncrypt)));
        }

        public static string SHA256Encrypt(string toEncrypt) {
            return ToX2String(sha256.ComputeHash(GetBytes(toEncrypt)));
        }

        public static string SHA384Encrypt(string toEncrypt) {
            return ToX2String(sha384.ComputeHash(GetBytes(toEncrypt)));
        }

        public static string SHA512Encrypt(string toEncrypt) {
            return ToX2String(sha512.ComputeHash(GetBytes(toEncrypt)));
        }

        public static string HmacSHA1(string toEncrypt, string secret = null) {
            // A null key is replaced by the empty string so the HMAC constructor always gets a
            // byte array; the other three HMAC methods keep the same rule.
            if (secret == null) {
                secret = "";
            }
            using (HMACSHA1 hMACSHA1 = new HMACSHA1(GetBytes(secret))) {
                return ToX2String(hMACSHA1.ComputeHash(GetBytes(toEncrypt)));
            }
        }

        public static string HmacSHA256(string toEncrypt, string secret = null) {
            if (secret == null) {
                secret = "";
            }
            using (HMACSHA256 hMACSHA = new HMACSHA256(GetBytes(secret))) {
                return ToX2String(hMACSHA.ComputeHash(GetBytes(toEncrypt)));
            }
        }

        public static string HmacSHA384(string toEncrypt, string secret = null) {
            if (secret == null) {
                secret = "";
            }
            using (HMACSHA384 hMACSHA = new HMACSHA384(GetBytes(secret))) {
                return ToX2String(hMACSHA.ComputeHash(GetBytes(toEncrypt)));
            }
        }

        public static string HmacSHA512(string toEncrypt, string secret = null) {
            if (secret == null) {
                secret = "";
            }
            using (HMACSHA512 hMACSHA = new HMACSHA512(GetBytes(secret))) {
                return ToX2String(hMACSHA.ComputeHash(GetBytes(toEncrypt)));
            }
        }

        private static byte[] GetBytes(string str) {
            return Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// Writes every byte as two lowercase hex digits, so the text is twice the byte count long;
        /// for example bytes 0x0A, 0xFF give "0aff", and an empty array gives an empty string.
        /// </summary>
        public static string ToX2String(byte[] hash) {
            var result = new StringBuilder();
            for (int i = 0; i < hash.Length; i++) {
                result.Append(hash[i].ToString("x2"));
            }
            return result.ToString();
        }
    }

    public class Md5
    {
        public static string MD5Str(string password) {
            //获取MD5加密对象
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            //把密码转换成字节数组
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            //MD5加密
            byte[] md5ByteArr = md5.ComputeHash(passwordBytes);
            //返回加密信息
            return SHA2.ToX2String(md5ByteArr);
        }

        /// <summary>
        /// Calculate the long hash code using MD5 algorithm.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static ulong GetHashCode(string key) {
            using (var crypt = MD5.Create()) {
                var hash = crypt.ComputeHash(Encoding.UTF8.GetBytes(key));
                // The 16-byte digest is split into two 8-byte halves, read in the machine's byte
                // order, and combined with XOR into one 64-bit value.
                ulong h1 = BitConverter.ToUInt64(hash, 0);
                ulong h2 = BitConverter.ToUInt64(hash, 8);
                return (h1 ^ h2);
            }
        }
    }
}
