using System;

namespace Telvevan.Core
{
    public class LicenseInfo
    {
        public string AppName { get; set; }
        public string IssueTo { get; set; }
        /// <summary>
        /// Delimited device serial list read by ActivationInfo.IsDeviceLicensed. A value of exactly
        /// "*" means any device.
        /// </summary>
        public string VelmeTecDevices { get; set; }
        public string UID { get; set; }
        /// <summary>
        ///  授权类型（0：机构授权，1：个人授权）
        /// </summary>
        public int Type { get; set; } = 0;
        /// <summary>
        /// 过期时间
        /// </summary>
        public DateTime? ExpireOn { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        /// <summary>
        /// 可使用模块
        /// </summary>
        public string Modules { get; set; }
        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// 还原码 (恢复码)
        /// </summary>
        public string RecoveryCode { get; set; }
    }
}
