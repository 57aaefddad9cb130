/*
 * Prepares the values shown on a score report from an Exam and a score record. The constructor
 * needs a non-null exam. It picks standard or enhanced CAP values by the exam's algorithm flag,
 * formats the stiffness values and the IQR-to-median ratio, and replaces invalid CAP or stiffness
 * readings with a dash. The Compare properties map CAP, E and AMAP text to risk labels by fixed
 * thresholds and give empty text for missing or dashed values. GetData fills AST, ALT, PLT, TBIL
 * and ALB from the record's details and must be called separately. PatientName is derived from
 * Exam and Patient on every read.
 */
using Telvevan.Core.Enums;
using Telvevan.Core.Helpers;
using System;
namespace Telvevan.Core.Data
{
    public class ScoreReport
    {
        /// <summary>
        /// This marker is written in place of invalid values, and CAPCompare and ECompare test for
        /// it.
        /// </summary>
        private const string _dash = "-";
        public ScoreReport(Exam exam, ScoreCaculatorRecordModel scoreCaculatorRecordModel)
        {
            // Exam must be set first because IsEnhancedCapEnabled reads it on the next lines;
            // without it, the standard CAP values would always be chosen.
            Exam = exam;
            // A null exam throws here, and a null median compares as false, so missing stiffness
            // counts as invalid.
            bool isStiffnessValueValid = exam.StiffnessMedian > 0;
            // Under the enhanced algorithm, the mean and SD take the place of the median and IQR
            // as the CAP pair.
            CAP = !IsEnhancedCapEnabled ? exam.CAPMedian?.ToString() : exam.EnhancedCapMean?.ToString();
            CAPIQR = !IsEnhancedCapEnabled ? exam.CAPIQR?.ToString() : exam.EnhancedCapSD?.ToString();
            // Empty text or exactly "0" marks CAP invalid, and this is decided before the dash
            // replacement below.
            var isCapValueValid = !string.IsNullOrEmpty(CAP) && CAP != "0";
            // F1 keeps one decimal, so 7.34 becomes "7.3", and null stays null.
            E = exam.StiffnessMedian?.ToString("F1");
            StiffnessIQR = exam.StiffnessIQR?.ToString("F1");
            // This default stays when the IQR is not positive but the median is valid.
            StiffnessIQRToMedian = "0%";
            // The record is assigned before AMAP, which reads this property; a null record leaves
            // AMAP null.
            this.ScoreCaculatorRecordModel = scoreCaculatorRecordModel;
            AMAP = ScoreCaculatorRecordModel?.AMAP?.ToString();
            if (isStiffnessValueValid && exam.StiffnessIQR > 0)
            {
                // The ratio is rounded to two places and then shown as a whole percent: IQR 1.2
                // over median 8.0 gives 0.15, which P0 shows as 15 percent in the current culture.
                StiffnessIQRToMedian = (Math.Round(exam.StiffnessIQR.Value / exam.StiffnessMedian.Value, 2)).ToString("P0");
                // A positive IQRMedian from the exam replaces the computed ratio, so 12 becomes
                // "12%".
                if (exam.IQRMedian > 0)
                {
                    StiffnessIQRToMedian = $"{string.Format("{0}%", exam.IQRMedian)}";
                }
            }

            // This runs after the assignments above, so the dash overrides any CAP text; both
            // enhanced fields are written only on this path within the constructor.
            if (!isCapValueValid)
            {
                //CAP置为"-"
                CAP = _dash;
                //IQR置为"-"
                CAPIQR = _dash;
                CapEnhancedSD = _dash;
                CapEnhanced = _dash;
            }

            // This also overrides the ratio computed above, so an invalid median always ends as
            // dashes.
            if (!isStiffnessValueValid)
            {
                //E值置为"-"
                E = _dash;
                //"IQR置为"-"
                StiffnessIQR = _dash;
                StiffnessIQRToMedian = _dash;
            }
        }
        /// <summary>
        /// CAP诊断条目
        /// </summary>
        public Exam Exam { get; set; }

        /// <summary>
        /// 患者条目
        /// </summary>
        public Patient Patient { get; set; }
        /// <summary>
        /// The constructor reads this for AMAP, while GetData takes its record as a parameter
        /// instead of reading this property.
        /// </summary>
        public ScoreCaculatorRecordModel ScoreCaculatorRecordModel { get; set; }
        /// <summary>
        /// 评分报告标题大小
        /// </summary>
        public string ScoreReportTitleFontSize { get; set; }
        /// <summary>
        /// 评分报告院点名称字体大小
        /// </summary>
        public string ScoreReportInstitutionFontSize { get; set; }
        /// <summary>
        /// 谷丙偌酸转氨酶
        /// </summary>
        public string ALT { get; set; }
        /// <summary>
        /// 血清白蛋白
        /// </summary>
        public string ALB { get; set; }
        /// <summary>
        /// 谷草偌酸转氨酶
        /// </summary>
        public string AST { get; set; }
        /// <summary>
        /// 血小板
        /// </summary>
        public string PLT { get; set; }
        /// <summary>
        /// 总胆红素
        /// </summary>
        public string TBIL { get; set; }
        public string QRCodeContent { get; set; }
        /// <summary>
        /// 评分报告AMAP右边距
        /// </summary>
        public string PaddingRightAMAP { get; set; }
        /// <summary>
        /// 评分报告AMAP上边距
        /// </summary>
        public string PaddingTopAMAP { get; set; }
        /// <summary>
        /// 评分报告FAST右边距
        /// </summary>
        public string PaddingRightFAST { get; set; }
        /// <summary>
        /// 评分报告FAST上边距
        /// </summary>
        public string PaddingTopFAST { get; set; }
        public string CAP { get; set; }
        public string CAPIQR { get; set; }
        /// <summary>
        /// This is read-only and recomputed on each access through GetPatientName.
        /// </summary>
        public string PatientName { get => GetPatientName(); }
        public string E { get; set; }
        public string StiffnessIQR { get; set; }
        public string StiffnessIQRToMedian { get; set; }
        public string CapEnhanced { get; set; }
        public string CapEnhancedSD { get; set; }

