using MsgPack.Serialization;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data.PPEModel
{
    /// <summary>
    /// 4.1.7 接受到的pke key payload实体类
    /// </summary>
    [Table("realtime_ppe_key_payload")]
    public class RealtimePPEKeyPayload : IRealtimePPEKey
    { 
        /// <summary>
        /// 业务生成的PPE Key ID
        /// </summary>
        [MessagePackMember(0)]
        public string UID { get; set; }
        /// <summary>
        /// 授权给谁？
        /// </summary>
        [MessagePackMember(1)]
        public string IssueTo { get; set; }
        /// <summary>
        /// 机构ID
        /// </summary>
        [MessagePackMember(2)]
        public string InstitutionId { get; set; }
        /// <summary>
        /// 机构名称
        /// </summary>
        [MessagePackMember(3)]
        public string InstitutionName { get; set; }
        /// <summary>
        /// VelmeTec导出的序列号
        /// </summary>
        [MessagePackMember(4)]
        public string VelmeTecDevice { get; set; }
        /// <summary>
        /// 过期时间
        /// </summary> 
        [MessagePackMember(5)]
        public DateTime? ExpireOn { get; set; }
        /// <summary>
        /// 次数(最大检查次数)
        /// </summary> 
        [MessagePackMember(6)]
        public int ExamCount { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary> 
        [MessagePackMember(7)]
        public DateTime? CreatedOn { get; set; }
        /// <summary>
        /// 剩余
        /// </summary>
        [MessagePackMember(8)]
        public int RemainingTimes { get; set; }
        /// <summary>
        /// 设备系统版本
        /// </summary>
        [MessagePackMember(9)]
        public string DeviceSystemVersion { get; set; }
        /// <summary>
        /// 此文件文件失效时间
        /// </summary>
        [MessagePackMember(10)]
        public DateTime? FileExpireOn { get; set; }
        /// <summary>
        /// 导入时间
        /// </summary>
        [MessagePackMember(11)]
        public DateTime? ImportedAt { get; set; }

        /// <summary>
        /// 是否已经导入
        /// </summary>
        [MessagePackMember(12)]
        public bool Imported { get; set; }
    }
}
