/*
 * Holds one exam record as plain data, with no logic of its own. It keeps audit stamps, links to
 * patient, operator, organization, box, report and worklist, the referring physician, comments,
 * body measurements and fasting state. It also holds an optional exam type.
 */
using Dapper.Contrib.Extensions;
using System;

namespace Telvevan.Core.Data
{
    public class BOXExam
    {
        public string UID { get; set; }
        public DateTime? CreateTime { get; set; }
        public DateTime? UpdateTime { get; set; }
        public string CreateBy { get; set; }
        public string UpdateBy { get; set; }
        public string PatientUid { get; set; }
        /// <summary>
        /// Holds the loaded patient next to PatientUid; nothing in this class keeps the two in
        /// step.
        /// </summary>
        public BoxPatient Patient { get; set; }
        public DateTime? ExamDate { get; set; }
        public string OperatorUid { get; set; }
        /// <summary>
        /// Holds the loaded operator next to OperatorUid; they are set independently.
        /// </summary>
        public BOXOperator Operator { get; set; }
        public string OrganizationUid { get; set; }
        /// <summary>
        /// Typed as object, so callers must cast whatever they store here.
        /// </summary>
        public object Organization { get; set; }
        public string BoxUid { get; set; }
        public string ExamUid { get; set; }
        public string UserOwner { get; set; }
        public string Tenant { get; set; }
        public string ReferringPhysician { get; set; }
        public string Comment { get; set; }
        public double? Height { get; set; }
        public double? Weight { get; set; }
        public string Fasting { get; set; }
        public string ReportUid { get; set; }
        public string Indications { get; set; }
        public string WorklistUid { get; set; }
        public string ExamPPEUID { get; set; }
        /// <summary>
        /// Nullable, so null means the exam type was never set.
        /// </summary>
        public BoxExaminationType? ExamType { get; set; }
    }
}
