/*
 * Holds one flat exam report as settable properties, with no behaviour of its own. Most value-type
 * fields are nullable, so "not given" stays distinct from zero or false. Several values that could
 * be numbers or flags are kept as text instead.
 */
using System;

namespace Telvevan.Core.Data.LHMModel
{
    public class Report
    {
        public string Agile3 { get; set; }
        public string Agile4 { get; set; }
        public string Amap { get; set; }
        /// <summary>
        /// The bool? fields have three states: null means no answer was recorded, which is not the
        /// same as false.
        /// </summary>
        public bool? AppropriateFastingConditions { get; set; }
        public string AuditECode { get; set; }
        /// <summary>
        /// CAP and stiffness statistics are int?, so a missing measurement is null rather than 0;
        /// ShearWaveSpeedMedian, Height and Weight use double? for fractional values.
        /// </summary>
        public int? CapMean { get; set; }
        public int? CapMedian { get; set; }
        public int? Capiqr { get; set; }
        public int? CapSD { get; set; }
        public string Code { get; set; }
        public string Comments { get; set; }
        public string ContactNumber { get; set; }
        /// <summary>
        /// Birth data is held three ways: int? DateOfBirthValue, string PatientBirthDate and the
        /// IsAnonymousDateOfBirth flag. Nothing here keeps them in step, so whoever fills the
        /// report must set them consistently.
        /// </summary>
        public int? DateOfBirthValue { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string EdcFollowUpID { get; set; }
        public string EdcProjectID { get; set; }
        public string EdcSubjectID { get; set; }
        public int? EnhancedCapProgress { get; set; }
        public string EsUid { get; set; }
        public DateTime? ExamDate { get; set; }
        public string ExamPPEKeyUID { get; set; }
        public string ExamType { get; set; }
        public string ExamUid { get; set; }
        public string ExternalCode { get; set; }
        /// <summary>
        /// The score values Fast, FiB4, Amap, Agile3 and Agile4 are strings, so their number format
        /// is whatever the producer wrote.
        /// </summary>
        public string Fast { get; set; }
        public string FiB4 { get; set; }
        public string FirstName { get; set; }
        public string Gender { get; set; }
        public double? Height { get; set; }
        public string Indication { get; set; }
        public string IndicationExternalId { get; set; }
        public string IndicationKey { get; set; }
        public string Indications { get; set; }
        public string InstitutionECode { get; set; }
        public string InstitutionId { get; set; }
        public bool? IsAnonymousDateOfBirth { get; set; }
        public bool? IsEnhancedCAP { get; set; }
        public bool? IsNewIndication { get; set; }
        /// <summary>
        /// IsScoreReport is a string, not a bool, so compare its text rather than testing it as a
        /// flag.
        /// </summary>
        public string IsScoreReport { get; set; }
        public string LastName { get; set; }
        public bool? MajorVascularStructures { get; set; }
        public bool? NarrowIntercostalSpace { get; set; }
        public int? NumberOfMeasureTotal { get; set; }
        public int? NumberOfMeasureValid { get; set; }
        public string OperatorECode { get; set; }
        public int? OperatorESPass { get; set; }
        /// <summary>
        /// OptimalPositionFinding and PatientPositioning store text even though enums with the same
        /// names exist in Telvevan.Core.Data; converting between the two is left to callers.
        /// </summary>
        public string OptimalPositionFinding { get; set; }
        public string PatientBirthDate { get; set; }
        public string PatientESPass { get; set; }
        public string PatientPositioning { get; set; }
        public int? PhysicianESPass { get; set; }
        public string PpeKey { get; set; }
        public string ReferenceId { get; set; }
        public string ReferringPhysician { get; set; }
        public double? ShearWaveSpeedMedian { get; set; }
        public int? StiffnessIQRValue { get; set; }
        public int? StiffnessMedianValue { get; set; }
        public bool? SuboptimalUltrasound { get; set; }
        public bool? ThickPanniculus { get; set; }
        public double? Weight { get; set; }
        public string WorklistUID { get; set; }
        public string XExamsStatus { get; set; }
        public string ChannelId { get; set; }
        public string ThirdPartyUserId { get; set; }
        public string FileName { get; set; }
    }
}
