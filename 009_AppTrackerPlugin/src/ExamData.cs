/*
 * Flattens an exam record from the core data layer into a plain object whose properties hold only
 * strings, nullable numbers, nullable booleans and nullable dates. The copying constructor takes
 * each value across one by one. Choice-type values such as gender, positioning and exam type are
 * turned into text through ToString. A null exam, or the parameterless constructor, gives an
 * object with every property null, which callers can then fill through the public setters.
 */
using System;
using Telvevan.Core.Data;

namespace AppTrackerPlugin
{
    public class ExamData
    {
        /// <summary>
        /// Every property is a string or a nullable type, so an instance made here reports null for
        /// all of them until a setter is called.
        /// </summary>
        public ExamData() { }
        public ExamData(Exam exam)
        {
            // A null exam is accepted without an exception and simply yields the same all-null
            // object as the parameterless constructor.
            if (exam != null)
            {
                this.ESUID = exam.ESUID;
                this.DateOfBirthValue = exam.DateOfBirth;
                // The null-conditional call keeps a missing source value as null instead of
                // converting it to text. The same pattern is used for positioning, position
                // finding and exam type.
                this.Gender = exam.Gender?.ToString();
                this.Code = exam.Code;
                this.Height = exam.Height;
                this.Weight = exam.Weight;
                this.PatientPositioning = exam.PatientPositioning?.ToString();
                this.OptimalPositionFinding = exam.OptimalPositionFinding?.ToString();
                this.NarrowIntercostalSpace = exam.NarrowIntercostalSpace;
                this.ThickPanniculus = exam.ThickPanniculus;
                this.SuboptimalUltrasound = exam.SuboptimalUltrasound;
                this.MajorVascularStructures = exam.MajorVascularStructures;
                this.AppropriateFastingConditions = exam.AppropriateFastingConditions;
                this.ReferringPhysician = exam.ReferringPhysician;
                this.ExamUID = exam.ExamUID;
                this.Date = exam.Date;
                this.ExamType = exam.ExamType?.ToString();
                // The target names here differ from the source names: StiffnessMedian feeds
                // StiffnessMedianValue, StiffnessIQR feeds StiffnessIQRValue, and DateOfBirth
                // above feeds DateOfBirthValue. Renaming either side means updating this mapping
                // by hand.
                this.StiffnessMedianValue = exam.StiffnessMedian;
                this.StiffnessIQRValue = exam.StiffnessIQR;
                this.CAPMedian = exam.CAPMedian;
                this.CAPIQR = exam.CAPIQR;
                this.ShearWaveSpeedMedian = exam.ShearWaveSpeedMedian;
                this.NumberOfMeasureTotal = exam.NumberOfMeasureTotal;
                this.NumberOfMeasureValid = exam.NumberOfMeasureValid;
                this.DeviceSerialNumber = exam.DeviceSerialNumber;
                this.DeviceModel = exam.DeviceModel;
                this.InstitutionName = exam.InstitutionName;
                this.Timestamp = exam.Timestamp;
                this.Source = exam.Source;
                this.Comments = exam.Comments;
                this.Operator = exam.Operator;
                this.Indication = exam.Indication;
                this.ProbeName = exam.ProbeName;
                this.ProbeModel = exam.ProbeModel;
                this.ProbeSerialNumber = exam.ProbeSerialNumber;
                this.ProbeCalibrationDate = exam.ProbeCalibrationDate;
                this.ProbeCalibrationStatus = exam.ProbeCalibrationStatus;
            }
        }

        /// <summary>
        /// The setters perform no validation or range checks, so values set after construction are
        /// stored exactly as given.
        /// </summary>
        public string ESUID { get; set; }
        public DateTime? DateOfBirthValue { get; set; }
        public string Gender { get; set; }
        public string Code { get; set; }
        public double? Height { get; set; }
        public double? Weight { get; set; }
        public string PatientPositioning { get; set; }
        public string OptimalPositionFinding { get; set; }
        public bool? NarrowIntercostalSpace { get; set; }
        public bool? ThickPanniculus { get; set; }
        public bool? SuboptimalUltrasound { get; set; }
        public bool? MajorVascularStructures { get; set; }
        public bool? AppropriateFastingConditions { get; set; }
        public string ReferringPhysician { get; set; }
        public string ExamUID { get; set; }
        public DateTimeOffset? Date { get; set; }
        public string ExamType { get; set; }
        public double? StiffnessMedianValue { get; set; }
        public double? StiffnessIQRValue { get; set; }
        /// <summary>
        /// These are nullable integers, while the stiffness and shear wave values are nullable
        /// doubles, so they cannot hold a fractional value.
        /// </summary>
        public int? CAPMedian { get; set; }
        public int? CAPIQR { get; set; }
        public double? ShearWaveSpeedMedian { get; set; }
        public int? NumberOfMeasureTotal { get; set; }
        public int? NumberOfMeasureValid { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string DeviceModel { get; set; }
        public string InstitutionName { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public string Source { get; set; }
        public string Comments { get; set; }
        public string Operator { get; set; }
        public string ProbeName { get; set; }
        public string ProbeModel { get; set; }
        public string ProbeSerialNumber { get; set; }
        public string ProbeCalibrationStatus { get; set; }
        /// <summary>
        /// Declared after the calibration status, but the constructor assigns it before the status.
        /// The order of assignment has no effect because each property is set independently.
        /// </summary>
        public DateTimeOffset? ProbeCalibrationDate { get; set; }
        public string Indication { get; set; }
    }
}
