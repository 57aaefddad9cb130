namespace Telvevan.Core.Data.LHMModel
{
    /// <summary>
    /// 配置消息
    /// </summary>
    public class ExamPushSwitchPayload
    {
        /// <summary>
        /// 通道ID
        /// </summary>
        public string ChannelId { get; set; }

        /// <summary>
        /// 计算机名称
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// 设备序列号
        /// </summary>
        public string SN { get; set; }

        /// <summary>
        /// PCUUID
        /// </summary>
        public string PCUUID { get; set; }

        /// <summary>
        /// 检查UID
        /// </summary>
        public string ExamUid { get; set; }

    }
    /// <summary>
    /// 是否推送检查结果的响应消息
    /// </summary>
    public class ExamPushSwitchPayloadResp
    {
        /// <summary>
        /// 通道ID
        /// </summary>
        public string ChannelId { get; set; }

        /// <summary>
        /// 业务ID
        /// </summary>
        public string ExamUid { get; set; }

        /// <summary>
        /// 是否推送检查结果
        /// </summary>
        public string ExamPush { get; set; }
    }
}
