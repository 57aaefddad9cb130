/*
 * Flat row for batch processing of one exam. It carries record, exam, worklist, institution and
 * patient identifiers, the device, a score report status, and measured or lab values. The values
 * are nullable doubles, where null means no value was supplied.
 */
using System;

namespace Telvevan.Core.Data
{
    public class BatchProcessDataV1
    {
        public string RecordID { get; set; }
        public string ExamUid { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public double? LSM { get; set; }
        public string WorklistUid { get; set; }
        public string InstitutionId { get; set; }
        public string PatientId { get; set; }
        public string Device { get; set; }
        /// <summary>
        /// Unlike the numeric fields this is not nullable, so an unset row holds the enum's default
        /// value.
        /// </summary>
        public ReportStatus ScoreReportStatus { get; set; }
        public double? CAP { get; set; }
        public double? AMAP { get; set; }
        public double? FAST { get; set; }
        public double? FIB4 { get; set; }
        public double? AGILE4 { get; set; }
        public double? AGILE3 { get; set; }
        public double? AST { get; set; }
        public double? ALT { get; set; }
        public double? PLT { get; set; }
        public double? TBIL { get; set; }
        public double? ALB { get; set; }
        public DateTime? CreateTime { get; set; }
    }
}
