using System;

namespace Telvevan.Core.Data.LHMModel
{
    /// <summary>
    /// 检查业务推送实体类
    /// </summary>
    public class LHMRequestMsg
    {
        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; } = "V1.0.0";

        /// <summary>
        /// 请求类型
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// 请求ID
        /// </summary>
        public string Request_id { get; set; }

        /// <summary>
        /// 时间戳
        /// </summary>
        public string Timestamp { get; set; }

        /// <summary>
        /// 业务数据
        /// </summary>
        public string Payload { get; set; }

    }
}
