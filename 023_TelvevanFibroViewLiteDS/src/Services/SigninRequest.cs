/*
 * Request shapes for device sign-in and sign-out, both identifying the device by Model and SN.
 */
namespace Telvevan.FibroViewLite.DS.Services
{
    public class SigninRequest
    {
        public string Model { get; set; }
        public string SN { get; set; }
        public string SoftewareVersion { get; set; }
        public string Culture { get; set; }
        public string RawData { get; set; }
        public string IPAddress { get; set; }
    }

    /// <summary>
    /// Setters are internal, so only code in this assembly can fill it in.
    /// </summary>
    public class SignoutRequest
    {
        public string Model { get; internal set; }
        public string SN { get; internal set; }
    }
}
