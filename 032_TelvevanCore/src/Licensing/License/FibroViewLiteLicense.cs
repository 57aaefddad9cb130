namespace Telvevan.Core.Licensing.License
{
    /// <summary>
    /// Licence of the FibroViewLite server; Version carries the JSON LicensePayload.
    /// </summary>
    public class FibroViewLiteLicense : LicenseInfo
    {
    }
}
