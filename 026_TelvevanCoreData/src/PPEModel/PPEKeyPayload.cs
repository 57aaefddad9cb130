/*
 * Holds a PPE key's eight core fields under MessagePack indices 0 to 7, the same indices that
 * RealtimePPEKeyPayload uses for them. It can turn itself into that realtime form.
 */
using MsgPack.Serialization;
using System;

namespace Telvevan.Core.Data.PPEModel
{
    public class PPEKeyPayload
    {

        [MessagePackMember(0)]
        public string UID { get; set; }

        [MessagePackMember(1)]
        public string IssueTo { get; set; }

        [MessagePackMember(2)]
        public string InstitutionId { get; set; }

        [MessagePackMember(3)]
        public string InstitutionName { get; set; }

        [MessagePackMember(4)]
        public string VelmeTecDevice { get; set; }

        [MessagePackMember(5)]
        public DateTime ExpireOn { get; set; }

        [MessagePackMember(6)]
        public int ExamCount { get; set; }

        [MessagePackMember(7)]
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Copies each field one to one, and ExpireOn and CreatedOn widen to nullable dates.
        /// </summary>
        public RealtimePPEKeyPayload ToPPEPayloadViewModel()
        {
            // Fields with no source here keep their defaults: FileExpireOn, ImportedAt and
            // DeviceSystemVersion stay null, RemainingTimes stays 0 and Imported stays false.
            var result = new Core.Data.PPEModel.RealtimePPEKeyPayload
            {
                UID = this.UID,
                IssueTo = this.IssueTo,
                InstitutionId = this.InstitutionId,
                InstitutionName = this.InstitutionName,
                CreatedOn = this.CreatedOn,
                ExamCount = this.ExamCount,
                ExpireOn = this.ExpireOn,
                VelmeTecDevice = this.VelmeTecDevice
            };
            return result;
        }
    }
}
