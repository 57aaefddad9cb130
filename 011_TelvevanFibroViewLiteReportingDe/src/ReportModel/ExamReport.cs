/*
 * Wraps one exam and its patient as display-ready values for a report. The constructor formats CAP
 * and stiffness numbers into strings and replaces missing ones with a dash, while most other
 * members are read-only properties recomputed from Exam and Patient on each access. The exam's
 * enhanced-algorithm flag decides which CAP pair is shown. Patient names use a style set through
 * SetPersonNameStyle, which returns the same object so it can be chained after construction.
 * Logos, images, titles, font sizes and signature are plain settable properties filled by whoever
 * builds the report, and CollectionReport1 pairs an exam report with a score report.
 */
using System;
using System.Collections.Generic;
using Telvevan.Core.Data;
using Telvevan.Core.Helpers;
using Telvevan.Core;
using Telvevan.Core.Enums;

namespace Telvevan.FibroViewLite.Reporting.Desktop.ReportModel
{
    public class ExamReport1
    {
        private const string _dash = "-";
        private PersonNameStyle _nameStyle;

        /// <summary>
        /// exam must be non-null because the constructor reads its fields directly. patient may be
        /// null, since later accesses go through ?. checks.
        /// </summary>
        public ExamReport1(Exam exam, Patient patient)
        {
            // Exam is assigned first because IsEnhancedCapEnabled, read on the following lines,
            // looks at it.
            Exam = exam;
            Patient = patient;

            var hasE = exam.StiffnessMedian > 0;
            Cap = IsEnhancedCapEnabled ? exam.EnhancedCapMean?.ToString() : exam.CAPMedian?.ToString();

            CAPIQR = IsEnhancedCapEnabled ? exam.EnhancedCapSD?.ToString() : exam.CAPIQR?.ToString();
            // A CAP that is missing or formats as "0" later turns all four CAP fields into a dash.
            var capDashCondition = !string.IsNullOrEmpty(Cap) && Cap != "0";

            E = exam.StiffnessMedian?.ToString("F1");
            StiffnessIQR = exam.StiffnessIQR?.ToString("F1");
            StiffnessIQRToMedian = "0%";
            // Ratio example: IQR 1.3 and median 6.1 give 0.2131, which rounds to 0.21 and shows as
            // 21% under the P0 format (spacing depends on culture). A positive IQRMedian such as
            // 15 replaces that with "15%". If the median is positive but the IQR is not, the value
            // stays "0%".
            if (exam.StiffnessMedian > 0 && exam.StiffnessIQR > 0)
            {
                StiffnessIQRToMedian = Math.Round(exam.StiffnessIQR.Value / exam.StiffnessMedian.Value, 2).ToString("P0");
                if (exam.IQRMedian > 0)
                {
                    StiffnessIQRToMedian = string.Format(string.Format("{0}%", exam.IQRMedian));
                }
            }
            if (!capDashCondition)
            {
                Cap = _dash;
                CAPIQR = _dash;
                CapEnhancedSD = _dash;
                CapEnhanced = _dash;
            }
            // This check runs last, so a missing stiffness median overwrites any ratio computed
            // above with a dash.
            if (!hasE)
            {
                E = _dash;
                StiffnessIQR = _dash;
                StiffnessIQRToMedian = _dash;
            }
        }

