using System;
using System.Drawing;

using Telvevan.Core;
using Telvevan.Core.Helpers;
using Telvevan.Core.Enums;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Reporting.Desktop.ReportModel
{
    /// <summary>
    /// Report model for one exam. The measurement fields are strings formatted for printing, and a
    /// missing value is shown as a dash.
    /// </summary>
    public class ExamReport
    {
        #region Private fields

        private const string _dash = "-";
        private PersonNameStyle _nameStyle;

        #endregion

        #region Public Properties
        public string HeightUnit { get; set; } = "cm";
        public string WeightUnit { get; set; } = "kg";
        #endregion

        #region Ctor


        public ExamReport(Exam exam, Patient patient)
        {
            Exam = exam;
            Patient = patient;

            // Stiffness counts as present only when the median is above zero. A null median
            // compares false, so it reads as absent too.
            var Ele = exam.StiffnessMedian > 0;


            // With the enhanced algorithm, the CAP fields carry the mean and SD instead of the
            // median and IQR. IsEnhancedCapEnabled reads Exam, so Exam has to be assigned before
            // this line.
            Cap = !IsEnhancedCapEnabled ? exam.CAPMedian?.ToString() : exam.EnhancedCapMean?.ToString();
            CAPIQR = !IsEnhancedCapEnabled ? exam.CAPIQR?.ToString() : exam.EnhancedCapSD?.ToString();

            // A CAP of zero is treated the same as no CAP. The non-short-circuit & works here
            // because both sides are plain bools.
            bool isCapExist = !string.IsNullOrEmpty(Cap) & Cap != "0";

            E = exam.StiffnessMedian?.ToString("F1");
            StiffnessIQR = exam.StiffnessIQR?.ToString("F1");
            // This default is kept when the median or the IQR is missing or zero, which also keeps
            // the division below from dividing by zero.
            StiffnessIQRToMedian = "0%";

            if (exam.StiffnessMedian > 0 && exam.StiffnessIQR > 0)
            {
                // The ratio is rounded to two places before percent formatting, so the shown value
                // moves in whole percents. For example, an IQR of 1.3 over a median of 6.2 gives
                // 0.2097, which rounds to 0.21 and prints as "21%".
                StiffnessIQRToMedian = Math.Round(exam.StiffnessIQR.Value / exam.StiffnessMedian.Value, 2).ToString("P0");
            }


            // Dashes are applied after formatting so they overwrite every CAP field, including the
            // enhanced ones, which this constructor never fills otherwise.
            if (!isCapExist)
            {
                Cap = _dash;
                CAPIQR = _dash;
                CapEnhancedSD = _dash;
                CapEnhanced = _dash;
           }

            // This runs after the ratio step, so a missing median also replaces the default "0%"
            // with a dash.
            if (!Ele)
            {
                E = _dash;
                StiffnessIQR = _dash;
                StiffnessIQRToMedian = _dash;
            }
        }
        #endregion

        #region Public properties

        /// <summary>
        /// The Exam
        /// </summary>
        public Exam Exam { get; private set; }

        /// <summary>
        /// The patient
        /// </summary>
        public Patient Patient { get; private set; }

        /// <summary>
        /// Initializes Score model
        /// </summary>
        public PatientScoreViewModel PatientScore { get; set; }

        /// <summary>
        /// Public Weffare
        /// </summary>
        public bool IsPublicWelfare { get; set; }

        /// <summary>
        /// Cap
        /// </summary>
        public string Cap { get; set; }

        /// <summary>
        /// CAP IQR
        /// </summary>
        public string CAPIQR { get; set; }

        /// <summary>
        /// E
        /// </summary>
        public string E { get; set; }

        /// <summary>
        /// Stiffness
        /// </summary>
        public string StiffnessIQR { get; set; }

        /// <summary>
        /// Stiffnesss IQR TO Median rate
        /// </summary>
        public string StiffnessIQRToMedian { get; set; }

        /// <summary>
        /// Enhanced Cap Mean
        /// </summary>
        public string CapEnhanced { get; set; }

        /// <summary>
        /// Enhanced CapSD
        /// </summary>
        public string CapEnhancedSD { get; set; }

        /// <summary>
        /// Enhanced Cap Level
        /// </summary>
        public string CapLevel { get; set; }

        /// <summary>
        /// VelmeTec report title font size
        /// </summary>
        public string ReportTitleFontSize { get; set; }

        /// <summary>
        /// VelmeTec report Institution name font size
        /// </summary>
        public string ReportInstitutionFontSize { get; set; }

        /// <summary>
        /// calibration institution logo
        /// </summary>
        public string InstitutionLogo { get; set; }

        /// <summary>
        /// LOGO
        /// </summary>
        public string ProductLogo { get; set; }

        /// <summary>
        /// QRCode content
        /// </summary>
        public string QRCodeContent { get; set; }

        /// <summary>
        /// The report title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The institution name
        /// </summary>
        public string InstitutionName { get; set; }

        /// <summary>
        /// The Legal Mention
        /// </summary>
        public string LegalMentionImg { get; set; }

        /// <summary>
        /// CAP+OU  μ +/-SD indications
        /// </summary>
        public string InterpretaionImg { get; set; }

        /// <summary>
        ///Telvevan® Report Conditions image(FS Option)
        /// </summary>
        public string ExamReportImg { get; set; }
        /// <summary>
        ///the appropriate(s) condition(s) of Amap
        /// </summary>
        public string MesuresImg { get; set; }

        /// <summary>
        /// The LegalMention
        /// </summary>
        public Bitmap LegalMentionBmp { get; set; }

        /// <summary>
        /// The Signature
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// The ImageSignature
        /// </summary>
        public string ImageSignature { get; set; }

        /// <summary>
        /// Show the Signature
        /// </summary>
        public bool ShowSignature { get; set; }

        /// <summary>
        /// Check if BMode is captured
        /// </summary>
        public bool HasBModeCaptured { get; set; }

        /// <summary>
        /// Cap conditional inteptretation image
        /// </summary>
        public string CAPIndicationsImagePath { get; set; }

        /// <summary>
        /// E conditional interpretation image
        /// </summary>
        public string EIndicationsImagePath { get; set; }

        /// <summary>
        /// Gets the indication
        /// </summary>
        public string Indication => Exam?.Indication;

        /// <summary>
        /// The date/time of this exam
        /// </summary>
        public DateTime? ExamTime => Exam?.Date?.ToLocalTime();

        /// <summary>
        /// The type of this exam
        /// </summary>
        public string ExamType => Exam?.ExamType.ToString();

        /// <summary>
        /// The source of this exam
        /// </summary>
        public string Source => Exam?.Source;

        /// <summary>
        /// The name of the current user
        /// </summary>
        public string PatientName => GetPatientName(Patient, Exam);

        /// <summary>
        /// The date of birth of the current user
        /// </summary>
        public string DateOfBirth => Patient?.DateOfBirth?.ToLocalTime().ToString("d");

        /// <summary>
        /// The combined Birth Date and Gender field with Patient appended to DOB for clarity
        /// </summary>
        public string BirthAndGender => $"{DateOfBirth} ({Patient?.GetDisplayGender()})";

        /// <summary>
        /// Get information about the calibration of the probe
        /// </summary>
        public string ProbeCalibrationInfo => GetProbeCalibrationInfo();

        /// <summary>
        /// A probe counts as calibrated exactly when no warning text was produced. The text is
        /// recomputed on every read.
        /// </summary>
        public bool IsProbeCalibrated
        {
            get
            {
                if (string.IsNullOrEmpty(ProbeCalibrationInfo))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// The comments of this exam, or null if empty
        /// </summary>
        public string Comments => GeComments();


        /// <summary>
        /// BMode Capture
        /// </summary>
        public string BModeCapture { get; set; }

        /// <summary>
        /// Elasto
        /// </summary>
        public string Elasto { get; set; }

        /// <summary>
        /// Elasto Jpg
        /// </summary>
        public string ElastoJpg { get; set; }

        /// <summary>
        /// Elasto PW
        /// </summary>
        public string ElastoPW { get; set; }

        /// <summary>
        /// Elasto Jpg PW
        /// </summary>
        public string ElastoJpgPW { get; set; }

        /// <summary>
        /// EnhancedCapAlgorithm
        /// </summary>
        public bool IsEnhancedCapEnabled => Exam?.IsEnhancedAlgorithm == true;

        /// <summary>
        /// IsSpleenMode
        /// </summary>
        public bool IsSpleenMode => Exam?.Organ == Telvevan.Core.Data.Organ.SPLEEN || Exam?.ExamType == Telvevan.Core.Data.ExamType.SplenomegalyScanCAP;

        /// <summary>
        /// The organ label shown on the report. Any organ other than spleen, including none, is
        /// labelled as liver.
        /// </summary>
        public string Organ => Exam?.Organ == Telvevan.Core.Data.Organ.SPLEEN ? "脾脏" : "肝脏";
        #endregion

        public string PatientHeight
        {
            get
            {
                var format = "{0}";
                // The patient's height takes priority and the exam's height is the fallback. A
                // null formats to an empty string.
                var height = string.Format(format, Patient?.Height ?? Exam?.Height);
                // Zero is treated as unknown, so nothing is printed instead of "0 cm". A value
                // such as "0.0" still passes this check.
                if (!string.IsNullOrEmpty(height) && !string.Equals(height, "0", StringComparison.OrdinalIgnoreCase))
                {
                    return height + " " + HeightUnit;
                }

                return string.Empty;
            }
        }

        public string PatientWeight
        {
            get
            {
                var format = "{0}";
                // The patient's weight takes priority and the exam's weight is the fallback. A
                // null or a plain "0" yields an empty string.
                var weight = string.Format(format, Patient?.Weight ?? Exam?.Weight);
                if (!string.IsNullOrEmpty(weight) && !string.Equals(weight, "0", StringComparison.OrdinalIgnoreCase))
                {
                    return weight + " " + WeightUnit;
                }

                return string.Empty;
            }
        }

        public string InsititutionLogoPath { get; set; }

        /// <summary>
        /// The name comes from the patient record first. If that formats to empty, the names stored
        /// on the exam are used instead.
        /// </summary>
        public string GetPatientName(Patient patient, Exam exam)
        {
            var fullName = PersonNameFormatter.Format(patient?.FirstName, patient?.LastName, _nameStyle);
            if (string.IsNullOrEmpty(fullName))
            {
                fullName = PersonNameFormatter.Format(exam?.FirstName, exam?.LastName, _nameStyle);
            }

            return fullName;
        }

        /// <summary>
        /// Returns this object so the call can be chained. The style only affects PatientName
        /// values read after the call.
        /// </summary>
        public ExamReport SetPersonNameStyle(PersonNameStyle nameStyle)
        {
            _nameStyle = nameStyle;
            return this;
        }

        #region Private Methods
        private string GeComments()
        {
            return !string.IsNullOrEmpty(Exam?.Comments) ? Exam?.Comments : null;
        }

        /// <summary>
        /// Returns the not-calibrated warning text, or null when the probe is within its validity
        /// period. Exam must not be null here.
        /// </summary>
        private string GetProbeCalibrationInfo()
        {
            var notCalibrated = true;

            // New calibration system
            if (Exam.ProbeCalibrationDate != null)
            {
                // Validity runs to the end of the calibration month plus one year. For example, a
                // calibration on 10 March 2023 stays valid through 31 March 2024 at 23:59:59.
                var dateMonth = Exam.ProbeCalibrationDate.Value.ToLocalTime();

                // Get last day in month
                var date = new DateTime(dateMonth.Year, dateMonth.Month, DateTime.DaysInMonth(dateMonth.Year, dateMonth.Month));

                // Get end of this month
                var dateLastDayMonth = date.AddDays(1).AddSeconds(-1);

                // Add one year to that
                var dateProbeValidity = dateLastDayMonth.AddYears(1);

                // Is exam in that year
                notCalibrated = Exam?.Date > dateProbeValidity;
            }
            // Old calibration system
            else
            {
                // Records without a calibration date fall back to the status string. Anything
                // other than "NOT OK", including null, counts as calibrated.
                notCalibrated = string.Equals(Exam?.ProbeCalibrationStatus, "NOT OK", StringComparison.InvariantCultureIgnoreCase);
            }

            if (notCalibrated)
            {
                return "未校准探头";
            }

            return null;
        }


        #endregion
    }
}
