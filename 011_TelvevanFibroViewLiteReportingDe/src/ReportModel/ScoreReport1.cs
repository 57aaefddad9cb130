/*
 * Prepares one exam's score-report values. The constructor formats CAP and stiffness the same way
 * as the exam report model and takes AMAP from the score calculator record. The lab fields (ALT,
 * AST, PLT, TBIL, ALB) are filled only when GetData is called with a record. The *Compare
 * properties map the formatted CAP, E and AMAP strings onto fixed risk bands each time they are
 * read, returning an empty string when the value is missing or a dash. Patient is not set by the
 * constructor, so name lookup relies on Exam unless a caller assigns Patient.
 */
using System;
using Telvevan.Core.Data;
using Telvevan.Core.Helpers;
using Telvevan.Core;
using Telvevan.Core.Enums;

namespace Telvevan.FibroViewLite.Reporting.Desktop.ReportModel
{
    public class ScoreReport1
    {
        private const string _dash = "-";

        /// <summary>
        /// exam must be non-null. scoreCaculatorRecordModel may be null, which leaves AMAP null.
        /// </summary>
        public ScoreReport1(Exam exam, ScoreCaculatorRecordModel scoreCaculatorRecordModel)
        {
            // Exam is assigned before the CAP lines because IsEnhancedCapEnabled reads it.
            Exam = exam;
            var hasE = exam.StiffnessMedian > 0;

            CAP = IsEnhancedCapEnabled ? exam.EnhancedCapMean?.ToString() : exam.CAPMedian?.ToString();
            CAPIQR = IsEnhancedCapEnabled ? exam.EnhancedCapSD?.ToString() : exam.CAPIQR?.ToString();
            var capDashCondition = !string.IsNullOrEmpty(CAP) && CAP != "0";

            E = exam.StiffnessMedian?.ToString("F1");
            StiffnessIQR = exam.StiffnessIQR?.ToString("F1");
            StiffnessIQRToMedian = "0%";
            ScoreCaculatorRecordModel = scoreCaculatorRecordModel;
            AMAP = ScoreCaculatorRecordModel?.AMAP.ToString();

            // Same ratio rule as ExamReport1: the rounded IQR/median in P0 format, replaced by a
            // positive IQRMedian, left at "0%" if the IQR is not positive, and dashed below when
            // there is no median.
            if (exam.StiffnessMedian > 0 && exam.StiffnessIQR > 0)
            {
                StiffnessIQRToMedian = Math.Round(exam.StiffnessIQR.Value / exam.StiffnessMedian.Value, 2).ToString("P0");
                if (exam.IQRMedian > 0)
                {
                    StiffnessIQRToMedian = string.Format(string.Format("{0}%", exam.IQRMedian));
                }
            }
            // A missing or zero CAP dashes all four CAP fields, which also makes CAPCompare return
            // an empty string.
            if (!capDashCondition)
            {
                CAP = _dash;
                CAPIQR = _dash;
                CapEnhancedSD = _dash;
                CapEnhanced = _dash;
            }
            if (!hasE)
            {
                E = _dash;
                StiffnessIQR = _dash;
                StiffnessIQRToMedian = _dash;
            }
        }
        public Exam Exam { get; set; }
        public Patient Patient { get; set; }
        public ScoreCaculatorRecordModel ScoreCaculatorRecordModel { get; set; }

        public string ScoreReportTitleFontSize { get; set; }
        public string ScoreReportInstitutionFontSize { get; set; }

        public string ALT { get; set; }
        public string ALB { get; set; }
        public string AST { get; set; }

        public string PLT { get; set; }

        public string TBIL { get; set; }
        public string QRCodeContent { get; set; }
        public string PaddingRightAMAP { get; set; }

        public string PaddingTopAMAP { get; set; }

        public string PaddingRightFAST { get; set; }

        public string PaddingTopFAST { get; set; }
        public string CAP
        {
            get; set;
        }
        public string CAPIQR
        {
            get; set;
        }

