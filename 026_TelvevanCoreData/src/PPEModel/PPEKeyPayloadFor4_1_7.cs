/*
 * Holds the 4.1.7 PPE key fields under MessagePack indices 0 to 8. Index 8 is the file expiry
 * time, which the older PPEKeyPayload lacks. The class maps itself into RealtimePPEKeyPayload, and
 * PPEKeyPayLoadForOffline derives from it and adds index 9, so none of these indices can change
 * without breaking data that was already encoded.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Telvevan.Data;
using MsgPack;
using MsgPack.Serialization;
namespace Telvevan.Core.Data.PPEModel
{
    /// <summary>
    ///  4.1.7 PPE KEY POCO
    /// </summary>
    public class PPEKeyPayloadFor4_1_7 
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
        public DateTime ExpireOn { get; set; }

        /// <summary>
        /// 次数(最大检查次数)
        /// </summary> 
        [MessagePackMember(6)]
        public int ExamCount { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary> 
        [MessagePackMember(7)]
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Index 8 is the highest one used in this class; a subclass that adds a field has to start
        /// at 9, as the offline payload does.
        /// </summary>
        [MessagePackMember(8)]
        /// <summary>
        /// 此文件文件失效时间
        /// </summary>
        public DateTime FileExpireOn { get; set; }

        /// <summary>
        /// Not virtual, so the offline subclass's method of the same name hides it, and the method
        /// that runs depends on the type of the reference the caller holds.
        /// </summary>
        public RealtimePPEKeyPayload ToPPEPayloadViewModel()
        {
            // Copies the eight core fields plus FileExpireOn, and the non-nullable dates become
            // nullable. RemainingTimes stays 0, Imported stays false, and ImportedAt and
            // DeviceSystemVersion stay null.
            var result = new Core.Data.PPEModel.RealtimePPEKeyPayload
            {
                UID = this.UID,
                IssueTo = this.IssueTo,
                InstitutionId = this.InstitutionId,
                InstitutionName = this.InstitutionName,
                CreatedOn = this.CreatedOn,
                ExamCount = this.ExamCount,
                ExpireOn = this.ExpireOn,
                VelmeTecDevice = this.VelmeTecDevice,
                FileExpireOn = this.FileExpireOn
            }; 
            return result;
        }
    } 
}
