/*
 * Carries a device-bound authorization payload (uid, device identity, auth codes, action, host
 * details) that MsgPack serializes by the numbered member indices; ToString renders a short log
 * line with the auth codes flattened into brackets.
 */
using MsgPack.Serialization;
using System;
using System.Collections.Generic;
using System.Text;

namespace Telvevan.Core.Data
{
    public class FSASPayload
    {
        /// <summary>
        /// The MessagePackMember indices fix each field's wire position, so renumbering or reusing
        /// one would misread payloads written with the current layout.
        /// </summary>
        [MessagePackMember(0)]
        public long Uid { get; set; }
        [MessagePackMember(1)]
        public string DeviceSerialNumber { get; set; }//设备号
        [MessagePackMember(2)]
        public string[] AuthCodes { get; set; }
        [MessagePackMember(3)]
        public DateTimeOffset TimeStamp { get; set; }
        [MessagePackMember(4)]
        public FSASActions Action { get; set; }

        [MessagePackMember(5)]
        public Dictionary<int, string> ExtendData { get; set; }

        [MessagePackMember(6)]
        public DeviceType DeviceType { get; set; }

        [MessagePackMember(7)]
        public string LicenseUID { get; set; }

        [MessagePackMember(8)]
        public string HostName { get; set; }//Device Name

        [MessagePackMember(9)]
        public string IPAddress { get; set; }//Device IPAddress

        [MessagePackMember(10)]
        public string PCUUID { get; set; }
        [MessagePackMember(11)]
        public string ConnectVersion { get; set; }

        /// <summary>
        /// Has no MessagePackMember index, unlike every other property here.
        /// </summary>
        public string[] Consents { get; set; }
        /// <summary>
        /// Includes only uid, action, device type, serial, auth codes and timestamp; extend data,
        /// license, host, address, PC id, version and consents are left out.
        /// </summary>
        public override string ToString()
        {
            return $"Uid:{this.Uid},Action:{this.Action},DeviceType:{this.DeviceType},DeviceSerialNumber:{this.DeviceSerialNumber},AuthCodes:{PrintAuthcodes(this.AuthCodes)},TimeStamp:{this.TimeStamp}";
        }

        /// <summary>
        /// Null gives an empty string with no brackets, an empty array gives "[]", and {"12","34"}
        /// gives "[12,34,]" because each code is followed by a comma.
        /// </summary>
        private static string PrintAuthcodes(string[] codes)
        {
            if (codes == null)
                return string.Empty;

            var builder = new StringBuilder();
            builder.Append("[");
            foreach (var code in codes)
            {
                builder.Append(code + ",");
            }
            builder.Append("]");
            return builder.ToString();
        }
    }


}
