/*
 * Holds the shared environment key and cookie name, and builds session ids from a GUID plus random
 * bytes.
 */
using System;
using System.Security.Cryptography;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    public static class SessionMiddlewareDefaults
    {
        public const string SessionContextOwinEnvironmentKey = "Session";
        public const string CookieName = "_SessionID";

        public static string UniqueSessionIdGenerator()
        {
            var rngBuffer = new byte[8];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(rngBuffer);
            }
            // Gives 32 hex digits, a dot and 12 Base64 characters ending in one "=", 45 characters
            // in all.
            return string.Format("{0:N}.{1}", Guid.NewGuid(), Convert.ToBase64String(rngBuffer));
        }
    }
}
