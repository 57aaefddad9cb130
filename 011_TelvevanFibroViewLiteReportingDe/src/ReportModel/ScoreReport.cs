/*
 * Builds the display strings for a score report from an exam and a score calculator record. The
 * constructor formats the CAP and stiffness values and puts a dash in place of missing ones. The
 * CAPCompare, ECompare and AMAPCompare getters turn those strings into risk labels each time they
 * are read. The lab fields (ALT, ALB, AST, PLT, TBIL) stay unset until GetData is called, and
 * Patient is never set by the constructor, so callers assign it before PatientName is read if they
 * want it used as a fallback.
 */
using System;

using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Helpers;
using Telvevan.Core.Enums;

namespace Telvevan.FibroViewLite.Reporting.Desktop.ReportModel
{
    public class ScoreReport
    {
        #region Fields
        private const string _dash = "-";
        #endregion

        #region Ctor
        public ScoreReport(Exam exam, ScoreCaculatorRecordModel scoreCaculatorRecordModel)
        {
            // Exam must be assigned before the next lines because IsEnhancedCapEnabled reads it to
            // choose between the median/IQR and the enhanced mean/SD pair.
            Exam = exam;

            // A null StiffnessMedian compares as false, so a missing median is handled the same
            // way as zero and later produces dashes.
            var Ele = exam.StiffnessMedian > 0;
            CAP = !IsEnhancedCapEnabled ? exam.CAPMedian?.ToString() : exam.EnhancedCapMean?.ToString();
            CAPIQR = !IsEnhancedCapEnabled ? exam.CAPIQR?.ToString() : exam.EnhancedCapSD?.ToString();

            // Both operands are always evaluated; a CAP that is null, empty or exactly "0" counts
            // as absent.
            bool isCapExist = !string.IsNullOrEmpty(CAP) & CAP != "0";

            E = exam.StiffnessMedian?.ToString("F1");
            StiffnessIQR = exam.StiffnessIQR?.ToString("F1");
            StiffnessIQRToMedian = "0%";

            ScoreCaculatorRecordModel = scoreCaculatorRecordModel;
            // If no record is passed, AMAP stays null. Unlike CAP and E, it is never replaced by a
            // dash, so AMAPCompare then returns an empty string.
            AMAP = ScoreCaculatorRecordModel?.AMAP.ToString();

            if (exam.StiffnessMedian > 0 && exam.StiffnessIQR > 0)
            {
                // The ratio is rounded to two places before percent formatting. For example, IQR
                // 1.2 over median 6.0 gives 0.20, which "P0" shows as twenty percent in the
                // current culture's layout.
                StiffnessIQRToMedian = Math.Round(exam.StiffnessIQR.Value / exam.StiffnessMedian.Value, 2)
                    .ToString("P0");
            }

            // Dashes go in last so that missing values print as "-". CAPCompare and ECompare then
            // return an empty string for the dash.
            if (!isCapExist)
            {
                // These dashes overwrite the values formatted above, so CAPCompare sees the dash
                // and returns an empty string.
                CAP = _dash;
                CAPIQR = _dash;
                // CapEnhancedSD and CapEnhanced are assigned nowhere else in this class, so when
                // CAP exists they stay null unless set from outside.
                CapEnhancedSD = _dash;
                CapEnhanced = _dash;
            }

            // A missing stiffness median also overrides the "0%" default and any computed ratio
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
        public Exam Exam { get; set; }

        /// <summary>
        /// Not set by the constructor. GetPatientName uses it only as a fallback source for the
        /// name parts.
        /// </summary>
        public Patient Patient { get; set; }

        /// <summary>
        /// Holds the record given to the constructor. GetData takes its own argument and does not
        /// read this property.
        /// </summary>
        public ScoreCaculatorRecordModel ScoreCaculatorRecordModel { get; set; }

        /// <summary>
        /// FibroTest report title font size
        /// </summary>
        public string ScoreReportTitleFontSize { get; set; }

        /// <summary>
        /// FibroTest report Institution name Size
        /// </summary>
        public string ScoreReportInstitutionFontSize { get; set; }

        /// <summary>
        /// ALT
        /// </summary>
        public string ALT { get; set; }
        /// <summary>
        /// ALB
        /// </summary>
        public string ALB { get; set; }
        /// <summary>
        /// AST
        /// </summary>
        public string AST { get; set; }
        /// <summary>
        /// PLT
        /// </summary>
        public string PLT { get; set; }
        /// <summary>
        /// TBIL
        /// </summary>
        public string TBIL { get; set; }

        /// <summary>
        /// QRCode content
        /// </summary>
        public string QRCodeContent { get; set; }
        public string PaddingRightAMAP { get; set; }
        public string PaddingTopAMAP { get; set; }
        public string PaddingRightFAST { get; set; }
        public string PaddingTopFAST { get; set; }

        /// <summary>
        /// CAP
        /// </summary>
        public string CAP { get; set; }

        /// <summary>
        /// CAP IQR
        /// </summary>
        public string CAPIQR { get; set; }

        /// <summary>
        /// The name of the current user
        /// </summary>
        public string PatientName => GetPatientName();

        /// <summary>
        /// E
        /// </summary>
        public string E { get; set; }

        /// <summary>
        /// Stiffness
        /// </summary>
        public string StiffnessIQR { get; set; }

        /// <summary>
        /// Stiffness IQR TO Median rate
        /// </summary>
        public string StiffnessIQRToMedian { get; set; }

        /// <summary>
        /// Enhanced Cap Mean
        /// </summary>
        public string CapEnhanced { get; set; }

        /// <summary>
        /// Enhanced Cap SD
        /// </summary>
        public string CapEnhancedSD { get; set; }

        /// <summary>
        /// Enhanced Cap Level
        /// </summary>
        public string CapLevel { get; set; }

        /// <summary>
        /// AMAP
        /// </summary>
        public string AMAP { get; set; }
        /// <summary>
        /// Public Weffare
        /// </summary>
        public bool IsPublicWelfare { get; set; }

        /// <summary>
        /// Institution Name
        /// </summary>
        public string InstitutionName { get; set; }

        /// <summary>
        /// calibration institution logo
        /// </summary>
        public string InsititutionLogoPath { get; set; }

        /// <summary>
        /// CAP Compare
        /// </summary>
        public string CAPCompare
        {
            get
            {
                // Thresholds are inclusive on the upper side. For example, a CAP of 250 is above
                // 238 and at most 259, so it returns 中风险. A CAP of exactly 292 still returns 中高风险.
                if (!string.IsNullOrEmpty(CAP) && CAP != _dash)
                {
                    if (CAP.ToDouble() <= 238)
                    {
                        return "低风险";
                    }

                    if (CAP.ToDouble() <= 259 && CAP.ToDouble() > 238)
                    {
                        return "中风险";
                    }

                    if (CAP.ToDouble() <= 292 && CAP.ToDouble() > 259)
                    {
                        return "中高风险";
                    }

                    if (CAP.ToDouble() > 292)
                    {
                        return "高风险";
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// E Compare
        /// </summary>
        public string ECompare
        {
            get
            {
                // E is formatted with one decimal, so 7.9 returns 低风险, 8.0 returns 中风险 and 12.0
                // returns 高风险. Here the lower bound is inclusive, the opposite of the CAP bands.
                if (!string.IsNullOrEmpty(E) && E != _dash)
                {
                    if (E.ToDouble() < 8)
                    {
                        return "低风险";
                    }

                    if (E.ToDouble() >= 8 && E.ToDouble() < 12)
                    {
                        return "中风险";
                    }

                    if (E.ToDouble() >= 12)
                    {
                        return "高风险";
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// AMAP Compare
        /// </summary>
        public string AMAPCompare
        {
            get
            {
                // There is no dash check here because AMAP is never set to a dash in this class.
                if (!string.IsNullOrEmpty(AMAP))
                {
                    // Worked bands: 50 returns 低风险, 55 returns 中风险 and 60.1 returns 高风险.
                    if (AMAP.ToDouble() <= 50)
                    {
                        return "低风险";
                    }

                    if (AMAP.ToDouble() <= 60 && AMAP.ToDouble() > 50)
                    {
                        return "中风险";
                    }

                    if (AMAP.ToDouble() > 60)
                    {
                        return "高风险";
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// EnhancedCapAlgorithm
        /// </summary>
        public bool IsEnhancedCapEnabled => Exam?.IsEnhancedAlgorithm == true;
        #endregion

        #region Private methods
        private string GetPatientName()
        {
            if (Exam != null)
            {
                // Clinical-study exams show only the subject id, or an empty string when it is
                // null, instead of a personal name.
                if (Exam.IsClinicalStudy)
                {
                    return Exam.SubjectId ?? string.Empty;
                }

                Telvevan.Core.Enums.PersonNameStyle format;
                // Both branches assign LastFirst, so the name is always formatted last-first
                // regardless of the parse result.
                if (Enum.Parse(typeof(PersonNameStyle), "LastFirst", false) != null)
                {
                    format = Telvevan.Core.Enums.PersonNameStyle.LastFirst;
                }
                else
                {
                    format = PersonNameStyle.LastFirst;
                }

                // The two name parts use opposite precedence. The first name prefers the exam's
                // patient and then Patient, while the last name prefers Patient and then the exam.
                var ff = Exam?.Patient?.FirstName ?? Patient?.FirstName;
                var ll = Patient?.LastName ?? Exam?.LastName;

                return PersonNameFormatter.Format(ff, ll, format);
            }
            return string.Empty;
        }

        #endregion

        #region Public methods

        public void GetData(ScoreCaculatorRecordModel scoreCaculatorRecordModel)
        {
            // A null record or a null ScoreDetail leaves all lab fields unchanged.
            if (scoreCaculatorRecordModel?.ScoreDetail != null)
            {
                foreach (var scoreMedicalIndexValue in scoreCaculatorRecordModel.ScoreDetail)
                {
                    // Medical types other than the five listed are ignored. If a type appears more
                    // than once, the last entry wins.
                    switch (scoreMedicalIndexValue.MedicalType)
                    {
                        case Telvevan.Core.Data.MedicalIndexIllustrateEnum.AST:
                            // The same conversion is repeated for each lab field: the result's
                            // string form is stored, with an empty string used when it is empty.
                            AST = string.IsNullOrEmpty(scoreMedicalIndexValue.Result.ToString()) ? string.Empty : scoreMedicalIndexValue.Result.ToString();
                            break;
                        case Telvevan.Core.Data.MedicalIndexIllustrateEnum.ALT:
                            ALT = string.IsNullOrEmpty(scoreMedicalIndexValue.Result.ToString()) ? string.Empty : scoreMedicalIndexValue.Result.ToString();
                            break;
                        case Telvevan.Core.Data.MedicalIndexIllustrateEnum.Platelet:
                            PLT = string.IsNullOrEmpty(scoreMedicalIndexValue.Result.ToString()) ? string.Empty : scoreMedicalIndexValue.Result.ToString();
                            break;
                        case Telvevan.Core.Data.MedicalIndexIllustrateEnum.TBIL:
                            TBIL = string.IsNullOrEmpty(scoreMedicalIndexValue.Result.ToString()) ? string.Empty : scoreMedicalIndexValue.Result.ToString();
                            break;
                        case Telvevan.Core.Data.MedicalIndexIllustrateEnum.ALB:
                            ALB = string.IsNullOrEmpty(scoreMedicalIndexValue.Result.ToString()) ? string.Empty : scoreMedicalIndexValue.Result.ToString();
                            break;
                    }
                }
            }
        }
        #endregion
    }
}
