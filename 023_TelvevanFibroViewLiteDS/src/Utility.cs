/*
 * Turns raw device XML payloads into SigninRequest and SignoutRequest objects. Three sign-in
 * layouts are handled, each a fixed element path under FibxSigninRequest. Every mapper parses the
 * text once and then walks the path from the root again for each field. The sign-in mappers keep
 * the original text in RawData, which SignIn later stores on the device row.
 */
using Telvevan.FibroViewLite.DS.Services;
using Telvevan.FibroViewLite.DS.Validator;
using System.Xml.Linq;

namespace Telvevan.FibroViewLite.DS
{
    class Utility
    {
        internal static SigninRequest MapSigninRequest(string requestXml)
        {
            // XDocument.Parse throws on malformed XML, and nothing here catches it, so the caller
            // receives the exception.
            XDocument xDoc = XDocument.Parse(requestXml);
            var model = xDoc.Element2("FibxSigninRequest").Element2("DeviceData").Element2("Hardware").Element2("Model").Value;
            var sn = xDoc.Element2("FibxSigninRequest").Element2("DeviceData").Element2("Hardware").Element2("SerialNumber").Value;
            var softwareVersion = xDoc.Element2("FibxSigninRequest").Element2("DeviceData").Element2("Hardware").Element2("SoftwareVersion").Value;
            // Culture sits beside Hardware under DeviceData rather than inside it, so its path is
            // one level shorter than the hardware fields.
            var culture = xDoc.Element2("FibxSigninRequest").Element2("DeviceData").Element2("Culture").Value;
            return new SigninRequest
            {
                Model = model,
                SN = sn,
                SoftewareVersion = softwareVersion,
                Culture = culture,
                RawData = requestXml
            };
        }

        internal static SigninRequest MapSigninRequestV2(string requestXml)
        {
            XDocument xDoc = XDocument.Parse(requestXml);
            // This layout keeps the hardware fields under DataVelmetec/HardwareData and carries no
            // culture, so Culture stays null on the result.
            var model = xDoc.Element2("FibxSigninRequest").Element2("DataVelmetec").Element2("HardwareData").Element2("Model").Value;
            var sn = xDoc.Element2("FibxSigninRequest").Element2("DataVelmetec").Element2("HardwareData").Element2("SerialNumber").Value;
            var softwareVersion = xDoc.Element2("FibxSigninRequest").Element2("DataVelmetec").Element2("HardwareData").Element2("SoftwareVersion").Value;
            return new SigninRequest
            {
                Model = model,
                SN = sn,
                SoftewareVersion = softwareVersion,
                RawData = requestXml
            };
        }

        internal static SigninRequest MapSigninRequestV3(string requestXml)
        {
            XDocument xDoc = XDocument.Parse(requestXml);
            var model = xDoc.Element2("FibxSigninRequest").Element2("DataVelmetec").Element2("HardwareData").Element2("Model").Value;
            var sn = xDoc.Element2("FibxSigninRequest").Element2("DataVelmetec").Element2("HardwareData").Element2("SerialNumber").Value;
            var softwareVersion = xDoc.Element2("FibxSigninRequest").Element2("DataVelmetec").Element2("HardwareData").Element2("SoftwareVersion").Value;
            // The value read here is the device's IP address from its network settings. It is
            // stored in IPAddress, and Culture is left null.
            var culture = xDoc.Element2("FibxSigninRequest").Element2("DataVelmetec").Element2("ConfigFile").Element2("EthernetSettings").Element2("NetworkSettings").Element2("IpAddress").Value;
            return new SigninRequest
            {
                Model = model,
                SN = sn,
                SoftewareVersion = softwareVersion,
                RawData = requestXml,
                IPAddress= culture
            };
        }
        internal static SignoutRequest MapSignoutRequest(string requestXml)
        {
            // Sign-out payloads are parsed as a bare element, so Model and SerialNumber are direct
            // children of the root with no request wrapper around them.
            var xml = System.Xml.Linq.XElement.Parse(requestXml);
            var model = xml.Element2("Model").Value;
            var sn = xml.Element2("SerialNumber").Value;

            return new SignoutRequest
            {
                Model = model,
                SN = sn
            };
        }
    }
}