        public Exam Exam
        {
            get; private set;
        }
        public Patient Patient
        {
            get; private set;
        }
        public PatientScoreViewModel PatientScore
        {
            get; set;
        }
        public bool IsPublicWelfare
        {
            get; set;
        }
        public string Cap
        {
            get; set;
        }
        public string CAPIQR
        {
            get; set;
        }
        public string E
        {
            get; set;
        }
        public string StiffnessIQR
        {
            get; set;
        }
        public string StiffnessIQRToMedian
        {
            get; set;
        }
        public string CapEnhanced
        {
            get; set;
        }
        public string CapEnhancedSD
        {
            get; set;
        }
        public string CapLevel
        {
            get; set;
        }
        public string IndicationsDisplayValue
        {
            get; set;
        }
        public string ReportTitleFontSize
        {
            get; set;
        }
        public string ReportInstitutionFontSize
        {
            get; set;
        }
        public string InstitutionLogo
        {
            get; set;
        }
        public string ProductLogo
        {
            get; set;
        }
        public string QRCodeContent
        {
            get; set;
        }
        public string Title
        {
            get; set;
        }
        public string InstitutionName
        {
            get; set;
        }
        public string LegalMentionImg { get; set;}
        public string InterpretaionImg { get; set; }
        public string ExamReportImg{ get; set; }
        public string MesuresImg{ get; set; }
        public System.Drawing.Bitmap LegalMentionBmp { get; set; }
        public string Signature
        {
            get; set;
        }
        public string ImageSignature
        {
            get; set;
        }
        public bool ShowSignature
        {
            get; set;
        }
        public bool HasBModeCaptured
        {
            get; set;
        }
        public string CAPIndicationsImagePath
        {
            get;
            set;
        }
        public string EIndicationsImagePath
        {
            get;
            set;
        }
        public string Indication
        {
            get
            {
                return Exam?.Indication;
            }
        }
        /// <summary>
        /// Exam.Date converted to local time. The result is null when there is no exam or no date.
        /// </summary>
        public DateTime? ExamTime
        {
            get
            {
                var strDateTime = Exam?.Date;
                return strDateTime?.ToLocalTime();
            }
        }
        public string ExamType
        {
            get
            {
                return Exam?.ExamType.ToString();
            }
        }
        public string Source
        {
            get
            {
                return Exam?.Source;
            }
        }
        public string PatientName
        {
            get
            {
                return GetPatientName(Patient, Exam);
            }
        }
        public string DateOfBirth
        {
            get
            {
                var dateTime = Patient?.DateOfBirth;
                // Formatted with the short date pattern of the current culture.
                return dateTime?.ToLocalTime().ToString("d");
            }
        }
        /// <summary>
        /// a combination of "PatientDateOfBirth" and "PatientGender" e.g. "23/7/2011 (Male)"
        /// </summary>
        public string BirthAndGender
        {
            get
            {
                return DateOfBirth + " ("
                                   + Patient?.GetDisplayGender()
                                   + ")";
            }
        }
        public string ProbeCalibrationInfo
        {
            get
            {
                return GetProbeCalibrationInfo();
            }
        }
        /// <summary>
        /// True when GetProbeCalibrationInfo returned null, meaning the calibration was not judged
        /// invalid.
        /// </summary>
        public bool IsProbeCalibrated
        {
            get
            {
                return string.IsNullOrEmpty(ProbeCalibrationInfo);
            }
        }
        public string Comments
        {
            get
            {
                return GeComments();
            }
        }
        public string BModeCapture { get; set; }

        public string Elasto { get; set; }

        public string ElastoJpg { get; set; }
        public string ElastoPW { get; set; }
        public string ElastoJpgPW { get; set; }

        public bool IsEnhancedCapEnabled
        {
            get
            {
                return Exam?.IsEnhancedAlgorithm == true;
            }
        }

        public bool IsSpleenMode
        {
            get
            {
                // Either the organ or the exam type marking spleen is enough to set this.
                return Exam?.Organ == Telvevan.Core.Data.Organ.Spleen || Exam?.ExamType == Telvevan.Core.Data.ExamType.Spleen;
            }
        }

        public string Organ
        {
            get
            {
                // Any value other than spleen, including a null Exam, gives the liver label.
                return Exam?.Organ == Telvevan.Core.Data.Organ.Spleen ? "脾脏" : "肝脏";
            }
        }


        public string PatientHeight
        {
            get
            {
                // Patient height takes priority over exam height. A null height, or one formatting
                // as "0", yields an empty string; otherwise a value such as 170 becomes "170 cm"
                // using HeightUnit.
                var strValue = string.Format("{0}", Patient?.Height ?? Exam?.Height);
                return string.IsNullOrEmpty(strValue) || string.Equals(strValue, "0", StringComparison.OrdinalIgnoreCase) ? string.Empty : strValue + " " + HeightUnit;
            }
        }

