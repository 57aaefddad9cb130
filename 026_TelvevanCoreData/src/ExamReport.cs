/*
 * Builds the display model for one exam report from an Exam and a Patient. The constructor turns
 * the measurements into display strings once, choosing enhanced or standard CAP values and putting
 * a dash in place of invalid ones. Most other members are computed on each read from Exam and
 * Patient, so they follow later changes to those objects. Name formatting uses the style set
 * through SetPersonNameStyle. Probe calibration is judged from the calibration date or, when there
 * is none, from a status string.
 */
using Telvevan.Core.Enums;
using Telvevan.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;


namespace Telvevan.Core.Data
{
    public class ExamReport
    {
        private const string _dash = "-";
        public string HeightUnit { get; set; } = "cm";
        public string WeightUnit { get; set; } = "kg";
        public string InstitutionSignImage { get; set; }

        private PersonNameStyle _nameStyle;

        /// <summary>
        /// exam is dereferenced directly, so a null exam throws; patient may be null.
        /// </summary>
        public ExamReport(Exam exam, Patient patient)
        {
            Exam = exam;
            Patient = patient;

            bool isStiffnessValueValid = exam.StiffnessMedian > 0;
            // Exam must already be assigned here, because IsEnhancedCapEnabled reads it.
            Cap = !IsEnhancedCapEnabled ? exam.CAPMedian?.ToString() : exam.EnhancedCapMean?.ToString();
            CAPIQR = !IsEnhancedCapEnabled ? exam.CAPIQR?.ToString() : exam.EnhancedCapSD?.ToString();

            // CAP counts as invalid when missing or when it prints as "0".
            bool isCapValueValid = !string.IsNullOrEmpty(Cap) && Cap != 0.ToString();

            E = exam.StiffnessMedian?.ToString("F1");
            StiffnessIQR = exam.StiffnessIQR?.ToString("F1");

            // Default shown when median or IQR is null or not positive.
            StiffnessIQRToMedian = "0%";
            if (exam.StiffnessMedian > 0 && exam.StiffnessIQR > 0)
            {
                // Rounds the ratio to two decimals and prints it as a whole percent, e.g. 1.2 /
                // 5.0 = 0.24 shows as 24 percent in the current culture.
                StiffnessIQRToMedian = Math.Round(exam.StiffnessIQR.Value / exam.StiffnessMedian.Value, 2).ToString("P0");
                // A positive stored IQRMedian replaces the computed ratio, e.g. 23 becomes "23%".
                if (exam.IQRMedian > 0)
                {
                    StiffnessIQRToMedian = String.Format(string.Format("{0}%", exam.IQRMedian));
                }
            }



            // All four CAP fields get a dash together; CapEnhanced and CapEnhancedSD are otherwise
            // left for callers to set.
            if (!isCapValueValid)
            {
                Cap = _dash;
                CAPIQR = _dash;
                CapEnhancedSD = _dash;
                CapEnhanced = _dash;
            }

            // A null or non-positive median fails this check, and the dashes then override the
            // "0%" default as well.
            if (!isStiffnessValueValid)
            {
                E = _dash;
                StiffnessIQR = _dash;
                StiffnessIQRToMedian = _dash;
            }

        }

        public Exam Exam { get; private set; }
        public Patient Patient { get; private set; }
        public PatientScoreViewModel PatientScore { get; set; }

        public string Title { get; set; }
        public bool IsPublicWelfare { get; set; }
        public string InstitutionName { get; set; }

        public string Indication => Exam?.Indication;
        public DateTime? ExamTime => Exam?.Date?.ToLocalTime();
        public string ExamType => Exam?.ExamType.ToString();
        public string Source => Exam?.Source;

        public string PatientName
        {
            get => GetPatientName(Patient, Exam);
        }

        public string DateOfBirth
        {
            get => Patient?.DateOfBirth?.ToLocalTime().ToString("d");
        }
        /// <summary>
        /// DateOfBirth uses the current culture's short date; with no patient this yields " ()".
        /// </summary>
        public string BirthAndGender => DateOfBirth + " (" + Patient?.GetDisplayGender() + ")";
        public string ProbeCalibrationInfo => GetProbeCalibrationInfo();
        /// <summary>
        /// True when GetProbeCalibrationInfo returns null, because that method returns either null
        /// or the warning text.
        /// </summary>
        public bool IsProbeCalibrated => string.IsNullOrEmpty(ProbeCalibrationInfo);
        public string Comments => GeComments();
        public string BModeCapture { get; set; }
        public string Elasto { get; set; }
        public string ElastoJpg { get; set; }
        public string ElastoPW { get; set; }
        public string ElastoJpgPW { get; set; }
        public string InstitutionLogo { get; set; }
        public string ProductLogo { get; set; }
        public string QRCodeContent { get; set; }
        public string LegalMentionImg { get; set; }
        public string InterpretaionImg { get; set; }
        public string ExamReportImg { get; set; }
        public string MesuresImg { get; set; }
        public bool IsEnhancedCapEnabled => Exam?.IsEnhancedAlgorithm == true;
        public string CapLevel { get; set; }
        /// <summary>
        /// Spleen mode applies when either the organ or the exam type marks spleen.
        /// </summary>
        public bool IsSpleenMode => Exam?.Organ == Telvevan.Core.Data.Organ.Spleen || Exam?.ExamType == Telvevan.Core.Data.ExamType.SP;
        /// <summary>
        /// Any value other than spleen, including a null Exam, gives the liver label.
        /// </summary>
        public string Organ => Exam?.Organ == Telvevan.Core.Data.Organ.Spleen ? "脾脏" : "肝脏";
        public System.Drawing.Bitmap LegalMentionBmp { get; set; }

