/*
 * Reads and writes exam rows through the exam repository's Dapper connection, attaches patient and
 * worklist rows to them, and pushes change events to notification services after successful
 * writes. Creation takes the institution from a device property, and lookups by exam UID try a
 * three-way join first, then fall back to the repository's own join. Paged queries build SQL from
 * an expression, append device and publish-status filters, and then load patients and worklists in
 * two batch queries. Assigning a patient copies demographic fields onto the exam row, notifies,
 * and sends a command through the channel message processor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service.Interface;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Telvevan.FibroViewLite.Service;
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace Telvevan.Business.Service
{
    /// <summary>
    /// Serves both the exam-specific interface and the generic data interface; several members of
    /// either are not supported and throw NotImplementedException.
    /// </summary>
    public class ExamService : IExamService, IDataService<Exam>
    {

        /// <summary>
        /// Injected directly and used by CanPublishReport and UpdateQuery; the container-resolved
        /// _notificationService below serves the other notifying methods.
        /// </summary>
        readonly INotificationService _notification;

        readonly IExamBIService _examBiService;

        private IDevicePropertyService _devicePropertyService;

        /// <summary>
        /// Supplies ExamRepo, PatientRepo and ChannelMessageRepo, whose connections are used for
        /// raw Dapper calls as well as repository lookups.
        /// </summary>
        private IDbContext _dbContext;

        private INotificationService _notificationService;
        private ILogger _log;

        /// <summary>
        /// The injected notification service and the one resolved from the container are stored in
        /// separate fields, and each is used by different methods.
        /// </summary>
        public ExamService(IServiceContainer serviceContainer, INotificationService notification, IExamBIService examBIService)
        {
            _notification = notification;
            _examBiService = examBIService;
            _notificationService = serviceContainer.Resolve<INotificationService>();
            _devicePropertyService = serviceContainer.Resolve<IDevicePropertyService>();
            _dbContext = serviceContainer.Resolve<IDbContext>();
            _log = serviceContainer.Resolve<ILogger>();
            // Assigns the field declared at the end of the class; it is only used by
            // AssignToPatient.
            _processor = serviceContainer.Resolve<IChannelMessageProcessor>();
        }

        /// <summary>
        /// Returns the exam re-read by ExamUID after the insert, so the caller gets the stored row
        /// rather than the object passed in, or null if no row with that UID is found.
        /// </summary>
        public async Task<Exam> CreateExam(Exam exam)
        {
            var uid = exam.ExamUID;
            // InstitutionId is taken from the institution the device is bound to (its BindInstitutionID
            // property) only when one exists. Otherwise the value passed in is kept.
            var deviceProperty = await _devicePropertyService.GetByDeviceAndProperty(exam.DeviceSerialNumber, DevicePropertyTypeEnum.BindInstitutionID.ToString());
            if (deviceProperty is not null)
            {
                exam.InstitutionId = deviceProperty.Value;
            }

            // Dapper.Contrib maps the Exam entity to its table for the insert.
            await _dbContext.ExamRepo.Connection.InsertAsync(exam);

            return (await _dbContext.ExamRepo.FindAllAsync(e => e.ExamUID == uid)).FirstOrDefault();
        }

        public async Task<IEnumerable<Exam>> QueryByExamUid(string examUid)
        {
            // Patient ID and worklist uid are repeated under marker aliases so that splitOn can
            // tell where the Patient and Worklist columns begin; ordering by arrival time puts the
            // newest worklist first.
            var querySql = $@"SELECT 
                        a.*,
                        b.ID As fsconnect_patient_ID,
                        b.*,
                        c.uid As fsconnect_worklist_uid,
                        c.*
                       FROM 
                           exam As a 
                       INNER JOIN 
                           fsconnect_patient As b ON a.PatientId = b.ID
                       Left Join 
                           fsconnect_worklist As c On a.WorklistUid = c.uid
                       Where a.ExamUID = @ExamUID
                       ORDER BY c.timearrival DESC";
            // Because the patient join is INNER, an exam with no matching patient produces no rows
            // here and is handled by the fallback below.
            var examList = await _dbContext.ExamRepo.Connection.QueryAsync<Exam, Patient, Worklist, Exam>(querySql, (a, b, c) =>
            {
                a.Patient = b;
                a.Worklist = c;
                // When the LEFT JOIN finds no worklist, c is null and the exam keeps its own
                // stored WorklistUid.
                a.WorklistUid = c?.Uid == null ? a.WorklistUid : c.Uid;
                return a;
            }, new { ExamUID = examUid }, splitOn: "fsconnect_patient_ID,fsconnect_worklist_uid");

            if (examList != null && examList.Any())
            {
                // If the join yields several rows, only the first is returned, which is the one
                // with the latest worklist arrival time.
                return examList.Take(1);
            }
            else
            {
                // Fallback for when the join returned nothing, such as an exam without a patient
                // row. It uses the repository's lookup that fills Patient and Worklist.
                return await _dbContext.ExamRepo.FindAllAsync<Patient, Worklist>(exam => exam.ExamUID == examUid, s => s.Patient, s => s.Worklist);
            }
        }

        public async Task<bool> UpdateExam(Exam exam)
        {
            // Dapper.Contrib updates the row by the entity's key and returns whether a row was
            // changed.
            return await _dbContext.ExamRepo.Connection.UpdateAsync(exam);
        }

        //通知远端刷新数据
        public async Task BoxExamNotification(ExamChange examChange)
        {
            await _notificationService.Notify(examChange);
        }

        public async Task<IEnumerable<Exam>> LoadDeletedData()
        {
            // An exam counts as deleted when isDeleted holds any non-null value.
            string sql = "SELECT * FROM exam WHERE isDeleted IS NOT NULL;";
            return await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(sql);
        }

        public async Task<bool> RevokeDeleteState(string examuid)
        {

            // Clearing the marker makes the exam visible again to the IsDeleted == null filters in
            // GetByPatient, GetLastByPatient and GetHistoricalExamsByPatient.
            string sql = "UPDATE EXAM SET ISDELETED = NULL WHERE EXAMUID = @examuid";
            if (await _dbContext.ExamRepo.Connection.ExecuteAsync(sql, new { examuid }) >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The expression is required. The devices and filter arguments narrow the generated SQL,
        /// and the returned page has Patient and Worklist filled where their ids match.
        /// </summary>
        public async Task<IEnumerable<Exam>> QueryExam(Expression<Func<Exam, bool>> expression, int pageSize, int pageIndex, string devices=null,bool examDetails = true, ExamFilter filter = null)
        {
            try
            {
                if (expression == null)
                {
                    throw new ArgumentNullException("query");
                }

                var recordsTotalSql = @"select count(1) from exam; ";
                // The MicroOrm generator turns the expression into a SELECT with its parameters.
                // The appended fragments below start with "and", so they rely on this statement
                // ending in the expression's condition.
                var sqlQuery = new SqlGenerator<Exam>().GetSelectAll(expression);
                var sql = sqlQuery.GetSql();
                var param = sqlQuery.Param;
                if (!string.IsNullOrEmpty(devices))
                {
                    // Accepts a comma-separated list with optional quotes. For example, "'A1',
                    // \"B2\" ,," becomes ["A1", "B2"]: each piece is trimmed, loses surrounding
                    // quotes and is trimmed again, and then empty pieces are dropped.
                    var deviceSerialNumbers = devices.Split(',')
                        .Select(d => d.Trim().Trim('\'', '"').Trim())
                        .Where(d => d.Length > 0)
                        .ToList();
                    // Wrapping the generator's parameters in DynamicParameters keeps them and adds
                    // the list, which Dapper expands for the IN clause.
                    var parameters = new DynamicParameters(param);
                    parameters.Add("deviceSerialNumbers", deviceSerialNumbers);
                    param = parameters;
                    sql += " and DeviceSerialNumber in @deviceSerialNumbers";
                }
                if(filter!=null&&filter.PublishStatus is not null)
                {
                    // PublishStatus 1 keeps exams whose ReportStatus is 1, 2 keeps every other
                    // status including NULL, and any other value adds no condition.
                    if(filter.PublishStatus == 1)
                    {
                        // The leading space keeps the fragment apart from the device list before it.
                        sql += " and exam.ReportStatus=1 ";
                    }    
                    else if (filter.PublishStatus == 2)
                    {
                        sql += " and (exam.ReportStatus!=1 or exam.ReportStatus IS NULL)  ";
                    }
                }
                // Counts every row of the exam table, without the filters above, and passes that
                // number to GetPagedSql as the total.
                var recordsTotal = Convert.ToInt32(_dbContext.ChannelMessageRepo.Connection.ExecuteScalar(recordsTotalSql));
                var orderBy = " order by date desc ";
                // Sorting is by date, newest first by default and also when filter is null;
                // ascending is used only when a filter has IsDesc false.
                if (filter != null && !filter.IsDesc)
                {
                    orderBy = " order by date asc ";
                }
                string pageSql = null;
                // GetPagedSql writes the paged statement into pageSql through the ref argument,
                // and its returned object's Data is filled by the query below.
                var paginationResponse = (sql + orderBy).GetPagedSql<Exam>(recordsTotal, pageSize, pageIndex, ref pageSql, param, false);

                _log.Info($"执行SQL：{sql}，参数:{param}");

                // param is either the generator's parameters or the DynamicParameters that also
                // carry the device list.
                paginationResponse.Data = await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(pageSql, param);
                if (paginationResponse.Data.Any())
                {
                    // Gathers non-empty ids from the whole page, so patients and worklists are
                    // fetched with one IN query each instead of one per exam.
                    var patientIds = paginationResponse.Data.Where(p => !string.IsNullOrEmpty(p.PatientId)).Select(p => p.PatientId).ToList();
                    var worklistUids = paginationResponse.Data.Where(w => !string.IsNullOrEmpty(w.WorklistUid)).Select(w => w.WorklistUid).ToList();
                    if (patientIds.Any())
                    {
                        var patientSql = "select * from fsconnect_patient where id in @patientIds";

                        var patients = await _dbContext.ExamRepo.Connection.QueryAsync<Patient>(patientSql, new { patientIds });

                        foreach (var item in paginationResponse.Data)
                        {
                            // Exam.PatientId is a string while Patient.ID is compared as an int,
                            // so it is converted with ToInt. An exam whose PatientId is null or
                            // matches no row gets a null Patient.
                            item.Patient = patients.FirstOrDefault(p => p.ID == item.PatientId?.ToInt());
                        }
                    }

                    if (worklistUids.Any())
                    {
                        var worklistSql = "select * from fsconnect_worklist where uid in @worklistUids";

                        var worklists = await _dbContext.ExamRepo.Connection.QueryAsync<Worklist>(worklistSql, new { worklistUids });

                        foreach (var item in paginationResponse.Data)
                        {
                            item.Worklist = worklists.FirstOrDefault(w => w.Uid == item.WorklistUid);
                        }
                    }
                }

                return paginationResponse.Data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns false when the user is null, the patient does not exist, no exam row is updated,
        /// or anything throws, since every exception is caught here.
        /// </summary>
        public async Task<bool> AssignToPatient(string examid, int patientid, (UserInfo, string) tuple)
        {
            try
            {
                var (userInfo, SessionID) = tuple;
                if (userInfo == null)
                    return false;

                _log.Debug($"ExamApi AssignPatient [Exam:{examid},Patient:{patientid}]");

                var patient = (await _dbContext.PatientRepo.FindAllAsync(p => p.ID == patientid)).FirstOrDefault();

                if (patient == null)
                {
                    _log.Debug($"ExamApi Patient Assigned [Exam:{examid},Patient:{patientid}] No patient found");
                    return false;
                }

                // Copies the patient's name, gender, code and contact onto the exam row. Birth is
                // stored as whole days since Exam._2000, so a birth date 10 days after it is
                // stored as 10, and a missing birth date is stored as null.
                int result = await _dbContext.ExamRepo.Connection.ExecuteAsync(
                    "update exam set firstname=@firstname, ContactNumber=@contactnumber, Code=@code, lastname=@lastname, gender=@gender, dateofbirthvalue=@birth, patientid=@patientid where examuid = @id",
                    new { id = examid, patientid = patientid, firstname = patient.FirstName, lastname = patient.LastName, gender = patient.Gender, birth = patient.DateOfBirth == null ? default(int?) : ((TimeSpan)(patient.DateOfBirth - Exam._2000)).Days, code = patient.Code, contactnumber = patient.Contact });

                if (result > 0)
                {
                    // The notification task is handed to Forget with the logger instead of being
                    // awaited, so the command below is sent without waiting for it.
                    _notificationService.Notify(new ExamChange() { ExamUID = examid, SessionID = SessionID, PatientId = patientid, Type = ExamChange.ExamChangeType.Assign, InstitutionId = userInfo?.InstitutionId }).Forget(_log);

                    var q = new ExtendProperty()
                    {
                        User = userInfo,
                        Institution = null
                    };
                    //通知FsConnect来取数据
                    var command = new FsConnectCommand(q)
                    {
                        CommandName = CommandType.GetExamBasic.ToString(),
                        ExamUid = examid,
                        Type = CommandType.GetExamBasic
                    };
                    // This call is awaited inside the try, so an exception from the processor
                    // makes the method return false even though the exam row was already updated.
                    await _processor.Process(command.Type.ToString(), JsonHelper.SerializeObject(command));
                }

                _log.Debug($"ExamApi Patient Assigned [Exam:{examid}, Patient:{patientid}]");

                return result > 0;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Returns null for an empty code or on any exception. Otherwise it matches on the exam's
        /// Code column and does not filter out soft-deleted exams.
        /// </summary>
        public async Task<IEnumerable<Exam>> GetByPatientCode(string code)
        {
            try
            {
                _log.Debug("ExamApi GetByPatient Code [" + code + "]");
                if (!string.IsNullOrEmpty(code))
                {
                    var examsAnother = await _dbContext.ExamRepo.FindAllAsync(exam => exam.Code == code);
                    _log.Debug($"ExamApi GetByPatient Code [{code}][{examsAnother?.Count()} exams found]");
                    return examsAnother;
                }
                _log.Debug("ExamApi GetByPatient Code [" + code + "][code is empty]");
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<IEnumerable<Exam>> GetByPatient(int id)
        {
            _log.Debug($"ExamApi GetByPatient [{id}]");
            // PatientId is stored as a string, so the int id is compared in its string form;
            // soft-deleted exams are excluded.
            var exams = await _dbContext.ExamRepo.FindAllAsync(exam => exam.PatientId == id.ToString() && exam.IsDeleted == null);
            _log.Debug($"ExamApi GetByPatient [{id}][{exams?.Count()} exams found]");
            return exams;
        }

        public async Task<IEnumerable<Exam>> GetLastByPatient(int id)
        {
            _log.Debug($"ExamApi GetLastByPatient [{id}]");
            var exams = await _dbContext.ExamRepo.FindAllAsync(exam => exam.PatientId == id.ToString() && exam.IsDeleted == null);
            _log.Debug($"ExamApi GetLastByPatient [{id}][{exams?.Count()} exams found]");
            // Runs the same query as GetByPatient but returns every match sorted by Date, newest
            // first, rather than a single exam.
            return exams?.OrderByDescending(e => e.Date);
        }

        public async Task<bool> UpdateComment((Exam, string) tuple)
        {
            (var exam, var session) = tuple;
            if (exam == null)
                return false;

            // Only the comments column is written, and the change notification is sent only when a
            // row was actually updated.
            _log.Debug($"ExamApi UpdateComment [{exam}]");
            object param = new { id = exam.ExamUID, comments = exam.Comments };

            var result = await _dbContext.ExamRepo.Connection.ExecuteAsync("update exam set comments=@comments where examuid = @id", param);

            if (result > 0)
            {
                _notificationService.Notify(new ExamChange() { Exam = exam, SessionID = session, Type = ExamChange.ExamChangeType.Update }).Forget(_log);
            }
            _log.Debug($"ExamApi Updated [{exam}], result {result}");

            return result > 0;
        }

        public async Task<IEnumerable<ExamBasic>> GetHistoricalExamsByPatient(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                // Returns null for an empty id. Each non-deleted exam is reduced to an ExamBasic
                // summary.
                var exams = await _dbContext.ExamRepo.FindAllAsync(exam => exam.PatientId == id && exam.IsDeleted == null);
                _log.Debug($"ExamApi GetHistoricalExamsByPatient ID [{id}][{exams?.Count()} exams found]");
                return exams?.Select(exam => new ExamBasic
                {
                    ExamUID = exam.ExamUID,
                    PatientId = exam.PatientId,
                    Date = exam.Date,
                    CAP = exam.IsEnhancedAlgorithm == true ? exam.EnhancedCapMean : exam.CAPMedian,
                    StiffnessMedianValue = exam.StiffnessMedianValue,
                    WorklistUid = exam.WorklistUid,
                    ExamType = exam.ExamType ?? ExamType.WAND
                });
            }
            _log.Debug($"ExamApi GetHistoricalExamsByPatient ID [{id}][id is empty]");
            return null;
        }

        public Task<IEnumerable<Exam>> FussyQuery(string name, string code)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Touches no database row. A non-null exam always yields true once a Report notification
        /// has been handed off.
        /// </summary>
        public async Task<bool> CanPublishReport(Tuple<Exam, string> tuple)
        {
            (var exam, var session) = tuple;
            if (exam != null)
            {
                _log.Debug($"ExamApi CanPublishReport [Exam:{exam.ESUID}]");
                _notification.Notify(new ExamChange { ExamUID = exam.ExamUID, Exam = exam, Type = ExamChange.ExamChangeType.Report, SessionID = session }).Forget(_log);
                return true;
            }
            return false;
        }

        public Task<KeyValue<string, string>> PublishReport(ExtendMessageData<Core.Data.Report> userMessageData)
        {
            throw new NotImplementedException();
        }

        public Task<KeyValue<string, string>> PublishScoreReport(ExtendMessageData<ReportScore> userMessageData)
        {
            throw new NotImplementedException();
        }

        public Task<KeyValue<string, string>> RecallScoreReport(ExtendMessageData<ReportScore> userMessageData)
        {
            throw new NotImplementedException();
        }

        public Task<KeyValue<bool, string>> RecallReport(ExtendMessageData<Exam> userMessageData)
        {
            throw new NotImplementedException();
        }

        public Task<dynamic> UploadExamFile(string filePath)
        {
            throw new NotImplementedException();
        }

        public Task<IEnumerable<Exam>> Search(ExamFilter examFilter)
        {
            throw new NotImplementedException();
        }

        public Task<IEnumerable<Exam>> QueryByDevices(Expression<Func<Exam, bool>> query, bool withDetails = false, string devices = null)
        {
            throw new NotImplementedException();
        }

        public Task<IEnumerable<Exam>> QueryExamWithScollerValue(ExamFilter filter, int pageSize, int pageIndex, bool withDetails = false, string devices = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null when the exam is null or CheckExam rejects it. It returns a new empty Exam
        /// when the update matches no row, and the updated exam on success.
        /// </summary>
        public async Task<Exam> UpdateQuery(Tuple<Exam, string> tuple)
        {
            (var exam, var session) = tuple;
            if (exam == null)
                return null;

            _log.Debug($"ExamApi Update [{exam}]");

            var checkExamResult = await _examBiService.CheckExam(exam);
            if (!checkExamResult.Key)
            {
                return null;
            }

            // ToUniversalTime shifts Local and Unspecified values by the server's offset and
            // leaves Utc values as they are, so the four dates are stored in UTC.
            if (exam.Date.HasValue)
                exam.Date = exam.Date.Value.ToUniversalTime();
            if (exam.ProbeCalibrationDate.HasValue)
                exam.ProbeCalibrationDate = exam.ProbeCalibrationDate.Value.ToUniversalTime();
            if (exam.FastDate.HasValue)
                exam.FastDate = exam.FastDate.Value.ToUniversalTime();
            if (exam.AstDate.HasValue)
                exam.AstDate = exam.AstDate.Value.ToUniversalTime();
            //设置Timestamp
            exam.Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff").ToDateTime();
            var result = new Exam();
            if (await _dbContext.ExamRepo.Connection.UpdateAsync(exam))
            {
                result = exam;
                _notification.Notify(new ExamChange()
                {
                    Exam = exam,
                    SessionID = session,
                    Type = ExamChange.ExamChangeType.Update
                }).Forget(_log);
            }

            return result;
        }

        public Task<bool> Update(Tuple<Exam, string> tuple)
        {
            throw new NotImplementedException();
        }

        public Task<Exam> Create(Tuple<Exam, string> tuple)
        {
            throw new NotImplementedException();
        }

        public Task<Exam> Create(Exam model)
        {
            throw new NotImplementedException();
        }

        public Task<bool> Delete(string id)
        {
            throw new NotImplementedException();
        }

        public Task<bool> DeleteModel(ExtendMessageData<Exam> model)
        {
            throw new NotImplementedException();
        }

        public Task<IEnumerable<Exam>> GetAll(bool withDetails = false)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null for an empty id; otherwise returns the first exam from QueryByExamUid, with
        /// its patient and worklist attached.
        /// </summary>
        public async Task<Exam> GetById(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                var exams = await this.QueryByExamUid(id);
                _log.Debug($"ExamApi GetById [{exams?.Count()} exams found]");
                return exams?.FirstOrDefault();
            }
            _log.Debug($"ExamApi GetById [id is empty]");
            return null;
        }

        public async Task<IEnumerable<Exam>> GetByIds(IEnumerable<string> ids)
        {
            // The ids are copied to a list once, so the Contains in the expression works on a
            // concrete collection instead of re-enumerating the caller's sequence.
            var examUids = ids.ToList();
            return await _dbContext.ExamRepo.FindAllAsync(exam => examUids.Contains(exam.ExamUID));
        }

        public Task<IEnumerable<Exam>> Query(Expression<Func<Exam, bool>> query, bool withDetails = false)
        {
            throw new NotImplementedException();
        }

        public Task<bool> Update(Exam model)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Receives commands from AssignToPatient as a command-type name plus the serialized
        /// command.
        /// </summary>
        private readonly IChannelMessageProcessor _processor;
    }
}
