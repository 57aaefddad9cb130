/*
 * Maps a gateway_velmetec_velmetec_result row for LinqToDB, keyed by uid. Each row is one exam
 * result: cap and elasticity values, exam date and file name, indication, referring physician, a
 * sent flag, and the patient and worklist identifiers it belongs to.
 */
using LinqToDB.Mapping;
using System;

namespace Telvevan.FibroViewLite.DS.Dtos
{
    [Table(Name = "gateway_velmetec_velmetec_result")]
    public class VelmetecResult
    {
        [Column(Name = "uid", IsPrimaryKey = true)]
        public string Uid { get; set; }

        [Column(Name = "active")]
        public bool? Active { get; set; }

        [Column(Name = "origin")]
        public string Origin { get; set; }

        [Column(Name = "update_date")]
        public DateTime? Updatedate { get; set; }

        [Column(Name = "emr_message_id")]
        public string EmrMessageId { get; set; }

        [Column(Name = "cap")]
        public int? Cap { get; set; }

        [Column(Name = "elasticity")]
        public decimal? Elasticity { get; set; }

        /// <summary>
        /// Has no Column attribute. LinqToDB's attribute mapping requires one by default, so this
        /// property is neither read from nor written to the table.
        /// </summary>
        public string ExamUID { get; set; }

        /// <summary>
        /// Stored as text; this type does no date parsing.
        /// </summary>
        [Column(Name = "exam_date")]
        public string ExamDate { get; set; }

        [Column(Name = "exam_file_name")]
        public string ExamFileName { get; set; }

        [Column(Name = "indication")]
        public string Indication { get; set; }

        /// <summary>
        /// Nullable, so NULL in is_sent reads back as null, which is different from false.
        /// </summary>
        [Column(Name = "is_sent")]
        public bool? IsSent { get; set; }

        [Column(Name = "referring_physician")]
        public string ReferringPhysician { get; set; }

        [Column(Name = "velmetec")]
        public string Velmetec { get; set; }

        [Column(Name = "patient_pid_patient")]
        public string PatientPidPatient { get; set; }

        [Column(Name = "patient_sending_application")]
        public string PatientSendingApplication { get; set; }

        [Column(Name = "worklist_uid")]
        public string WorklistUid { get; set; }

    }
}
