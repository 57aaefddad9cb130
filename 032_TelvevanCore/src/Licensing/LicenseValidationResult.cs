namespace Telvevan.Core.Licensing
{
    /// <summary>
    /// Same shape as ActivationInfo (License, Status, Message), which clients read it into.
    /// </summary>
    public class LicenseValidationResult
    {
        /// <summary>
        /// The licence read from a verified signature; null when the signature did not verify.
        /// </summary>
        public LicenseInfo License { get; set; }

        public LicenseStatus Status { get; set; }

        public string Message { get; set; }
    }
}