        public string PatientHeight
        {
            get
            {
                // The patient's height wins over the exam's. A null result formats as empty and
                // "0" is treated as missing; otherwise 170 shows as "170 cm".
                string height = string.Format("{0}", Patient?.Height ?? Exam?.Height);
                if (!string.IsNullOrEmpty(height) && !height.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    return height + " " + HeightUnit;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string PatientWeight
        {
            get
            {
                string weight = string.Format("{0}", Patient?.Weight ?? Exam?.Weight);
                if (!string.IsNullOrEmpty(weight) && !weight.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    return weight + " " + WeightUnit;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string Signature { get; set; }
        public string ImageSignature { get; set; }
        public bool ShowSignature { get; set; }
        public bool HasBModeCaptured { get; set; }
        public string CAPIndicationsImagePath { get; set; }
        public string EIndicationsImagePath { get; set; }



        public string Cap { get; set; }
        public string CAPIQR { get; set; }
        public string E { get; set; }
        public string StiffnessIQR { get; set; }
        public string StiffnessIQRToMedian { get; set; }

        public string CapEnhanced { get; set; }
        public string CapEnhancedSD { get; set; }

        public string IndicationsDisplayValue { get; set; }
        public List<string> NewIndicationEImageList { get; set; }
        public List<string> NewIndicationDisplayValueList { get; set; }
        public string NewIndicationCAPImagePath { get; set; }

        public string ReportTitleFontSize { get; set; }
        public string ReportInstitutionFontSize { get; set; }

        public string InsititutionLogoPath { get; set; }

        public string Reference { get; set; }

        /// <summary>
        /// Formats the patient's names first and falls back to the exam's names only if that result
        /// is empty. The enum's default style applies until SetPersonNameStyle is called.
        /// </summary>
        public string GetPatientName(Patient patient, Exam exam)
        {
            string patientName = PersonNameFormatter.Format(patient?.FirstName, patient?.LastName, _nameStyle);
            if (string.IsNullOrEmpty(patientName))
            {
                patientName = PersonNameFormatter.Format(exam?.FirstName, exam?.LastName, _nameStyle);
            }
            return patientName;
        }

        /// <summary>
        /// Returns this for chaining; PatientName reads the style on every access, so later reads
        /// use the new style.
        /// </summary>
        public ExamReport SetPersonNameStyle(PersonNameStyle nameStyle)
        {
            _nameStyle = nameStyle;

            return this;
        }

        /// <summary>
        /// Returns null for a null or empty comment, never an empty string.
        /// </summary>
        private string GeComments()
        {
            return !string.IsNullOrEmpty(Exam?.Comments) ? Exam?.Comments ?? "" : null;
        }

        /// <summary>
        /// 探头是否校准
        /// </summary>
        /// <returns></returns>
        private string GetProbeCalibrationInfo()
        {
            // Starts as not calibrated, but both branches below overwrite it.
            bool isProbenotOk = true;

            if (Exam.ProbeCalibrationDate.HasValue)
            {
                var date = Exam?.ProbeCalibrationDate?.ToLocalTime();

                // Safe to cast here, because HasValue was checked above.
                DateTime month = (DateTime)date;
                DateTime monthLastDay = new DateTime(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));
                // Last second of the calibration month, e.g. a calibration on the 10th of March
                // gives 23:59:59 on 31 March.
                DateTime effectiveMonth = monthLastDay.AddDays(1).AddSeconds(-1);

                // Calibration stays valid until one year after the end of its month. A null exam
                // Date makes the comparison false, which counts as calibrated.
                isProbenotOk = Exam?.Date > effectiveMonth.AddYears(1);
            }
            else
            {
                // Without a date, only the status "NOT OK" in any letter case counts as not
                // calibrated; null or any other status passes.
                isProbenotOk = string.Equals(Exam?.ProbeCalibrationStatus, "NOT OK", StringComparison.InvariantCultureIgnoreCase);
            }

            return isProbenotOk ? "未校准探头" : null;
        }
    }
}
