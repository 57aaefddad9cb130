namespace Telvevan.Core.Licensing
{
    /// <summary>
    /// Licence file content: Data is the base64 of the UTF-8 licence JSON, Signature the base64 of
    /// its RSA SHA-256 (PKCS#1 v1.5) signature made with the issuer's private key.
    /// </summary>
    public class SignedLicense
    {
        public string Data { get; set; }

        public string Signature { get; set; }
    }
}
