/*
 * Extends IDataService<Exam> with exam operations. It looks exams up by exam uid, patient id,
 * patient code or name, and creates and updates them. It lists deleted exams and revokes their
 * delete state, runs paged and device-filtered queries, assigns an exam to a patient, and updates
 * comments. It also publishes or recalls normal and score reports. Several writes take a tuple or
 * Tuple that pairs the exam with a string, and publishing takes ExtendMessageData wrappers.
 */
using Telvevan.Business.Interface.UserCase;
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.Business.Service.Interface
{
    public interface IExamService : IDataService<Exam>
    {
        Task<IEnumerable<Exam>> QueryByExamUid(string examUid);
        Task<Exam> CreateExam(Exam exam);
        Task<bool> UpdateExam(Exam exam);
        Task BoxExamNotification(ExamChange exam);
        Task<IEnumerable<Exam>> LoadDeletedData();
        Task<bool> RevokeDeleteState(string examUid);
        /// <summary>
        /// Takes a LINQ predicate plus page size and index. devices and filter default to null and
        /// examDetails to true.
        /// </summary>
        Task<IEnumerable<Exam>> QueryExam(Expression<System.Func<Exam, bool>> expression, int pageSize, int pageIndex, string devices = null, bool examDetails = true, ExamFilter filter = null);
        /// <summary>
        /// The tuple pairs a UserInfo with a string.
        /// </summary>
        Task<bool> AssignToPatient(string examid, int patientid, (UserInfo,string) tuple);
        Task<IEnumerable<Exam>> GetByPatientCode(string code);
        Task<IEnumerable<Exam>> GetByPatient(int id);
        Task<IEnumerable<Exam>> GetLastByPatient(int id);
        Task<bool> UpdateComment((Exam, string) e);
        Task<IEnumerable<ExamBasic>> GetHistoricalExamsByPatient(string id);
        Task<IEnumerable<Exam>> FussyQuery(string name, string code);
        Task<bool> CanPublishReport(System.Tuple<Exam,string> tuple);
        /// <summary>
        /// PublishReport and PublishScoreReport return a KeyValue of two strings, while
        /// RecallReport returns a bool and string pair.
        /// </summary>
        Task<KeyValue<string,string>> PublishReport(ExtendMessageData<Core.Data.Report> userMessageData);
        Task<KeyValue<string, string>> PublishScoreReport(ExtendMessageData<ReportScore> userMessageData);
        Task<KeyValue<string, string>> RecallScoreReport(ExtendMessageData<ReportScore> userMessageData);
        Task<KeyValue<bool, string>> RecallReport(ExtendMessageData<Exam> userMessageData);
        Task<object> UploadExamFile(string filePath);
        Task<IEnumerable<Exam>> Search(ExamFilter examFilter);
        /// <summary>
        /// withDetails defaults to false here, whereas QueryExam's examDetails defaults to true.
        /// </summary>
        Task<IEnumerable<Exam>> QueryByDevices(Expression<System.Func<Exam, bool>> query, bool withDetails = false, string devices = null);
        Task<IEnumerable<Exam>> QueryExamWithScollerValue(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null);
        Task<Exam> UpdateQuery(System.Tuple<Exam, string> tuple);
        Task<bool> Update(System.Tuple<Exam, string> tuple);
        Task<Exam> Create(System.Tuple<Exam, string> tuple);
    }
}
