namespace Telvevan.Core.Licensing
{
    /// <summary>
    /// Outcome of a licence check. The numbers follow ActivationStatus, which clients read the
    /// same result into.
    /// </summary>
    public enum LicenseStatus
    {
        Undefined = 0,
        Valid = 1,
        OK = Valid,
        Success = Valid,
        /// <summary>
        /// Unreadable licence, or no public certificate to check it against.
        /// </summary>
        Invalid = 2,
        Expired = 3,
        /// <summary>
        /// The signature does not match the licence content.
        /// </summary>
        Cracked = 4,
        Missing = 5
    }
}
