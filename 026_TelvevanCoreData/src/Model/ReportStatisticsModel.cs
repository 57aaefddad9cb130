namespace Telvevan.Core.Data.Model
{
    /// <summary>
    /// Counts are per institution and device; ReportPassRate is an int, so any fraction is lost.
    /// </summary>
    public class ReportStatisticsModel
    {
        public string InstitutionId { get; set; }

        public string InstitutionName { get; set; }

        public string DeviceSerialNumber { get; set; }

        /// <summary>
        /// 弹性数量
        /// </summary>
        public int Reports { get; set; }

        /// <summary>
        /// 弹性检查人数
        /// </summary>
        public int Visitors { get; set; }

        /// <summary>
        /// 评分报告数
        /// </summary>
        public int ScoreReports { get; set; }

        /// <summary>
        /// 评分检查人数
        /// </summary>
        public int ScoreVisitors { get; set; }

        /// <summary>
        /// 完成弹性报告数
        /// </summary>
        public int FinishReports { get; set; }

        /// <summary>
        /// 完成弹性检查人数
        /// </summary>
        public int FinishVisitors { get; set; }

        /// <summary>
        /// 完成评分报告数
        /// </summary>
        public int FinishScoreReports { get; set; }

        /// <summary>
        /// 完成评分检查人数
        /// </summary>
        public int FinishScoreVisitors { get; set; }

        /// <summary>
        /// 无效报告数
        /// </summary>
        public int NotPassNum { get; set; }

        /// <summary>
        /// 不合格CAP数
        /// </summary>
        public int CAPNotPassNum { get; set; }

        /// <summary>
        /// IQR不合格数
        /// </summary>
        public int CAPIQRNotPassNum { get; set; }

        /// <summary>
        /// 不合格Exam Time数
        /// </summary>
        public int EGTNotPassNum { get; set; }

        /// <summary>
        /// 无效数
        /// </summary>
        public int ValidCountNotPassNum { get; set; }

        /// <summary>
        /// 合格率
        /// </summary>
        public int ReportPassRate { get; set; }

        /// <summary>
        /// 平均时长（单位：秒）
        /// </summary>
        public int ExamDurationAvg { get; set; }

        /// <summary>
        /// Province and City have no comments; treat them as plain text.
        /// </summary>
        public string Province { get; set; }

        public string City { get; set; }
    }
}
