/*
 * JSON-bound data classes for an exam record. ExamModel is the root; JsonProperty attributes map
 * its keys onto nested device, institution, patient, probe, context, summary, enhanced result and
 * feature objects. Timestamps travel as a Date struct of separate integer fields, which converts
 * implicitly to and from DateTime. ExamSummary has no JSON mappings and serves as a flattened
 * view; apart from Cap and Stiffness, its setters are internal.
 */
using Newtonsoft.Json;
using System;

namespace FibxManager.Data
{
    /// <summary>
    /// Postal address nested under an institution's address key.
    /// </summary>
    public class Address
    {
        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("street1")]
        public string Street1 { get; set; }

        /// <summary>
        /// Reads the street2 key; the zipCode key is bound to ZipCode below, so these two
        /// properties differ only in the case of their first letter.
        /// </summary>
        [JsonProperty("street2")]
        public string zipCode { get; set; }

        [JsonProperty("zipCode")]
        public string ZipCode { get; set; }
    }


    public class ConfigModel
    {
        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Free-text exam context: every field is a string except the nested measurement conditions.
    /// </summary>
    public class Context
    {
        [JsonProperty("admittingDiagnosis")]
        public string AdmittingDiagnosis { get; set; }

        [JsonProperty("operatorName")]
        public string OperatorName { get; set; }

        [JsonProperty("organ")]
        public string Organ { get; set; }

        [JsonProperty("referringPhysician")]
        public string ReferringPhysician { get; set; }

        /// <summary>
        /// Read from the measurementConditions key nested inside context.
        /// </summary>
        [JsonProperty("measurementConditions")]
        public MeasurementConditions Conditions { get; set; }
    }



    /// <summary>
    /// Stores a timestamp as separate integer fields in JSON; any field whose key is missing stays
    /// zero.
    /// </summary>
    public struct Date
    {
        [JsonProperty("year")]
        public int Year { get; set; }

        [JsonProperty("month")]
        public int Month { get; set; }

        [JsonProperty("day")]
        public int Day { get; set; }

        [JsonProperty("hour")]
        public int Hour { get; set; }

        [JsonProperty("minute")]
        public int Minute { get; set; }

        [JsonProperty("second")]
        public int Second { get; set; }

        [JsonProperty("millisecond")]
        public int Millisecond { get; set; }

        /// <summary>
        /// Builds a UTC DateTime from the fields without shifting the time zone; out-of-range parts
        /// throw ArgumentOutOfRangeException, and that includes a default Date whose year, month
        /// and day are all zero.
        /// </summary>
        public static implicit operator DateTime(Date d)
        {
            return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond, DateTimeKind.Utc);
        }

        /// <summary>
        /// Copies the calendar fields and drops the Kind and any ticks below a millisecond, so a
        /// local 14:30 turned into a Date and back comes out as 14:30 labelled UTC, not converted.
        /// </summary>
        public static implicit operator Date(DateTime dt)
        {
            return new Date
            {
                Year = dt.Year,
                Month = dt.Month,
                Day = dt.Day,
                Hour = dt.Hour,
                Minute = dt.Minute,
                Second = dt.Second,
                Millisecond = dt.Millisecond
            };
        }
        
    }

    public class Device
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }
    }

    public class EnhancedCapResult
    {
        [JsonProperty("capProgress")]
        public int CapProgress { get; set; }

        [JsonProperty("confidenceIndex")]
        public int ConfidenceIndex { get; set; }

        [JsonProperty("fittingQuality")]
        public double FittingQuality { get; set; }

        [JsonProperty("meanPCDInMm")]
        public double MeanPCDInMm { get; set; }

        [JsonProperty("selectedDepthId")]
        public int SelectedDepthId { get; set; }

        [JsonProperty("selectedGaussianId")]
        public int SelectedGaussianId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("stddev")]
        public int StdDev { get; set; }

        [JsonProperty("unboundedValue")]
        public int UnboundedValue { get; set; }

        [JsonProperty("validAttenuationsCount")]
        public int validAttenuationsCount { get; set; }

        [JsonProperty("value")]
        public int Value { get; set; }
    }

    /// <summary>
    /// Root of the exam JSON: each nested object maps to the class named after its key, and a
    /// missing key leaves its property null, or zero for Version.
    /// </summary>
    public class ExamModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("device")]
        public Device Device { get; set; }

        [JsonProperty("institution")]
        public Institution Institution { get; set; }

        [JsonProperty("patient")]
        public Patient Patient { get; set; }

        [JsonProperty("probe")]
        public Probe Probe { get; set; }

        [JsonProperty("context")]
        public Context Context { get; set; }

        [JsonProperty("summary")]
        public Summary Summary { get; set; }

        [JsonProperty("enhancedCapResult")]
        public EnhancedCapResult EnhancedCapResult { get; set; }

        /// <summary>
        /// Arrives as a plain array of strings; the empty Options class is not used for it.
        /// </summary>
        [JsonProperty("options")]
        public string[] Options { get; set; }

        [JsonProperty("features")]
        public Features Features { get; set; }
    }
    /// <summary>
    /// Has no JsonProperty mappings; only Cap and Stiffness can be set from outside this assembly.
    /// </summary>
    public class ExamSummary
    {
        [Obsolete("Todo: IsCapEnabled is now reserved but not populated value yet.")]
        public bool IsCapEnabled { get; internal set; }
        /// <summary>
        /// equals Exam.Uid instead of PK Id.
        /// </summary>
        public string ExamUID { get; internal set; }
        /// <summary>
        /// Reuses the same iqr and median Value shape as Summary and Shot.
        /// </summary>
        public Value Cap { get; set; }
        public Value Stiffness { get; set; }
        public Institution Institution { get; internal set; }
        public Patient Patient { get; internal set; }
        public Probe Probe { get; internal set; }
        public string ProbeName { get; internal set; }
        public int ProbeModel { get; internal set; }
        /// <summary>
        /// Nullable, so null stays distinct from a real count of zero.
        /// </summary>
        public int? TotalMeasures { get; internal set; }
        public int? ValidMeasures { get; internal set; }
        /// <summary>
        /// "basic", "advanced"
        /// </summary>
        public string ExamType { get; internal set; }
        /// <summary>
        /// Nullable, so an exam without a known date is null, not an all-zero Date that would throw
        /// when converted to DateTime.
        /// </summary>
        public Date? ExamDate { get; internal set; }
        public string Organ { get; internal set; }
        public string Operator { get; internal set; }
        public string ReferringPhysician { get; internal set; }
        public Device Device { get; internal set; }
    }

    /// <summary>
    /// Holds the pharma feature; its pharmaCodes array pairs a study code with a patient code in
    /// each element.
    /// </summary>
    public class Features
    {
        [JsonProperty("pharma")]
        public Pharma Pharma { get; set; }
    }

    public class Pharma
    {
        [JsonProperty("pharmaCodes")]
        public PharmaCodes[] PharmaCodes { get; set; }
    }

    public class PharmaCodes
    {
        [JsonProperty("studyCode")]
        public string StudyCode { get; set; }

        [JsonProperty("patientCode")]
        public string PatientCode { get; set; }
    }

    public class Institution
    {
        [JsonProperty("address")]
        public Address Address { get; set; }

        [JsonProperty("chiefOfDepartment")]
        public string ChiefOfDepartment { get; set; }

        [JsonProperty("department")]
        public string Department { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }
    }

    /// <summary>
    /// Apart from height and weight, every condition is kept as a raw string, so its values are not
    /// checked or converted here.
    /// </summary>
    public class MeasurementConditions
    {
        [JsonProperty("patientHeight")]
        public double PatientHeight { get; set; }

        [JsonProperty("patientWeight")]
        public double PatientWeight { get; set; }

        [JsonProperty("unitHeight")]
        public string HeightUnit { get; set; }

        [JsonProperty("unitWeight")]
        public string WeightUnit { get; set; }

        [JsonProperty("patientPositioning")]
        public string PatientPositioning { get; set; }

        [JsonProperty("optimalPositionFinding")]
        public string OptimalPositionFinding { get; set; }

        [JsonProperty("thickPanniculus")]
        public string ThickPanniculus { get; set; }

        [JsonProperty("appropriateFastingConditions")]
        public string AppropriateFastingConditions { get; set; }

        [JsonProperty("narrowIntercostalSpace")]
        public string NarrowIntercostalSpace { get; set; }

        [JsonProperty("intercostaleSpace")]
        public string IntercostaleSpace { get; set; }

        [JsonProperty("axillaryLine")]
        public string AxillaryLine { get; set; }
    }

    public class Options
    { }

    public class Patient
    {
        /// <summary>
        /// Not nullable: a missing birthDate key leaves an all-zero Date, which throws once
        /// converted to DateTime.
        /// </summary>
        [JsonProperty("birthDate")]
        public Date BirthDate { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("esuid")]
        public string ESUID { get; set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("gender")]
        public string Gender { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }
    }

    public class Probe
    {
        [JsonProperty("F0")]
        public double F0 { get; set; }

        [JsonProperty("F12")]
        public double F12 { get; set; }

        [JsonProperty("X0")]
        public double X0 { get; set; }

        [JsonProperty("X12")]
        public double X12 { get; set; }

        [JsonProperty("forceMotorCoef")]
        public double ForceMotorCoef { get; set; }

        [JsonProperty("gainCodecAD")]
        public double GainCodecAD { get; set; }

        [JsonProperty("impedance")]
        public double Impedance { get; set; }

        /// <summary>
        /// The calibration and manufacturing dates are plain Date values, so the same all-zero rule
        /// applies when either key is absent.
        /// </summary>
        [JsonProperty("lastCalibrationDate")]
        public Date LastCalibartionDate { get; set; }

        [JsonProperty("isCalibrated")]
        public bool IsCalibrated { get; set; }

        [JsonProperty("manufacturingDate")]
        public Date ManufacturingDate { get; set; }

        [JsonProperty("model")]
        public int Model { get; set; }

        [JsonProperty("operatorName")]
        public string OperatorName { get; set; }

        [JsonProperty("serial")]
        public string Serial { get; set; }

        [JsonProperty("stiffness")]
        public double Stiffness { get; set; }
    }

    /// <summary>
    /// A probe model entry read from JSON; its Model is an int, as in Probe.Model.
    /// </summary>
    public class ProbleModel
    {
        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("focalLength")]
        public double FocalLength { get; set; }

        [JsonProperty("generation")]
        public int Generation { get; set; }

        [JsonProperty("maximumMonthBetweenCalibrations")]
        public int MaxMonthBetweenCalibration { get; set; }

        [JsonProperty("model")]
        public int Model { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("usFrequency")]
        public double UsFrequency { get; set; }
    }

    /// <summary>
    /// Only the shot stored under the key "0" is bound; other numbered keys in the same object have
    /// no property to land in.
    /// </summary>
    public class Shots
    {
        [JsonProperty("0")]
        public Shot FirstShot { get; set; }
    }

    public class Shot
    {
        [JsonProperty("cap")]
        public Value Cap { get; set; }

        [JsonProperty("stiffness")]
        public Value Stiffness { get; set; }

        [JsonProperty("successRate")]
        public double SuccessRate { get; set; }

        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }

        [JsonProperty("validCount")]
        public int ValidCount { get; set; }
    }

    public class Summary
    {
        /// <summary>
        /// Start and end are nullable, so a null or missing timestamp stays null instead of
        /// becoming an all-zero Date.
        /// </summary>
        [JsonProperty("startDateTime")]
        public Date? StartDateTime { get; set; }

        [JsonProperty("endDateTime")]
        public Date? EndDateTime { get; set; }
        [JsonProperty("cap")]
        public Value Cap { get; set; }

        [JsonProperty("stiffness")]
        public Value Stiffness { get; set; }

        [JsonProperty("shearWaveSpeed")]
        public Value ShearWaveSpeed { get; set; }

        [JsonProperty("successRate")]
        public double SuccessRate { get; set; }

        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }

        [JsonProperty("validCount")]
        public int ValidCount { get; set; }

        [JsonProperty("examDuration")]
        public int ExamDuration { get; set; }
    }
    
    /// <summary>
    /// Spread figures shared by Summary, Shot and ExamSummary: the iqr, iqr_median and median keys,
    /// all read as doubles.
    /// </summary>
    public class Value
    {
        [JsonProperty("iqr")]
        public double IQR { get; set; }

        [JsonProperty("iqr_median")]
        public double IQRMedian { get; set; }

        [JsonProperty("median")]
        public double Median { get; set; }
    }
}
