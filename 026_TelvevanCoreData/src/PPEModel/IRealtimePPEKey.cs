/*
 * Describes a PPE key record that MsgPack serializes by member index. Each property has a fixed
 * MessagePackMember number from 0 to 12, so the wire layout follows those numbers, not the names
 * or the declaration order.
 */
using MsgPack.Serialization;
using System;

namespace Telvevan.Core.Data.PPEModel
{
    public interface IRealtimePPEKey
    {
        /// <summary>
        /// Renumbering or reusing an index breaks reading of data already written with the old
        /// numbers; add new properties under 13 and above.
        /// </summary>
        [MessagePackMember(0)]
        string UID { get; set; }

        [MessagePackMember(1)]
        string IssueTo { get; set; }

        [MessagePackMember(2)]
        string InstitutionId { get; set; }

        [MessagePackMember(3)]
        string InstitutionName { get; set; }

        [MessagePackMember(4)]
        string VelmeTecDevice { get; set; }

        /// <summary>
        /// The dates are nullable, so a record can carry no expiry or import time; ExamCount and
        /// RemainingTimes are plain ints and default to 0.
        /// </summary>
        [MessagePackMember(5)]
        DateTime? ExpireOn { get; set; }
        
        [MessagePackMember(6)]
        int ExamCount { get; set; }

        [MessagePackMember(7)]
        DateTime? CreatedOn { get; set; }

        [MessagePackMember(8)]
        int RemainingTimes { get; set; }

        [MessagePackMember(9)]
        string DeviceSystemVersion { get; set; }

        [MessagePackMember(10)]
        DateTime? FileExpireOn { get; set; }
        
        [MessagePackMember(11)]
        DateTime? ImportedAt { get; set; }

        [MessagePackMember(12)]
        bool Imported { get; set; }
    }
}
