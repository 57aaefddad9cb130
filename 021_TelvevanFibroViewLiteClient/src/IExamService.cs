/*
 * Declares the asynchronous exam operations a client relies on, extending the shared IDataService
 * contract for Exam with lookups by patient, search and paging, report publishing and recall, file
 * upload and delete-sync queries. Every member declared here returns a Task, so callers await the
 * result rather than block. Several write operations take a Tuple pairing the payload with a
 * string, and publishing calls wrap their payload in ExtendMessageData, so each implementation
 * must accept those pairings as they stand.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Serialize.Linq;
using Serialize.Linq.Serializers;
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Linq.Expressions;
using Telvevan.Core.Pagination;



namespace Telvevan.FibroViewLite.Client
{
    public interface IExamService : IDataService<Exam>
    {
        /// <summary>
        /// Takes the exam as a string id but the patient as an int id, and the tuple carries a
        /// UserInfo alongside a string.
        /// </summary>
        Task<bool> AssignToPatient(string examid, int patientid, Tuple<UserInfo, string> tuple);

        /// <summary>
        /// 根据病人ID查询
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        Task<IEnumerable<Exam>> GetByPatientCode(string code);

        /// <summary>
        /// 根据病人ID查询
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<IEnumerable<Exam>> GetByPatient(int id);

        Task<IEnumerable<Exam>> GetLastByPatientInfo(int id);

        /// <summary>
        /// 更新检查评论
        /// </summary>
        /// <param name="tuple"></param>
        /// <returns></returns>
        Task<bool> UpdateComment(Tuple<Exam, string> tuple);

        Task<IEnumerable<ExamBasic>> GetHistoricalExamsByPatient(string id);

        Task<IEnumerable<Exam>> FussyQuery(string name, string code);

        Task<bool> CanPublishReport(Tuple<Exam, string> tuple);

        Task<KeyValue<string, string>> PublishReport(ExtendMessageData<Report> userMessageData);

        Task<KeyValue<string, string>> PublishScoreReport(ExtendMessageData<ReportScore> userMessageData);

        Task<bool> PublishFSScoreReport(ExtendMessageData<ReportCollection> userMessageData);

        Task<KeyValue<string, string>> RecallScoreReport(ExtendMessageData<ReportScore> userMessageData);

        Task<KeyValue<bool, string>> RecallReport(ExtendMessageData<Exam> userMessageData);

        Task<object> UploadExamFile(string filePath);

        Task<UploadResult> UploadFibxChunk(FibxChunck chunk);

        Task<IEnumerable<Exam>> Search(ExamFilter examFilter);

        /// <summary>
        /// Filters with a LINQ Expression tree rather than a compiled delegate, so the predicate
        /// stays data that can be inspected or serialized before it runs; withDetails defaults to
        /// false and devices to null.
        /// </summary>
        Task<IEnumerable<Exam>> QueryByDevices(Expression<Func<Exam, bool>> query, bool withDetails = false, string devices = null);

        [Obsolete("2.1.2.9356版本没有实现分页，后面建议使用QueryExamWithScollerValueV2代替")]
        Task<IEnumerable<Exam>> QueryExamWithScollerValue(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null);

        /// <summary>将报告历史列V2 版本 返回值发生了变动
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="withDetails"></param>
        /// <param name="devices"></param>
        /// <returns></returns>
        [Obsolete("2.1.2.9356版本没有实现分页，后面建议使用GetExamByPageV2代替")]
        Task<IEnumerable<Exam>> GetExamByPage(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null);

        /// <summary>
        /// Returns a PaginationResponse instead of a bare sequence, which is the change the
        /// Obsolete attribute on QueryExamWithScollerValue points callers to.
        /// </summary>
        Task<PaginationResponse<Exam>> QueryExamWithScollerValueV2(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null);

        /// <summary>
        /// Returns a KeyValue whose int key sits beside the exams, and this is the replacement that
        /// the Obsolete attribute on GetExamByPage directs callers to.
        /// </summary>
        Task<KeyValue<int, IEnumerable<Exam>>> GetExamByPageV2(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null);

        Task<Exam> UpdateQuery(Tuple<Exam, string> tuple);

        Task<bool> Update(Tuple<Exam, string> tuple);

        Task<Exam> Create(Tuple<Exam, string> tuple);

        Task<bool> BoxExamNotification(ExamChange examChange);
        /// <summary>
        /// 拉取删除Sync更新-检查客户端是否被删除
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<Exam>> LoadDeletedData();

        Task<bool> RevokeDeleteState(string examUid);

        Task<KeyValue<int, int>> GetNotPublishedCount(ExamFilter filter);

        Task<IEnumerable<Report>> GetReports(string examId);

        /// <summary>
        /// recordId is an int? here and in GetReportUnion, so callers may pass null.
        /// </summary>
        Task<IEnumerable<ReportScore>> GetReportScores(string examId,int? recordId);

        Task<List<object>> GetReportsUS(string examId);

        Task<ReportCollection> GetReportUnion(string examId, int? recordId);
    }
}