        public string PatientName
        {
            get
            {
                return GetPatientName();
            }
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
        public string AMAP
        {
            get; set;
        }
        public DateTime ScoreTime
        {
            get; set;
        }

        public bool IsPublicWelfare
        {
            get; set;
        }
        public string InstitutionName
        {
            get; set;
        }
        public string InsititutionLogoPath
        {
            get; set;
        }
        /// <summary>
        /// Bands are: up to 238, above 238 to 259, above 259 to 292, and above 292. For example,
        /// "250" falls in the second band.
        /// </summary>
        public string CAPCompare
        {
            get
            {
                if (!string.IsNullOrEmpty(CAP) && CAP != _dash)
                {
                    if (CAP.ToDouble() <= 238)
                    { return "低风险"; }
                    if (CAP.ToDouble() <= 259 && CAP.ToDouble() > 238)
                    { return "中风险"; }
                    if (CAP.ToDouble() <= 292 && CAP.ToDouble() > 259)
                    { return "中高风险"; }
                    if (CAP.ToDouble() > 292)
                    { return "高风险"; }
                }
                return "";
            }
        }
        /// <summary>
        /// The bands are applied to the one-decimal string, not the raw median. A median of 7.96 is
        /// compared as "8.0" and so reaches the 8–12 band; 12 and above is the top band.
        /// </summary>
        public string ECompare
        {
            get
            {
                if (!string.IsNullOrEmpty(E) && E != _dash)
                {
                    if (E.ToDouble() < 8)
                    { return "低风险"; }
                    if (E.ToDouble() >= 8 && E.ToDouble() < 12)
                    { return "中风险"; }
                    if (E.ToDouble() >= 12)
                    { return "高风险"; }
                }
                return "";
            }
        }
        /// <summary>
        /// Bands are: up to 50, above 50 to 60, and above 60. AMAP is never dashed, so only a null
        /// or empty value gives an empty result.
        /// </summary>
        public string AMAPCompare
        {
            get
            {
                if (!string.IsNullOrEmpty(AMAP))
                {
                    if (AMAP.ToDouble() <= 50)
                    { return "低风险"; }
                    if (AMAP.ToDouble() <= 60 && AMAP.ToDouble() > 50)
                    { return "中风险"; }
                    if (AMAP.ToDouble() > 60)
                    { return "高风险"; }
                }
                return "";
            }
        }
        /// <summary>
        /// True only when the exam flags the enhanced algorithm. In that case EnhancedCapMean and
        /// EnhancedCapSD are used instead of CAPMedian and CAPIQR.
        /// </summary>
        public bool IsEnhancedCapEnabled
        {
            get
            {
                return Exam?.IsEnhancedAlgorithm == true;
            }
        }
        /// <summary>
        /// Clinical-study exams show the subject id instead of a name, or an empty string when the
        /// id is missing.
        /// </summary>
        private string GetPatientName()
        {
            if (Exam != null)
            {
                if (Exam.IsClinicalStudy)
                {
                    return Exam.SubjectId ?? "";
                }
                var tempType = Enum.Parse(typeof(PersonNameStyle), "LastFirst", false);
                // Either branch yields EasternLastFirst, so that is the style used.
                PersonNameStyle nameStyle = tempType == null ? PersonNameStyle.EasternLastFirst : PersonNameStyle.EasternLastFirst;
                // First name prefers the exam's linked patient. Last name prefers the Patient
                // property and falls back to the exam.
                var FirstName = Exam?.Patient?.FirstName ?? Patient?.FirstName;
                var LastName = Patient?.LastName ?? Exam?.LastName;
                return PersonNameFormatter.Format(FirstName, LastName, nameStyle);
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies lab results from ScoreDetail by MedicalType. A null record or detail list changes
        /// nothing, unrecognised types are skipped, and when a type repeats the last item wins.
        /// Fields with no matching item keep their previous value.
        /// </summary>
        public void GetData(ScoreCaculatorRecordModel scoreCaculatorRecordModel)
        {
            if (scoreCaculatorRecordModel != null)
            {
                if (scoreCaculatorRecordModel.ScoreDetail != null)
                {
                    foreach (var item in scoreCaculatorRecordModel.ScoreDetail)
                    {
                        switch (item.MedicalType)
                        {
                            //AST
                            case MedicalIndexIllustrateEnum.MedicalAST:
                                AST = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                                break;
                            //ALT
                            case MedicalIndexIllustrateEnum.MedicalALT:
                                ALT = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                                break;
                            //PLT
                            case MedicalIndexIllustrateEnum.MedicalPLT:
                                PLT = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                                break;
                            //TBIL
                            case MedicalIndexIllustrateEnum.MedicalTBIL:
                                TBIL = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                                break;
                            //ALB
                            case MedicalIndexIllustrateEnum.MedicalAlb:
                                ALB = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }
    }
}
