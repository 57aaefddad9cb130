/*
 * Checks whether an exam or patient held by a client still matches the stored row, and builds
 * per-institution, per-device report statistics from the exam table. Each check method loads the
 * row through a repository, aligns timestamp time zones, and returns a KeyValue. On failure its
 * Key is false and its Value holds a message. The statistics methods build SQL text from optional
 * filters on a passed Exam and run it with Dapper on the exam repository's connection. On any
 * exception they log and return null. The database type read in the constructor is kept in a
 * static field that only CheckPatient reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface;
using Telvevan.Business.Service;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Telvevan.Core.Data.Sqlite;

namespace Telvevan.FibroViewLite.Service
{
    public class ExamBIService : IExamBIService
    {
        private readonly IDbContext dbCxt;
        private ILogger log;
        /// <summary>
        /// Static, so every instance shares one value; each constructor call reads the database
        /// info again and overwrites it.
        /// </summary>
        private static KeyValue<DbType, DatabaseConfig> dbTypeConfig;
        public ExamBIService(ILogger log, IDbContext dbCxt)
        {
            this.log = log;
            this.dbCxt = dbCxt;
            dbTypeConfig = DatabaseConfigExtensions.GetDatabaseInfo();
        }
        
        /// <summary>
        /// On success the result is Key true with Value left unset; each failure path sets Key
        /// false and a message, then returns at once.
        /// </summary>
        public async Task<KeyValue<bool, string>> CheckExam(Exam exam)
        {
            var result = new KeyValue<bool, string>() { Key = true };
            if (exam == null || string.IsNullOrEmpty(exam.ExamUID))
            {
                result.Key = false;
                result.Value = "报告信息为空,请刷新后重试!";
                return result;
            }

            // Only the first match by ExamUID is used, so duplicate UIDs are not reported.
            var findItems = await dbCxt.ExamRepo.FindAllAsync(p => p.ExamUID == exam.ExamUID);
            if (findItems == null || findItems.Count() <= 0)
            {
                result.Key = false;
                result.Value = "未找到该报告,请刷新后重试!";
                return result;
            }
            var findItem = findItems.FirstOrDefault();
            // Only an explicit true counts as deleted; false or null lets the check go on.
            if (findItem.IsDeleted == true)
            {
                result.Key = false;
                result.Value = "该检查报告【已删除】，请刷新后重试!";
                return result;
            }
            #region constraint datetime to 0 zone

            // Both sides are converted only when their Kind is Local; Utc or Unspecified values
            // are compared as they are, so both sides need a consistent Kind for the comparison
            // below to mean anything.
            if (findItem.Timestamp != null && findItem.Timestamp.Value.Kind == DateTimeKind.Local)
            {
                findItem.Timestamp = findItem.Timestamp.Value.ToUniversalTime();
            }

            if (exam.Timestamp != null && exam.Timestamp.Value.Kind == DateTimeKind.Local)
            {
                exam.Timestamp = exam.Timestamp.Value.ToUniversalTime();
            }
            #endregion
            // If both timestamps are non-null, the check passes even when they differ. Only a null
            // on exactly one side fails here.
            if (findItem.Timestamp != exam.Timestamp)
            {
                if (findItem.Timestamp == null || exam.Timestamp == null)
                {
                    result.Key = false;
                    result.Value = "该检查报告已被其他用户更新，请刷新后重试!";
                    return result;
                }
            }
            return result;
        }
        #region PatientBI
        /// <summary>
        /// No null check on patient. The stored Ts is compared with the client's Ts, allowing for a
        /// fixed offset.
        /// </summary>
        public async Task<KeyValue<bool,string>> CheckPatient(Patient patient)
        {
            var result = new KeyValue<bool, string>() { Key = true };
            // As in CheckExam, only the first row matching the ID is examined.
            var findItems = await dbCxt.PatientRepo.FindAllAsync(p => p.ID == patient.ID);
            if (findItems == null || findItems.Count() <= 0)
            {
                result.Key = false;
                result.Value = "未找到该患者信息,请刷新后重试!";
                return result;
            }
            var findItem = findItems.FirstOrDefault();
            #region constraint datetime to 0 zone
            // On MySql the stored Ts is converted to local time before the comparison; other
            // database types use the value as loaded.
            if (dbTypeConfig.Key==Core.Data.DbType.MySql)
            {
                if (findItem.Ts!=null)
                {
                    findItem.Ts = findItem.Ts.Value.ToLocalTime();
                }
            }
            #endregion

            // Equal values pass without the offset test below, so identical timestamps are
            // accepted directly.
            if (findItem.Ts!=patient.Ts)
            {
                if (findItem.Ts ==null || patient.Ts==null)
                {
                    result.Key = false;
                    result.Value = "该检查报告已被其他用户更新了，请刷新后重试!";
                    return result;
                }
                // The stored value must equal the client value plus eight hours. Example: client
                // 02:00 and stored 10:00 pass, while a stored 10:05 fails with the update message.
                if (findItem.Ts.GetValueOrDefault() != patient.Ts.GetValueOrDefault().AddHours(8))
                {
                    result.Key = false;
                    result.Value = "该检查报告已被其他用户更新了，请刷新后重试!";
                    return result;
                }
            }
            return result;
        }
        #endregion

        #region 获取上次检查的医疗机构
        /// <summary>
        /// 根据用户获取上次Exam的医疗机构
        /// </summary>
        /// <param name="patient"></param>
        /// <returns></returns>
        public async Task<string> GetInstitutionIdWithExamByPatient(Patient patient)
        {
            // Any failure, including a query error, is logged and yields an empty string. Callers
            // therefore cannot tell "no exam" apart from "error".
            try
            {
                // Sorted by Timestamp descending, so the first row is the patient's most recent
                // exam.
                var sql = $@"   SELECT
                                  e.* 
                                FROM
                                  exam e 
                                WHERE
                                  e.PatientId = @PatientId 
                                ORDER BY
                                  `Timestamp` DESC; ";
                // A null patient sends a null PatientId. A comparison with NULL matches no row in
                // SQL, so the result is null and the method returns an empty string.
                var queryResult = await dbCxt.ExamRepo.Connection.QueryFirstOrDefaultAsync<Exam>(
                    sql, new { PatientId = patient?.ID });
                if (queryResult != null)
                {
                    log.Info($@"Calling GetInstitutionIdWithExamByPatient Query InstitutionId is { queryResult.InstitutionId}");
                    return queryResult.InstitutionId ;
                }
                else
                {
                    log.Info($@"Calling GetInstitutionIdWithExamByPatient Query Institution is null");
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                log.Error($"Calling GetInstitutionIdWithExamByPatient Error", e);
                return string.Empty;
            }
        }
        #endregion

        #region 检查报告统计
        /// <summary>
        /// 获取检查报告统计信息
        /// </summary>
        /// <param name="exam"></param>
        /// <returns></returns>
        public async Task<IEnumerable<ReportStatisticsModel>> GetReportStatistics(Exam exam)
        {
            try
            {
                var queryBuilder = new StringBuilder();
                var parameters = new DynamicParameters();
                var timeQuery = string.Empty;
                var endTimeQuery = string.Empty;
                var institutionQuery = string.Empty;
                var deviceSerialNumberQuery = string.Empty;
                // Default lower bound is midnight seven days before the current UTC date. Example:
                // on the 20th at 15:00 UTC it becomes 'the 13th 00:00:00'.
                timeQuery = string.Format($"AND e.Date >= '{DateTime.UtcNow.AddDays(-7):yyyy-MM-dd 00:00:00}' ");
                if (exam != null)
                {
                    if (exam.Date != null)
                    {
                        // A supplied Date replaces the seven-day default as the start bound. It
                        // keeps its time of day and is converted to UTC.
                        timeQuery = string.Format($"AND e.Date >= '{exam.Date.Value.ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
                    }
                    if (exam.Timestamp != null)
                    {
                        // The exam's Timestamp is reused as the inclusive upper bound on e.Date;
                        // without it there is no end bound.
                        endTimeQuery = string.Format($"AND e.Date <= '{exam.Timestamp.Value.ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
                    }
                    if (!string.IsNullOrWhiteSpace(exam.InstitutionId))
                    {
                        var index = 0;
                        // Each comma-separated value gets its own numbered parameter. Values are
                        // not trimmed, so "A, B" matches "A" and " B".
                        foreach (var institution in exam.InstitutionId.Split(','))
                        {
                            institutionQuery += "OR e.institutionId = @institution" + index + " ";
                            parameters.Add("institution" + index, institution);
                            index++;
                        }
                        // Remove(0, 2) drops the leading "OR". Example: "A,B" becomes "AND
                        // (e.institutionId = @institution0 OR e.institutionId = @institution1 )".
                        institutionQuery = "AND (" + institutionQuery.Remove(0, 2) + ")";
                    }
                    if (!string.IsNullOrWhiteSpace(exam.DeviceSerialNumber))
                    {
                        var index = 0;
                        foreach (var deviceSerialNumber in exam.DeviceSerialNumber.Split(','))
                        {
                            deviceSerialNumberQuery += "OR e.DeviceSerialNumber = @deviceSerialNumber" + index + " ";
                            parameters.Add("deviceSerialNumber" + index, deviceSerialNumber);
                            index++;
                        }
                        // Built the same way as the institution filter, with deviceSerialNumber0,
                        // deviceSerialNumber1 and so on.
                        deviceSerialNumberQuery = "AND (" + deviceSerialNumberQuery.Remove(0, 2) + ")";
                    }
                }

                queryBuilder.AppendLine("SELECT");
                queryBuilder.AppendLine("e.institutionId AS InstitutionId,");
                // When no active institution row joins, the name falls back to the institution id.
                queryBuilder.AppendLine("CASE WHEN i.IssueTo IS NULL THEN e.institutionId ELSE i.IssueTo END AS InstitutionName,");
                queryBuilder.AppendLine("e.DeviceSerialNumber AS DeviceSerialNumber,");
                // The left joins can return several rows per exam, so every count uses DISTINCT on
                // ExamUID or PatientId to avoid counting duplicates.
                queryBuilder.AppendLine("COUNT(DISTINCT e.ExamUID) AS Reports,");
                queryBuilder.AppendLine("COUNT(DISTINCT e.PatientId) AS Visitors,");
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN scr.ExamUID IS NOT NULL THEN e.ExamUID END) AS ScoreReports,");
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN scr.ExamUID IS NOT NULL THEN e.PatientId END) AS ScoreVisitors,");
                // A report counts as finished only when the exam's ReportStatus is 1 and the
                // joined fsconnect_report row has Status 1.
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN e.ReportStatus = 1 AND fr.`Status` = 1 THEN e.ExamUID END) AS FinishReports,");
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN e.ReportStatus = 1 AND fr.`Status` = 1 THEN e.PatientId END) AS FinishVisitors,");
                // A finished score report needs a score record, ReportStatus 1 on both the exam
                // and the score record, and Status 1 on the linked collection report.
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN scr.ExamUID IS NOT NULL AND e.ReportStatus = 1 AND scr.ReportStatus = 1 AND fcr.`Status` = 1 THEN e.ExamUID END) AS FinishScoreReports,");
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN scr.ExamUID IS NOT NULL AND e.ReportStatus = 1 AND scr.ReportStatus = 1 AND fcr.`Status` = 1 THEN e.PatientId END) AS FinishScoreVisitors");
                queryBuilder.AppendLine("FROM exam e");
                // Only score records with IsDelete 0 join, so deleted ones add to neither score
                // counts nor finished-score counts.
                queryBuilder.AppendLine("LEFT JOIN score_calculation_record scr ON e.ExamUID = scr.ExamUID AND scr.IsDelete = 0");
                queryBuilder.AppendLine("LEFT JOIN institutions i ON e.institutionId = i.institutionId AND i.IsActive = 1");
                queryBuilder.AppendLine("LEFT JOIN fsconnect_report fr ON e.ExamUID = fr.ExamId AND fr.IsDeleted IS NULL");
                queryBuilder.AppendLine("LEFT JOIN fsconnect_collection_report fcr ON scr.ID = fcr.RecordId AND fcr.IsDeleted IS NULL");
                queryBuilder.AppendLine("WHERE");
                // Only exams whose IsDeleted is NULL and that have an institution are counted.
                queryBuilder.AppendLine("e.IsDeleted IS NULL");
                queryBuilder.AppendLine("AND e.institutionId IS NOT NULL");
                // Empty filter strings append blank lines, so absent filters leave the WHERE
                // clause valid.
                queryBuilder.AppendLine(timeQuery);
                queryBuilder.AppendLine(endTimeQuery);
                queryBuilder.AppendLine(institutionQuery);
                queryBuilder.AppendLine(deviceSerialNumberQuery);
                // One output row per institution and device pair, ordered by those same two
                // columns.
                queryBuilder.AppendLine("GROUP BY");
                queryBuilder.AppendLine("e.institutionId,");
                queryBuilder.AppendLine("e.DeviceSerialNumber");
                queryBuilder.AppendLine("ORDER BY");
                queryBuilder.AppendLine("e.institutionId,");
                queryBuilder.AppendLine("e.DeviceSerialNumber;");

                // Date bounds are written into the SQL text; institution and device values travel
                // as Dapper parameters.
                return await dbCxt.ExamRepo.Connection.QueryAsync<ReportStatisticsModel>(
                    queryBuilder.ToString(), parameters);
            }
            catch (Exception exception)
            {
                log.Error($"GetQueryReportStatistics", exception);
                return null;
            }
        }

        /// <summary>
        /// 获取通过率检查报告统计信息
        /// </summary>
        /// <param name="exam"></param>
        /// <returns></returns>
        public async Task<IEnumerable<ReportStatisticsModel>> GetPassReportStatistics(Exam exam)
        {
            try
            {
                var queryBuilder = new StringBuilder();
                var parameters = new DynamicParameters();
                var timeQuery = string.Empty;
                var endTimeQuery = string.Empty;
                var institutionQuery = string.Empty;
                var deviceSerialNumberQuery = string.Empty;
                // The same filter rules as GetReportStatistics apply: a seven-day default start,
                // an optional end from Timestamp, and comma-separated institution and device
                // lists.
                timeQuery = string.Format($"AND e.Date >= '{DateTime.UtcNow.AddDays(-7):yyyy-MM-dd 00:00:00}' ");
                if (exam != null)
                {
                    if (exam.Date != null)
                    {
                        timeQuery = string.Format($"AND e.Date >= '{exam.Date.Value.ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
                    }
                    if (exam.Timestamp != null)
                    {
                        endTimeQuery = string.Format($"AND e.Date <= '{exam.Timestamp.Value.ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
                    }
                    if (!string.IsNullOrWhiteSpace(exam.InstitutionId))
                    {
                        var index = 0;
                        foreach (var institution in exam.InstitutionId.Split(','))
                        {
                            institutionQuery += "OR e.institutionId = @institution" + index + " ";
                            parameters.Add("institution" + index, institution);
                            index++;
                        }
                        institutionQuery = "AND (" + institutionQuery.Remove(0, 2) + ")";
                    }
                    if (!string.IsNullOrWhiteSpace(exam.DeviceSerialNumber))
                    {
                        var index = 0;
                        foreach (var deviceSerialNumber in exam.DeviceSerialNumber.Split(','))
                        {
                            deviceSerialNumberQuery += "OR e.DeviceSerialNumber = @deviceSerialNumber" + index + " ";
                            parameters.Add("deviceSerialNumber" + index, deviceSerialNumber);
                            index++;
                        }
                        deviceSerialNumberQuery = "AND (" + deviceSerialNumberQuery.Remove(0, 2) + ")";
                    }
                }

                queryBuilder.AppendLine("SELECT");
                queryBuilder.AppendLine("e.institutionId AS InstitutionId,");
                queryBuilder.AppendLine("CASE WHEN i.IssueTo IS NULL THEN e.institutionId ELSE i.IssueTo END AS InstitutionName,");
                queryBuilder.AppendLine("e.DeviceSerialNumber AS DeviceSerialNumber,");
                queryBuilder.AppendLine("COUNT(DISTINCT e.ExamUID) AS Reports,");
                // An exam fails this count when it has no valid-measure count or fewer than 10
                // valid measures.
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN e.NumberOfMeasureValid IS  NULL or e.NumberOfMeasureValid<10 THEN e.ExamUID END) AS ValidCountNotPassNum,");
                // The enhanced CAP mean is used when IsEnhancedAlgorithm is 1; otherwise,
                // including NULL via COALESCE, the CAP median is used. Null, zero or 400 and above
                // counts as failed.
                queryBuilder.AppendLine(@"COUNT(DISTINCT CASE 
                                WHEN (e.IsEnhancedAlgorithm = 1 AND (e.EnhancedCapMean IS NULL OR e.EnhancedCapMean =0 OR e.EnhancedCapMean >= 400))
                                OR (COALESCE(e.IsEnhancedAlgorithm, 0) != 1 AND (e.CAPMedian IS NULL OR e.CAPMedian=0 OR e.CAPMedian >= 400))
                                THEN e.ExamUID
                                END) AS CAPNotPassNum,");
                // Durations of zero or below become NULL and are left out of the average. If no
                // exam in a group has a positive duration, the average is NULL.
                queryBuilder.AppendLine("AVG(CASE WHEN e.examDuration > 0 THEN e.examDuration END) AS ExamDurationAvg,");
                // Stiffness median of zero, null, or 750 and above counts as failed.
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN e.StiffnessMedianValue=0 OR e.StiffnessMedianValue IS  NULL or e.StiffnessMedianValue>=750 THEN e.ExamUID END) AS EGTNotPassNum,");
                // An exam counts once if any listed condition holds. The CAP branches here test
                // IsEnhancedAlgorithm for exactly 0 or 1, so exams with a NULL flag are counted
                // only through the stiffness and measure-count conditions.
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN (e.IsEnhancedAlgorithm = 1 AND (e.EnhancedCapProgress IS NULL OR e.EnhancedCapProgress<100)) OR (e.IsEnhancedAlgorithm = 0 AND (e.CAPMedian IS  NULL or e.CAPMedian>=400)) OR (e.IsEnhancedAlgorithm = 1 AND (e.EnhancedCapMean IS  NULL OR e.EnhancedCapMean =0 OR e.EnhancedCapMean>=400))  OR (e.IsEnhancedAlgorithm = 0 AND e.CAPIQR IS  NULL) OR (e.IsEnhancedAlgorithm = 1 AND e.EnhancedCapSD IS  NULL) OR e.StiffnessMedianValue = 0 OR e.StiffnessIQRValue IS  NULL OR e.StiffnessMedianValue IS  NULL OR  (e.StiffnessMedianValue != 0 AND (e.StiffnessIQRValue * 100.0 / e.StiffnessMedianValue)>= 30) OR e.NumberOfMeasureValid IS  NULL OR e.NumberOfMeasureValid<10  OR  e.StiffnessMedianValue IS  NULL OR e.StiffnessMedianValue>=750  THEN e.ExamUID END) AS NotPassNum, ");
                // The ratio is IQR over median times 100. Example: IQR 3 and median 8 give 37.5,
                // at least 30, so the exam is counted. A zero or null median is counted directly
                // without division.
                queryBuilder.AppendLine("COUNT(DISTINCT CASE WHEN e.StiffnessMedianValue=0 OR e.StiffnessIQRValue IS  NULL OR e.StiffnessMedianValue IS  NULL OR e.StiffnessMedianValue IS  NULL OR  (e.StiffnessMedianValue IS NOT NULL AND e.StiffnessMedianValue != 0 AND (e.StiffnessIQRValue * 100.0 / e.StiffnessMedianValue) >= 30) THEN e.ExamUID END) AS CAPIQRNotPassNum");
                queryBuilder.AppendLine("FROM exam e");
                queryBuilder.AppendLine("LEFT JOIN institutions i ON e.institutionId = i.institutionId AND i.IsActive = 1");
                queryBuilder.AppendLine("WHERE");
                queryBuilder.AppendLine("e.institutionId IS NOT NULL AND e.IsDeleted IS NULL ");
                queryBuilder.AppendLine(timeQuery);
                queryBuilder.AppendLine(endTimeQuery);
                queryBuilder.AppendLine(institutionQuery);
                queryBuilder.AppendLine(deviceSerialNumberQuery);
                queryBuilder.AppendLine("GROUP BY");
                queryBuilder.AppendLine("e.institutionId,");
                queryBuilder.AppendLine("e.DeviceSerialNumber");
                queryBuilder.AppendLine("ORDER BY");
                queryBuilder.AppendLine("e.institutionId,");
                queryBuilder.AppendLine("e.DeviceSerialNumber;");

                return await dbCxt.ExamRepo.Connection.QueryAsync<ReportStatisticsModel>(
                    queryBuilder.ToString(), parameters);
            }
            catch (Exception exception)
            {
                // As in GetReportStatistics, an exception is logged and null is returned instead
                // of an empty sequence.
                log.Error($"GetQueryReportStatistics", exception);
                return null;
            }
        }
        #endregion
    }
}
