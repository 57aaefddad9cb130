using MsgPack.Serialization;

namespace Telvevan.Core.Data.PPEModel
{
    /// <summary>
    /// No MessagePack attributes, so this layout serializes by other means; times are longs, not
    /// DateTime.
    /// </summary>
    public class PPEKeyPayloadFor4_0_8
    {
        /// <summary>
        /// 业务生成的PPE Key ID
        /// </summary> 
        public string UID { get; set; }
        /// <summary>
        /// 设备序列号
        /// </summary>
        public string DeviceSerialNumber { get; set; }

        /// <summary>
        /// 超声次数
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// 剩余超声次数
        /// </summary>
        public int Remaining { get; set; }

        /// <summary>
        /// 产生时间
        /// </summary>
        public long CreatedAt { get; set; }

        /// <summary>
        /// 授权人
        /// </summary>
        public string CreatedBy { get; set; }

        /// <summary>
        /// 导入时间
        /// </summary>
        public long ImportedAt { get; set; }

        /// <summary>
        /// 导入人
        /// </summary>
        public string ImportedBy { get; set; }

        /// <summary>
        /// 导入来源
        /// </summary>
        public string ImportedFrom { get; set; }
    }
}
