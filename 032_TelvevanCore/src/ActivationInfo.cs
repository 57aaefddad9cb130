using Newtonsoft.Json;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace Telvevan.Core
{
    public class ActivationInfo
    {
        public LicenseInfo License { get; set; }
        public ActivationStatus Status { get; set; }
        public string Message { get; set; }
        [XmlIgnore]
        [JsonIgnore]
        public bool IsActivated => Status == ActivationStatus.VALID;
        [XmlIgnore]
        [JsonIgnore]
        public string StatusText => Status.GetDescription();
        /// <summary>
        /// A null or empty serial is never licensed. Otherwise the serial is licensed if any entry
        /// of VelmeTecDevices (split on comma, semicolon or pipe) ends with it, ignoring case.
        /// </summary>
        public bool IsDeviceLicensed(string deviceSN)
        {
            if (string.IsNullOrEmpty(deviceSN))
            {
                return false;
            }
            char[] delimiterChars = { ',', ';', '|' };
            var sns = License?.VelmeTecDevices?.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
            // This is a suffix match, so "123" matches an entry "SN0123".
            var result = sns?.Any(l => l.EndsWith(deviceSN, StringComparison.OrdinalIgnoreCase)) ?? false;
            if (!result)
            {
                // Only the whole value "*" licenses every device. A "*" inside a longer list is
                // just another entry.
                return License?.VelmeTecDevices == "*";
            }
            return true;
        }
    }
}
