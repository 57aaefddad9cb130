using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MsgPack.Serialization;
namespace Telvevan.Core.Data.PPEModel
{
    /// <summary>
    /// 4.1.7 接受到的pke key payload实体类
    /// </summary>
    [Table("realtime_ppe_key_payload")] 
    public class RealtimePPEKey : RealtimePPEKeyPayload
    {
        /// <summary>
        /// PPE KEY 唯一数据库Id,版本 5.0.0
        /// </summary> 
        [MessagePackMember(13)]
        public int? PPEKeyUID { get; set; }
    }
}
