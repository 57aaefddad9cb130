/*
 * Extends the 4.1.7 key payload with a nullable key database id at MessagePack index 9, one past
 * the base class's last index, 8. It converts the key into the realtime view model and keeps that
 * id.
 */
using MsgPack.Serialization;

namespace Telvevan.Core.Data.PPEModel
{
    /// <summary>
    ///  4.1.7 导入FSConnect PPE KEY POCO
    /// </summary>
    public class PPEKeyPayLoadForOffline : PPEKeyPayloadFor4_1_7
    {
        /// <summary>
        /// PPE KEY 唯一数据库Id,版本 5.0.0
        /// </summary> 
        [MessagePackMember(9)]
        public int? PPEKeyUID { get; set; }

        /// <summary>
        /// Hides the base method rather than overriding it, so a call through a
        /// PPEKeyPayloadFor4_1_7 reference runs the base copy and drops PPEKeyUID.
        /// </summary>
        public RealtimePPEKeyPayload ToPPEPayloadViewModel()
        {
            // Builds the RealtimePPEKey subclass so that PPEKeyUID has a place. Callers get it
            // typed as RealtimePPEKeyPayload and must cast it to read the id.
            var result = new Core.Data.PPEModel.RealtimePPEKey
            {
                UID = UID,
                IssueTo = IssueTo,
                InstitutionId = InstitutionId,
                InstitutionName = InstitutionName,
                CreatedOn = this.CreatedOn,                
                ExamCount = ExamCount,
                ExpireOn = this.ExpireOn,
                VelmeTecDevice = VelmeTecDevice,
                FileExpireOn = this.FileExpireOn,
                PPEKeyUID = this.PPEKeyUID
            };
            return result;
        }
    }
}
