/*
 * Describes one exam done under a PPE key. It is stored in the ppe_exam table and serialized with
 * MessagePack by member index 0 to 9. The key payload, the exam and the patient it refers to are
 * filled by left joins, and those three are never written back.
 */
using Dapper.Contrib.Extensions;
using MicroOrm.Dapper.Repositories.Attributes.Joins;
using MsgPack.Serialization;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data.PPEModel
{
    [System.ComponentModel.DataAnnotations.Schema.Table("ppe_exam")]
    public class PPEExam
    {

        /// <summary>
        /// MessagePack matches these indices, not the names, so renumbering or reusing an index
        /// breaks data that was already encoded.
        /// </summary>
        [MessagePackMember(0)]
        public string ExamUId { get; set; }

        [MessagePackMember(1)]
        public string Operator { get; set; }

        [MessagePackMember(2)]
        public string PpekeyUId { get; set; }

        [MessagePackMember(3)]
        public DateTime? ExamAt { get; set; }

        [MessagePackMember(4)]
        public DateTime? ExamEnd { get; set; }

        [MessagePackMember(5)]
        public int ValidMeasurement { get; set; }

        [MessagePackMember(6)]
        public int TotalMeasurement { get; set; }

        [MessagePackMember(7)]
        public string Organ { get; set; }

        [MessagePackMember(8)]
        public string PatientId { get; set; }

        [MessagePackMember(9)]
        public DateTime? ReportedAt { get; set; }

        /// <summary>
        /// Joined from PpekeyUId to UID in realtime_ppe_key_payload; NotMapped and Computed keep it
        /// out of inserts and updates.
        /// </summary>
        [LeftJoin("realtime_ppe_key_payload", "PpekeyUId", "UID")]
        [NotMapped]
        [Computed]
        public RealtimePPEKeyPayload RealtimePPEKeyPayload { get; set; }

        /// <summary>
        /// Joined from this row's ExamUId to the exam table's ExamUID.
        /// </summary>
        [LeftJoin("exam", "ExamUID", "ExamUId")]
        [NotMapped]
        [Computed]
        public Exam Exam { get; set; }

        /// <summary>
        /// Joined from patientId to Id in fsconnect_patient; the value is null when no patient row
        /// matches.
        /// </summary>
        [LeftJoin("fsconnect_patient", "patientId", "Id")]
        [NotMapped]
        [Computed]
        public Patient Patient { get; set; }

    }
}
