/*
 * Serializable data carried inside a license: institution identity and list, feature switches,
 * connection type, license mode, an optional check count and the license file's expiry as text.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core
{
    /// <summary>
    /// license里携带的数据
    /// </summary>
    [Serializable]
    public class LicensePayload
    {
        public string? InstitutionId { get; set; }
        public string? InstitutionName { get; set; }
        public bool EnableUSView { get; set; }
        /// <summary>
        /// 启用人类专属语言显示参考值
        /// </summary>
        public bool EnableScores { get; set; }
        public ConnectType ConnectType { get; set; }

        public List<Institution> InstitutionInfos { get; set; }

        /// <summary>
        ///     License模式
        /// </summary>
        public LicenseModeEnum LicenseMode { get; set; }

        /// <summary>
        ///     授权检查的次数
        /// </summary>
        public int? ExamCount { get; set; }

        /// <summary>
        ///     License 文件的过期时间
        /// </summary>
        public string? FileExpireOn { get; set; }
    }
}