        public string PatientWeight
        {
            get
            {
                // Same rule as PatientHeight: patient weight first, exam weight as fallback, with
                // WeightUnit appended.
                var strValue = string.Format("{0}", Patient?.Weight ?? Exam?.Weight);
                return string.IsNullOrEmpty(strValue) || string.Equals(strValue, "0", StringComparison.OrdinalIgnoreCase) ? string.Empty : strValue + " " + WeightUnit;
            }
        }

        public string HeightUnit { get; set; } = "cm";
        public string WeightUnit { get; set; } = "kg";


        public List<string> NewIndicationEImageList { get; set; }
        public List<string> NewIndicationDisplayValueList { get; set; }
        public string NewIndicationCAPImagePath { get; set; }

        public string InsititutionLogoPath { get; set; }

        public string Reference { get; set; }
        /// <summary>
        /// Formats the patient's first and last names with the current style. When that result is
        /// empty, falls back to the names stored on the exam.
        /// </summary>
        public string GetPatientName(Patient patient, Exam exam)
        {
            var patientName = PersonNameFormatter.Format(patient?.FirstName, patient?.LastName, _nameStyle);
            if (string.IsNullOrEmpty(patientName))
            {
                patientName = PersonNameFormatter.Format(exam?.FirstName, exam?.LastName, _nameStyle);
            }
            return patientName;
        }

        public ExamReport1 SetPersonNameStyle(PersonNameStyle nameStyle)
        {
            // The style is read on every PatientName access, so setting it after construction
            // still takes effect.
            _nameStyle = nameStyle;
            return this;
        }

        /// <summary>
        /// A missing or empty exam comment yields null; otherwise the exam's text is returned as
        /// is.
        /// </summary>
        private string GeComments()
        {
            if (!string.IsNullOrEmpty(Exam?.Comments))
            {
                return Exam?.Comments ?? "";
            }
            return null;
        }
        /// <summary>
        /// Returns the not-calibrated label or null. With a calibration date, validity lasts until
        /// the last second of the calibration month one year later. A probe calibrated on any day
        /// of a month stays valid through 23:59:59 on that month's last day the following year, and
        /// an exam dated after that is flagged. Without a date, only a ProbeCalibrationStatus of
        /// "NOT OK" (in any case) flags it.
        /// </summary>
        private string GetProbeCalibrationInfo()
        {
            var isInvalidProbeCalibrate = true;
            // Exam is dereferenced without ?. here, so this getter needs a non-null Exam.
            if (Exam.ProbeCalibrationDate != null)
            {
                var probeCalibrationDateLocalTimeValue = Exam?.ProbeCalibrationDate?.ToLocalTime();
                var probeCalibrationTime = probeCalibrationDateLocalTimeValue.Value;
                var probeMonthLastDateTime = new DateTime(probeCalibrationTime.Year, probeCalibrationTime.Month, DateTime.DaysInMonth(probeCalibrationTime.Year, probeCalibrationTime.Month)).AddDays(1).AddSeconds(-1);
                var probeCalibrationAfterExpireTime = probeMonthLastDateTime.AddYears(1);
                // A null exam date makes this comparison false, so the probe then counts as valid.
                isInvalidProbeCalibrate = Exam?.Date > probeCalibrationAfterExpireTime;
            }
            else
            {
                //for old data and the data does not have ProbeCalibrationDate
                isInvalidProbeCalibrate = string.Equals(Exam?.ProbeCalibrationStatus, "NOT OK", StringComparison.InvariantCultureIgnoreCase);
            }
            if (isInvalidProbeCalibrate)
            {
                return "未校准探头";
            }
            return null;
        }
    }

    /// <summary>
    /// Holds an ExamReport and a ScoreReport together as one data source.
    /// </summary>
    public class CollectionReport1
    {
        public ExamReport ExamReport { get; set; }
        public ScoreReport ScoreReport { get; set; }
    }
}
