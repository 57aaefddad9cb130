/*
 * Carries a device serial number, its list of encrypted PPE key strings, and a protocol version
 * string for synchronization.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core.Data.PPEModel
{
    public class SynchronizePpeModel
    {
        /// <summary>
        /// 设备序列号
        /// </summary>
        public string DeviceSN { get; set; }
        /// <summary>
        /// Ppe Keys
        /// </summary>
        public List<string> EncryptPpeKeys { get; set; }   

        public SynchronizePpeModel()
        {
            // The default is "4.1.7", and an object initializer that sets Version replaces it.
            Version = "4.1.7";
        }
        /// <summary>
        /// 传输协议版本
        /// </summary>
        public string Version { get; set; }
    }
}