        /// <summary>
        /// CAP分级
        /// </summary>
        public string CapLevel { get; set; }
        /// <summary>
        /// This is set from the record's AMAP and read by AMAPCompare.
        /// </summary>
        public string AMAP { get; set; }

        /// <summary>
        /// 评分报告生成时间
        /// </summary>
        public DateTime ScoreTime { get; set; }

        /// <summary>
        /// 是否是公益版
        /// </summary>
        public bool IsPublicWelfare { get; set; }
        /// <summary>
        /// 院点名称
        /// </summary>
        public string InstitutionName { get; set; }

        /// <summary>
        /// 公益版评分报告LOGO路径
        /// </summary>
        public string InsititutionLogoPath { get; set; }

        public string CAPCompare
        {
            get
            {
                // Empty or dashed CAP falls through to an empty label.
                if (!string.IsNullOrEmpty(CAP) && CAP != _dash)
                {
                    // A CAP at or below 238 is 低风险 (low risk).
                    if (CAP.ToDouble() <= 238)
                    {
                        return "低风险";
                    }
                    // A CAP above 238 and up to 259 is 中风险 (medium risk), for example 250.
                    if (CAP.ToDouble() <= 259 && CAP.ToDouble() > 238)
                    {
                        return "中风险";
                    }
                    // A CAP above 259 and up to 292 is 中高风险 (medium-high risk), for example 260.
                    if (CAP.ToDouble() <= 292 && CAP.ToDouble() > 259)
                    {
                        return "中高风险";
                    }
                    // A CAP above 292 is 高风险 (high risk).
                    if (CAP.ToDouble() > 292)
                    {
                        return "高风险";
                    }
                }
                return "";
            }
        }
        public string ECompare
        {
            get
            {
                if (!string.IsNullOrEmpty(E) && E != _dash)
                {
                    // Below 8 is low risk, 8 up to but not including 12 is medium risk (for
                    // example "8.0"), and 12 or above is high risk.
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
        public string AMAPCompare
        {
            get
            {
                // There is no dash test here because the constructor never writes a dash to AMAP;
                // the bounds are 50 and 60, so 55 is medium risk.
                if (!string.IsNullOrEmpty(AMAP))
                {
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
        /// Comparing with true keeps the result false for a null Exam and for a null flag.
        /// </summary>
        public bool IsEnhancedCapEnabled => Exam?.IsEnhancedAlgorithm == true;

        private string GetPatientName()
        {
            if (this.Exam != null)
            {
                // Clinical-study exams show the subject ID instead of a name, or empty text when
                // it is null.
                if (this.Exam.IsClinicalStudy)
                {
                    return this.Exam.SubjectId ?? "";
                }
                else
                {
                    // Enum.Parse with ignoreCase false needs the exact member name and throws on a
                    // mismatch.
                    var style = (PersonNameStyle)Enum.Parse(typeof(PersonNameStyle), "LastFirst", false);
                    // The first name prefers the exam's patient and falls back to Patient, while
                    // the last name below prefers Patient and falls back to the exam.
                    var firstName = this.Exam?.Patient?.FirstName ?? this.Patient?.FirstName;
                    var lastName = this.Patient?.LastName ?? this.Exam?.LastName;
                    return PersonNameFormatter.Format(firstName, lastName, style);
                }
            }
            // With no Exam the name is empty, even if Patient is set.
            return string.Empty;
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="scoreCaculatorRecordModel">评分结果数据集合</param>
        public void GetData(ScoreCaculatorRecordModel scoreCaculatorRecordModel)
        {
            // A null record or null details leave the lab properties unchanged.
            if (scoreCaculatorRecordModel != null && scoreCaculatorRecordModel.ScoreDetail != null)
            {
                // Items are applied in order, so a later item of the same type overwrites an
                // earlier one.
                foreach (var item in scoreCaculatorRecordModel.ScoreDetail)
                {
                    // Types other than these five are ignored.
                    switch (item.MedicalType)
                    {
                        case MedicalIndexIllustrateEnum.AST:
                            // Null or empty result text is stored as an empty string.
                            this.AST = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                            break;
                        case MedicalIndexIllustrateEnum.ALT:
                            this.ALT = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                            break;
                        case MedicalIndexIllustrateEnum.PLT:
                            this.PLT = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                            break;
                        case MedicalIndexIllustrateEnum.TBIL:
                            this.TBIL = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                            break;
                        case MedicalIndexIllustrateEnum.ALB:
                            this.ALB = string.IsNullOrEmpty(item.Result.ToString()) ? string.Empty : item.Result.ToString();
                            break;
                    }
                }
            }
        }
    }
}
