/*
 * Creates and checks password hashes stored as text holding the iteration count, a random 24-byte
 * salt and a 24-byte PBKDF2 output. Checking derives the hash again with the stored salt and
 * count, then compares the two in constant time.
 */
using System;
using System.Security.Cryptography;

namespace Telvevan.FibroViewLite
{
    /// <summary>
    /// Salted PBKDF2 (HMAC-SHA1) password hashes, stored as "iterations:salt:hash" with salt and
    /// hash in Base64.
    /// </summary>
    public static class PasswordHash
    {
        private const int SaltBytes = 24;
        private const int HashBytes = 24;
        private const int Iterations = 1000;

        public static string CreateHash(string password)
        {
            var salt = new byte[SaltBytes];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }
            var hash = Pbkdf2(password, salt, Iterations, HashBytes);
            return Iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// False for a stored value that is not a hash of this form.
        /// </summary>
        public static bool ValidatePassword(string password, string correctHash)
        {
            if (password == null || string.IsNullOrEmpty(correctHash))
            {
                return false;
            }
            var parts = correctHash.Split(':');
            // The iteration count comes from the stored value rather than the constant, so hashes
            // made with another count still validate. A non-numeric count fails here.
            if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations))
            {
                return false;
            }
            try
            {
                var salt = Convert.FromBase64String(parts[1]);
                var hash = Convert.FromBase64String(parts[2]);
                // The derived length follows the stored hash. A salt or hash that is not valid
                // Base64 throws FormatException, which counts as a mismatch.
                return SlowEquals(hash, Pbkdf2(password, salt, iterations, hash.Length));
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static bool SlowEquals(byte[] a, byte[] b)
        {
            // The length difference seeds the result, and every byte pair is visited with no early
            // exit, so timing does not depend on where the arrays first differ. For example,
            // lengths 24 and 20 give a nonzero diff before the loop starts.
            var diff = (uint)a.Length ^ (uint)b.Length;
            for (var i = 0; i < a.Length && i < b.Length; i++)
            {
                diff |= (uint)(a[i] ^ b[i]);
            }
            return diff == 0;
        }

        private static byte[] Pbkdf2(string password, byte[] salt, int iterations, int outputBytes)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations))
            {
                return pbkdf2.GetBytes(outputBytes);
            }
        }
    }
}
