/*
 * Checks a licence in a fixed order: missing or empty text, no certificate, an unreadable
 * SignedLicense wrapper, the RSA signature, the licence JSON, then expiry. Each failing step
 * returns at once through Result with License left unset. The data is deserialized as T and
 * attached only once its signature verifies, so an Expired result still carries its licence while
 * a Cracked one does not.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace Telvevan.Core.Licensing
{
    /// <summary>
    /// Checks a signed licence (SignedLicense) against the issuer's public certificate. Without a
    /// certificate nothing is valid.
    /// </summary>
    public static class LicenseValidator
    {
        public static LicenseValidationResult Validate<T>(FileInfo licenseFile, byte[] publicCert) where T : LicenseInfo
        {
            if (licenseFile == null || !licenseFile.Exists)
            {
                return Result(LicenseStatus.Missing, "License file not found.");
            }
            // The whole file is read as text and checked by the string overload, so both entry
            // points give identical results.
            return Validate<T>(File.ReadAllText(licenseFile.FullName), publicCert);
        }

        public static LicenseValidationResult Validate<T>(string rawLicense, byte[] publicCert) where T : LicenseInfo
        {
            if (string.IsNullOrWhiteSpace(rawLicense))
            {
                return Result(LicenseStatus.Missing, "License is empty.");
            }
            if (publicCert == null || publicCert.Length == 0)
            {
                return Result(LicenseStatus.Invalid, "No public certificate to verify the license.");
            }

            byte[] data;
            byte[] signature;
            try
            {
                // A wrapper with a missing Data or Signature makes FromBase64String throw, and the
                // catch below reports Invalid.
                var signed = JsonConvert.DeserializeObject<SignedLicense>(rawLicense.Trim());
                data = Convert.FromBase64String(signed.Data);
                signature = Convert.FromBase64String(signed.Signature);
            }
            catch (Exception)
            {
                return Result(LicenseStatus.Invalid, "License format is not valid.");
            }

            try
            {
                using (var cert = new X509Certificate2(publicCert))
                using (var rsa = cert.GetRSAPublicKey())
                {
                    if (rsa == null)
                    {
                        return Result(LicenseStatus.Invalid, "The public certificate holds no RSA key.");
                    }
                    // The signature is checked over the raw decoded bytes before they are parsed,
                    // so even a one-character change to the licence JSON gives Cracked.
                    if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return Result(LicenseStatus.Cracked, "License signature does not match.");
                    }
                }
            }
            catch (CryptographicException e)
            {
                return Result(LicenseStatus.Invalid, "Public certificate is not valid: " + e.Message);
            }

            T license;
            try
            {
                // Both a parse failure and JSON that yields null end up in the Invalid content
                // branch below.
                license = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
            }
            catch (Exception)
            {
                license = null;
            }
            if (license == null)
            {
                return Result(LicenseStatus.Invalid, "License content is not valid.");
            }

            var result = Result(LicenseStatus.Valid, "License is valid.");
            result.License = license;
            // ExpireOn is compared with local time. A licence without ExpireOn never expires.
            if (license.ExpireOn.HasValue && license.ExpireOn.Value < DateTime.Now)
            {
                result.Status = LicenseStatus.Expired;
                result.Message = "License expired on " + license.ExpireOn.Value.ToString("yyyy-MM-dd") + ".";
            }
            return result;
        }

        private static LicenseValidationResult Result(LicenseStatus status, string message)
        {
            return new LicenseValidationResult { Status = status, Message = message };
        }
    }
}
