/*
 * Describes one exam record with its measurements, positioning and scan-condition flags. It links
 * to the patient, operator, referring physician, device, probe and institution records defined
 * alongside. Nullable value properties let a field stay absent instead of being forced to zero or
 * false.
 */
using System;
using Telvevan.Core.Data;
namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class ESCloudExam
    {
        public int Id { get; set; }

        public string FsExamUid { get; set; }

        /// <summary>
        /// This nullable enum stays null when unset, instead of taking the enum's zero value.
        /// </summary>
        public PatientPositioning? PatientPositioning { get; set; }

        public OptimalPositionFinding? OptimalPositionFinding { get; set; }

        public bool? NarrowIntercostalSpace { get; set; }

        public bool? ThickPanniculus { get; set; }

        public bool? SuboptimalUltrasound { get; set; }

        public bool? MajorVascularStructures { get; set; }

        public bool? AppropriateFastingConditions { get; set; }

        public Physician ReferringPhysician { get; set; }

        public EsCloudPatient Patient { get; set; }

        public Operator Operator { get; set; }

        /// <summary>
        /// DateTimeOffset keeps the UTC offset together with the exam time.
        /// </summary>
        public DateTimeOffset? Date { get; set; }

        public ExamType? ExamType { get; set; }

        public Organ? Organ { get; set; }

        public double? StiffnessMedian { get; set; }

        public double? StiffnessIQR { get; set; }

        public int? CAPMedian { get; set; }

        public int? CAPIQR { get; set; }

        /// <summary>
        /// This is not nullable, so it reads false when never set.
        /// </summary>
        public bool IsAdvancedCAP { get; set; }

        public double? EnhancedCapProgress { get; set; }

        public double? EnhancedCapMean { get; set; }

        public double? EnhancedCapSD { get; set; }

        public double? ShearWaveSpeedMedian { get; set; }

        public int? NumberOfMeasureTotal { get; set; }

        public int? NumberOfMeasureValid { get; set; }

        public EsCloudDevice Device { get; set; }

        public Institution Institution { get; set; }

        public string Source { get; set; }

        public string Comments { get; set; }

        public Probe Probe { get; set; }

        /// <summary>
        /// This is a plain bool, so a record that never sets it reads as not deleted.
        /// </summary>
        public bool IsDeleted { get; set; }

        public string ApointmentId { get; set; }

        public string ESPass { get; set; }

        /// <summary>
        /// This is not nullable, so it holds DateTimeOffset.MinValue until it is assigned.
        /// </summary>
        public DateTimeOffset UpdatedAt { get; set; }

        public string UpdatedBy { get; set; }

        public string EventId { get; set; }

        public string ExamPPEUID { get; set; }

        public string PPEKey { get; set; }
    }
}
