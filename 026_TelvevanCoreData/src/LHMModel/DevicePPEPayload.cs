using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace Telvevan.Core.Data.LHMModel
{
    /// <summary>
    /// 设备信息POCO 
    /// </summary>
    public class DevicePPEPayload
    {
        /// <summary>
        /// LicenseUID
        /// </summary>
        public string LicenseUID { get; set; }

        /// <summary> 
        /// 当前 Localhost Name
        /// </summary> 
        public string HostName { get; set; }

        /// <summary>
        /// 当前 IP 地址 
        /// </summary> 
        public string IPAddress { get; set; }
        /// <summary>
        /// 当前 PCUUID 地址 
        /// </summary> 
        public string PCUUID { get; set; }

        /// <summary>
        /// FScuConnect 版本
        /// </summary>
        public string ConnectVersion { get; set; }

        /// <summary>
        /// FSDevice信息
        /// </summary>
        public List<FSDevice> FSDeviceInfo { get; set; }
    }
    /// <summary>
    /// 设备信息
    /// </summary>
    public class FSDevice
    {
        /// <summary>
        /// 设备序列号
        /// </summary>
        public string SN { get; set; }
        /// <summary>
        /// 软件版本
        /// </summary>
        public string SoftwareVersion { get; set; }

        /// <summary>
        /// 登录时间
        /// </summary>
        public string SigninTime { get; set; }

        /// <summary>
        /// PPE信息
        /// </summary>
        public List<PPE> PPEInfo { get; set; }
    }

    /// <summary>
    /// PPE
    /// </summary>
    public class PPE
    {
        /// <summary>
        /// PPEKey的id
        /// </summary>
        public string UID { get; set; }

        /// <summary>
        /// 剩余次数
        /// </summary>
        public int RemainingCount { get; set; }
    }
}
