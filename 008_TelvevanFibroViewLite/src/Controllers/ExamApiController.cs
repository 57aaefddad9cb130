/*
 * Exposes exam records over ASP.NET Web API: date-range listing and paging, free-text search,
 * create, update, soft delete, report checks and file uploads. The list endpoints first convert
 * the requested time range to UTC. A private helper then composes SQL on the exam table, runs it
 * with Dapper and batch-loads the linked patients and worklists. The endpoint finally drops exams
 * whose device serial the license or the requested device list excludes. Writes either go through
 * IExamService or update the exam table directly, and several successful writes raise an
 * ExamChange through INotificationService and send an FsConnectCommand through
 * IChannelMessageProcessor. Deletes are soft: exam and report rows are marked isdeleted inside one
 * transaction that commits before any notification.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.Interface;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Licensing.License;
using Telvevan.Core.Pagination;
using Telvevan.FibroViewLite.Service;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;
using CommandType = Telvevan.Core.CommandType;

namespace Telvevan.FibroViewLite.Controllers
{
    /// <summary>
    /// Web API controller over exams, deriving from LicensedApiController, which supplies
    /// GetLicense, _log, _container and the Error helper used here. The license-gated read
    /// endpoints answer with a message body unless the license status is Valid, and then keep only
    /// exams whose device serial the license admits.
    /// </summary>
    public class ExamApiController : LicensedApiController
    {
        /// <summary>
        /// notification service
        /// </summary>
        private INotificationService _notification;

        /// <summary>
        /// Worklist service.
        /// </summary>
        private IWorklistService _worklistService;

        /// <summary>
        /// Handler for chunked .fibx uploads, resolved from the service container in the
        /// constructor and used only by UploadFibxChunk.
        /// </summary>
        private IFibxFileHandler _fibxFileHandler;

        /// <summary>
        /// _dbContext provider.
        /// </summary>
        private IDbContext _dbContext;

        /// <summary>
        /// Server workspace.
        /// </summary>
        private IServerWorkspace _serverWorkspace;

        /// <summary>
        /// Device property service.
        /// </summary>
        private IDevicePropertyService _devicePropertyService;

        /// <summary>
        /// Channel message processor.
        /// </summary>
        private IChannelMessageProcessor _processor;

        /// <summary>
        /// Patient service
        /// </summary>
        private IPatientService _patientService;

        /// <summary>
        /// exam service
        /// </summary>
        private IExamService _examService;
        /// <summary>
        /// Business check run before UpdateQuery and DeleteModel write anything; a result whose Key
        /// is false ends the request with its Value passed to Error.
        /// </summary>
        private readonly IExamBIService examBIService;
        /// <summary>
        /// Configuration source; the range helpers read the ServerOtherSetting.EnableExamLazyLoad
        /// flag from it, and GetByRange and GetByRangeV2 pass that flag on to GetPagedSql.
        /// </summary>
        private readonly IConfiguration configurationService;

        /// <summary>
        /// Exam API controller constructor.
        /// </summary>
        /// <param name="serviceContainer">Service container.</param>
        /// <param name="dbCxt">Database context.</param>
        /// <param name="notification">Notification service.</param>
        /// <param name="worklistService">Worklist service.</param>
        /// <param name="serverWorkspace">Server workspace.</param>
        public ExamApiController(IServiceContainer serviceContainer, IDbContext dbCxt,
            INotificationService notification, IExamService examService, IWorklistService worklistService, IServerWorkspace serverWorkspace,IExamBIService examBIService)
            : base(serviceContainer)
        {
            // The channel processor, patient service, device property service, configuration and
            // fibx handler come from serviceContainer, while the other dependencies are injected;
            // none of them is reassigned after construction.
            _processor = serviceContainer.Resolve<IChannelMessageProcessor>();
            _patientService = serviceContainer.Resolve<IPatientService>();
            _notification = notification;
            _examService = examService;
            _worklistService = worklistService;
            _dbContext = dbCxt;
            _serverWorkspace = serverWorkspace;
            _devicePropertyService = serviceContainer.Resolve<IDevicePropertyService>();
            this.examBIService = examBIService;
            this.configurationService= serviceContainer.Resolve<IConfiguration>();
            this._fibxFileHandler = serviceContainer.Resolve<IFibxFileHandler>();
        }


        /// <summary>
        /// Get not published count.
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> GetNotPublishedCount(ExamFilter filter)
        {
            try
            {
                // Both bounds are optional; a missing From or To leaves that side of the date
                // range open, because QueryNotPublishedCount adds a date condition only for a
                // bound that has a value.
                DateTime? from = filter.TimeRange.From?.ToUniversalTime();
                DateTime? to = filter.TimeRange.To?.ToUniversalTime();

                // The result's Key is the count of non-deleted unpublished exams in range, and its
                // Value the subset of those that also have a live score_calculation_record row; no
                // license check is made on this endpoint.
                var info = await QueryNotPublishedCount(from, to, filter.Devices, null, filter);

                return Json(info);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }


        /// <summary>
        /// 取代GetBasicExams分页
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Obsolete("2.1.2.9356版本没有实现分页，后面建议使用QueryExamWithScollerValueV2代替")]
        public async Task<IHttpActionResult> QueryExamWithScollerValue([FromUri] int pageSize,[FromUri] int pageIndex,ExamFilter filter)
        {
            try
            {
                // filter datetime range.
                DateTime? from = filter.TimeRange.From?.ToUniversalTime();
                DateTime? to = filter.TimeRange.To?.ToUniversalTime();

                // GetByRange pages in SQL, so pageSize and pageIndex are applied before the
                // license and device filters below, and a returned page can hold fewer than
                // pageSize exams.
                var data = await GetByRange(from, to, filter.Devices,pageSize,pageIndex,null,filter);

                var licenseInfo = GetLicense();

                // The license object is cast to FibroViewLiteLicense for each exam; if it is of
                // another type the cast yields null, CheckLicense rejects every row and the
                // response is an empty array.
                if (licenseInfo != null && licenseInfo.Status == Core.Licensing.LicenseStatus.Valid)
                {
                    return Json(
                        data.Where(i => CheckLicense(i.DeviceSerialNumber, licenseInfo.License as FibroViewLiteLicense)
                          && FilterByDevices(i.DeviceSerialNumber, filter.Devices)
                          ).ToArray());
                }
                else
                {
                    // A missing or invalid license still answers with a JSON object carrying a
                    // message rather than an error result, so clients have to inspect the body.
                    return Json(new
                    {
                        message = "no valid license"
                    });
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }
        /// <summary>
        /// 验证是否能查看该设备数据数据库
        /// </summary>
        /// <param name="deviceSerialNumber"></param>
        /// <param name="license"></param>
        /// <returns></returns>
        private bool CheckLicense(string deviceSerialNumber, FibroViewLiteLicense license)
        {
            // Returns false when there is no license or the exam has no serial number, so exams
            // without a DeviceSerialNumber are dropped by every caller of this check.
            if (license == null || string.IsNullOrEmpty(deviceSerialNumber))
            {
                return false;
            }
            // A non-empty VelmeTecDevices restricts access by a text containment test of the
            // serial in that string; with "SN100,SN200", serial "SN200" passes and "SN300" fails.
            // An empty or null list admits any serial.
            if (!string.IsNullOrEmpty(license?.VelmeTecDevices))
            {
                return license?.VelmeTecDevices?.Contains(deviceSerialNumber) ?? false;
            }
            return true;
        }

        /// <summary>
        /// An empty devices string means no device restriction; otherwise the serial must be
        /// contained in the comma-joined text, so devices "A1,B2" keeps serial "B2" and drops "C3".
        /// </summary>
        private  Boolean FilterByDevices(string deviceSerialNumber, string devices)
        {
            if (string.IsNullOrEmpty(devices))
            {
                return true;
            }
            else {
                return devices.Contains(deviceSerialNumber);
            }
        }

        /// <summary>
        /// 根据筛选条件过滤
        /// 2025.06.16弃用旧的api
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Obsolete("2.1.2.9356版本没有实现分页，后面建议使用GetExamByPageV2代替")]
        public async Task<IHttpActionResult> GetExamByPage(ExamFilter filter)
        {
            try
            {
                // filter datetime range.
                DateTime? from = filter.TimeRange.From?.ToUniversalTime();
                DateTime? to = filter.TimeRange.To?.ToUniversalTime();

                // GetExamsByRange returns every matching row without paging; filter.IsScore
                // selects either scored exams or unscored ones, never both together.
                var data = await GetExamsByRange(from, to, filter, filter.Devices);
                var licenseInfo = GetLicense();

                if (licenseInfo != null && licenseInfo.Status == Core.Licensing.LicenseStatus.Valid)
                {
                    // After the license and device filters the list is re-sorted by Date
                    // descending, whatever ordering filter.IsDesc asked the SQL for.
                    var examArray = data?.Where(i => CheckLicense(i.DeviceSerialNumber, licenseInfo.License as FibroViewLiteLicense)
                          && FilterByDevices(i.DeviceSerialNumber, filter.Devices)
                          ).OrderByDescending(x => x.Date).ToList();
                    return Json<List<Exam>>(examArray);
                }
                else
                {
                    return Json(new
                    {
                        message = "no valid license"
                    });
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }


        /// <summary>
        /// 分页接口
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> QueryExamWithScollerValueV2([FromUri] int pageSize, [FromUri] int pageIndex, ExamFilter filter)
        {
            try
            {
                // filter datetime range.
                DateTime? from = filter.TimeRange.From?.ToUniversalTime();
                // When To is missing, the upper bound is the last second of today in local time
                // converted to UTC; on a UTC+8 server, 23:59:59 local becomes 15:59:59 UTC.
                DateTime? to = filter.TimeRange.To?.ToUniversalTime() ?? DateTime.Today.AddDays(1).AddSeconds(-1).ToUniversalTime();

                // GetByRangeV2 returns a PaginationResponse whose totals come from the SQL count;
                // the filtering below replaces only Data, so those totals still include rows the
                // license hides.
                var data = await GetByRangeV2(from, to, filter.Devices, pageSize, pageIndex, null, filter);
                var licenseInfo = GetLicense();

                if (licenseInfo != null && licenseInfo.Status == Core.Licensing.LicenseStatus.Valid)
                {
                    if (data != null)
                    {
                        // Data becomes a deferred LINQ query that runs its license and device
                        // tests when Json serializes the response.
                        data.Data = data.Data.Where(i => CheckLicense(i.DeviceSerialNumber, licenseInfo.License as FibroViewLiteLicense) && FilterByDevices(i.DeviceSerialNumber, filter.Devices));
                    }

                    return Json(data);
                }
                else
                {
                    return Json(new { message = "no valid license" });
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
           
        }

        /// <summary>
        /// 根据筛选条件过滤
        /// 2025.06.16
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> GetExamByPageV2(ExamFilter filter)
        {
            try
            {
                if (filter == null)
                {
                    return BadRequest("过滤条件为空");
                }

                // filter datetime range.
                DateTime? from = filter.TimeRange.From?.ToUniversalTime();
                // A missing To defaults to the current UTC instant, whereas
                // QueryExamWithScollerValueV2 defaults to the end of today.
                DateTime? to = filter.TimeRange.To?.ToUniversalTime() ?? DateTime.UtcNow;

                // Key is the SQL total before license filtering, and Value is one page chosen by
                // filter.PageIndex and filter.PageSize; Value is null when the total is zero.
                var data = await GetExamsByRangeV2(from, to, filter, filter.Devices);

                var examData = data.Value;

                var licenseInfo = GetLicense();
                if (licenseInfo != null && licenseInfo.Status == Core.Licensing.LicenseStatus.Valid)
                {
                    if (examData != null)
                    {
                        examData = examData.Where(i => CheckLicense(i.DeviceSerialNumber, licenseInfo.License as FibroViewLiteLicense) && FilterByDevices(i.DeviceSerialNumber, filter.Devices));
                    }

                    // The page is re-sorted here by Date descending regardless of OrderField and
                    // IsDesc, and a null Value stays null in the KeyValue returned.
                    var examArray = examData?.OrderByDescending(x => x.Date).ToList();

                    return Json(new KeyValue<int, IEnumerable<Exam>>(data.Key, examArray));
                }
                else
                {
                    return Json(new { message = "no valid license" });
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }


        /// <summary>
        /// 根据设备和时间范围查询
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Query(HttpRequestMessage request, [FromUri] bool details = false, [FromUri] string devices = null)
        {
            try
            {
                // The license is checked before the body is read, so an unlicensed call never
                // parses the query expression.
                var licenseInfo = GetLicense();
                if (licenseInfo == null || licenseInfo.Status != Core.Licensing.LicenseStatus.Valid)
                {
                    return Json(new
                    {
                        message = "no valid license"
                    });
                }

                string json = await request.Content.ReadAsStringAsync().ConfigureAwait(false);

                // The raw JSON body is turned into an Exam predicate by GetExpression and run
                // through the repository rather than as SQL text.
                var e = GetExpression<Exam>(json);

                IEnumerable<Exam> exams = null;

                // With details=true each exam is loaded with its Patient and Worklist navigation
                // properties; otherwise only the exam itself is loaded.
                if (details)
                {
                    exams = (await _dbContext.ExamRepo.FindAllAsync<Patient, Worklist>(e,
                        s => s.Patient,
                        s => s.Worklist, null).ConfigureAwait(false)).ToList();
                }
                else
                {
                    exams = (await _dbContext.ExamRepo.FindAllAsync(e, null).ConfigureAwait(false)).ToList();
                }

                // Device filtering uses the devices query-string parameter, not the body; a null
                // value keeps every licensed exam.
                exams = exams.Where(i => CheckLicense(i.DeviceSerialNumber, licenseInfo.License as FibroViewLiteLicense) && FilterByDevices(i.DeviceSerialNumber, devices)).ToList();

                _log.Debug($"ExamApi Query {e} [{exams?.Count()} exams found]");

                return Ok(exams);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> Search(ExamFilter filter)
        {
            try
            {
                var licenseInfo = GetLicense();
                if (licenseInfo != null && licenseInfo.Status == Core.Licensing.LicenseStatus.Valid)
                {
                    // Two WHERE texts grow side by side: sqlNameWhere for exact matches and
                    // sqlWhereCommandOne for LIKE matches used as a fallback. Code and ExamUID
                    // must be appended before the name step, because that step copies the text
                    // built so far into a UNION branch.
                    string sqlCommand = "select * from exam";
                    string sqlWhereCommandOne=" where isdeleted is null";
                    string sqlWhereCommandDouble=string.Empty;

                    string sqlNameWhere = sqlWhereCommandOne;
                    string sqlCommandCode = string.Empty;
                    if (!string.IsNullOrEmpty(filter.Code))
                    {
                        filter.Code = filter.Code.Trim();
                        sqlNameWhere += " and Code=@Code";
                        sqlWhereCommandOne += " and Code like @CodeLike";
                    }
                    if (!string.IsNullOrEmpty(filter.ExamUID))
                    {
                        filter.ExamUID = filter.ExamUID.Trim();
                        sqlNameWhere += " and ExamUID = @ExamUID";
                        sqlWhereCommandOne += " and ExamUID = @ExamUID";
                    }
                    // A name matches FirstName or LastName through a UNION of two selects sharing
                    // the other conditions. With Code "A1" and Name "Li" the exact query becomes:
                    // select * from exam where isdeleted is null and Code=@Code and
                    // FirstName=@Name UNION the same select with LastName = @Name.
                    if (!string.IsNullOrEmpty(filter.Name))
                    {
                        filter.Name = filter.Name.Trim();
                        sqlCommandCode = $"  UNION {sqlCommand}{sqlNameWhere} and LastName = @Name";
                        sqlNameWhere += " and FirstName=@Name";
                        sqlWhereCommandDouble = $" UNION {sqlCommand}{sqlWhereCommandOne} and LastName like @NameLike";
                        sqlWhereCommandOne += " and FirstName like @NameLike";
                    }
                    // All user values travel as Dapper parameters; the Like variants wrap the
                    // value in % for substring matching, and an absent Code or Name yields an
                    // unused "%%" value.
                    var parameters = new
                    {
                        filter.Code,
                        filter.ExamUID,
                        filter.Name,
                        CodeLike = "%" + filter.Code + "%",
                        NameLike = "%" + filter.Name + "%"
                    };
                    IEnumerable<Exam> exams = null;
                    // With no Code, ExamUID or Name, the exact query returns every exam whose
                    // isdeleted is null.
                    string finalSql = sqlCommand + sqlNameWhere + sqlCommandCode;
                    exams = await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(finalSql, parameters);
                    // The LIKE query runs only when the exact query finds nothing, so any exact
                    // hit hides looser matches.
                    if (exams == null || exams.Count() <= 0)
                    {
                        finalSql = sqlCommand + sqlWhereCommandOne + sqlWhereCommandDouble;
                        exams = await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(finalSql, parameters);
                    }

                    // Only the device filter is applied to the rows here; the license gates the
                    // call as a whole.
                    if(!string.IsNullOrEmpty(filter.Devices))
                    {
                        exams=exams?.Where(i => FilterByDevices(i.DeviceSerialNumber, filter.Devices)).ToList();
                    }
                    _log.Debug($"ExamApi Query {filter} [{exams?.Count()} exams found]");
                    return Json(exams);
                }
                else
                {
                    // Without a valid license the body is an object with success false, a
                    // different shape from the message object used by the other endpoints.
                    return Json(new
                    {
                        success = false
                    });
                }

            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> FussyQuery(string name,string code)
        {
            try
            {
                var licenseInfo = GetLicense();
                if (licenseInfo != null && licenseInfo.Status == Core.Licensing.LicenseStatus.Valid)
                {
                    var names = new List<string>();

                    // The trimmed whole name is kept alongside its space- and comma-separated
                    // parts, so "Li, Wei" yields "Li, Wei", "Li" and "Wei"; Distinct below drops
                    // repeats, such as a one-word name added twice.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name.Trim());

                        foreach (var l in name.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            names.Add(l);
                        }
                    }

                    // A blank code leaves criteria as NoneCriteria, and only a non-blank code
                    // becomes a MatchCriteria on the Code column.
                    ISqlCriteria criteria = new NoneCriteria();
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        criteria = new MatchCriteria("Code", code.Trim(), MatchType.SpecialValue);
                    }

                    ISqlCriteria nameCriteria = new NoneCriteria();

                    // Each distinct name is OR-chained against both FirstName and LastName, and
                    // the resulting chain is then AND-ed with the code criteria.
                    foreach (var n in names.Distinct())
                    {
                        nameCriteria = SearchCriteria.OrMatch(nameCriteria, "FirstName", n, MatchType.SpecialValue);
                        nameCriteria = SearchCriteria.OrMatch(nameCriteria, "LastName", n, MatchType.SpecialValue);
                    }
                    ISqlCriteria fussyKeys = new AndCriteria(new ISqlCriteria[] { criteria, nameCriteria });

                    // The criteria's SQL text follows EXAM in an inner select, and the outer query
                    // removes deleted rows, treating both null and 0 in isdeleted as not deleted.
                    string fussyCommand = $"SELECT * FROM (SELECT * FROM EXAM {fussyKeys.GetFullSql()}) fe WHERE (fe.isdeleted IS NULL OR fe.isdeleted = 0)";


                    IEnumerable<Exam> exams = await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(fussyCommand);

                    // If no exam columns match, the same criteria are applied to
                    // fsconnect_patient, and the exams of the matching patient ids are returned
                    // instead.
                    if (exams == null || exams.Count()<=0)
                    {
                        string patientCommand = $"SELECT id FROM fsconnect_patient {fussyKeys.GetFullSql()}";
                        string examCommand = $"SELECT * FROM EXAM where PatientId in ({patientCommand}) and (isdeleted IS NULL OR isdeleted = 0)";
                        exams = await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(examCommand);
                    }

                    // Each exam then receives its Patient and Worklist through one service call
                    // apiece, the same steps FetchPatientAndWorklist performs.
                    foreach (var item in exams)
                    {
                        if (!string.IsNullOrEmpty(item.PatientId))
                        {
                            var patients = await _patientService.QueryById(item.PatientId);
                            item.Patient = patients.FirstOrDefault();
                        }

                        if (!string.IsNullOrEmpty(item.WorklistUid))
                        {
                            var worklist = await _worklistService.GetById(item.WorklistUid);
                            item.Worklist = worklist;
                        }
                    }

                    _log.Debug($"ExamApi FussyQuery {exams?.Count()} exams found: [{fussyCommand} (name={name}, code={code})]");

                    // Only the license check filters these rows; this endpoint takes no device
                    // list.
                    return Json(exams?.Where(i => CheckLicense(i.DeviceSerialNumber, licenseInfo.License as FibroViewLiteLicense)).ToArray());
                }
                else
                {
                    return Json(new
                    {
                        message = "no valid license"
                    });
                }

            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 执行业务上的更新动作
        /// 保存规修改提示等操作
        /// </summary>
        /// <param name="tuple"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Update([FromBody] Tuple<Exam, string> tuple)
        {
            try
            {
                // Delegates to IExamService.UpdateQuery and reports only whether a non-null exam
                // came back, whereas the UpdateQuery endpoint below returns the stored exam
                // itself.
                var exam = await _examService.UpdateQuery(new Tuple<Exam, string>(tuple.Item1, tuple.Item2));
                return Json(exam != null);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 执行Exam字段的修改
        /// </summary>
        /// <param name="tuple"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateQuery([FromBody] Tuple<Exam, string> tuple)
        {
            try
            {
                Exam exam = tuple.Item1;
                string session = tuple.Item2;

                if(exam == null)
                    return BadRequest();

                _log.Debug($"ExamApi Update [{exam}]");
                // CheckExam runs before any conversion or write; a false Key returns its Value as
                // the error and nothing is saved.
                var checkResult=await examBIService.CheckExam(exam);
                if (checkResult.Key==false)
                    return Error(checkResult.Value);

                // Each non-null date is converted to UTC before saving; ToUniversalTime leaves a
                // Utc-kind value unchanged but shifts Local or Unspecified values by the server's
                // offset.
                if (exam.Date != null)
                {

                    exam.Date = ((DateTime)exam.Date).ToUniversalTime();
                }
                if (exam.ProbeCalibrationDate != null)
                {
                    exam.ProbeCalibrationDate = ((DateTime)exam.ProbeCalibrationDate).ToUniversalTime();
                }

                if (exam.FastDate != null)
                {

                    exam.FastDate = ((DateTime)exam.FastDate).ToUniversalTime();
                }

                if (exam.AstDate != null)
                {

                    exam.AstDate = ((DateTime)exam.AstDate).ToUniversalTime();
                }
                // resultExam starts as an empty Exam, so a failed update still returns an object
                // rather than null.
                var resultExam = new Exam();
                // Timestamp is built from the current UTC time formatted as yyyy-MM-dd
                // HH:mm:ss.fff and parsed back by DateTimeExtensions.ToDateTime, so it carries at
                // most millisecond digits.
                exam.Timestamp =DateTimeExtensions.ToDateTime(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                //保存更新后续有通知
                bool response = await _dbContext.ExamRepo.Connection.UpdateAsync(exam);
                // UpdateAsync is the Dapper.Contrib update keyed on the Exam key property; only on
                // success is the change broadcast with the caller's session id, and the Notify
                // task is handed to Forget instead of being awaited.
                if (response)
                {
                    resultExam = exam;
                    _notification.Notify(new ExamChange()
                    {
                        Exam = exam,
                        SessionID = session,
                        Type = ExamChange.ExamChangeType.Update
                    }).Forget(_log);
                }
                _log.Debug($"ExamApi Updated [{response}]");
                return Json(resultExam);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        /// <summary>
        /// update report comment.
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateComment([FromBody] Tuple<Exam, string> tuple)
        {
            try
            {
                // The Exam and session id are passed on as a value tuple, and the service's
                // boolean is returned unchanged.
                bool response = await _examService.UpdateComment(tuple.ToValueTuple());
                return Json(response);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 判断能否发布报告
        /// </summary>
        /// <param name="tuple">Exam:考察;string:sessionID</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> CanPublishReport([FromBody] Tuple<Exam, string> tuple)
        {
            try
            {

                // The decision rests entirely with IExamService.CanPublishReport; failures are
                // logged and then returned through Error.
                bool result = await _examService.CanPublishReport(new Tuple<Exam, string>(tuple.Item1, tuple.Item2));

                return Json(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }

        /// <summary>
        /// 分配检查到病人
        /// </summary>
        /// <param name="examuid"></param>
        /// <param name="patientid"></param>
        /// <param name="tuple"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> AssignPatient(string examuid, int patientid, [FromBody] Tuple<UserInfo, string> tuple)
        {
            try
            {
                // examuid and patientid come from the URI, and the user and session come from the
                // body; the service's boolean is returned through Ok rather than Json.
                bool response = await _examService.AssignToPatient(examuid, patientid, tuple.ToValueTuple());
                return Ok(response);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 创建检查
        /// </summary>
        /// <param name="tuple">Exam:需要创建的检查;string:sessionID</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Create([FromBody] Tuple<Exam, string> tuple)
        {
            try
            {
                Exam exam = tuple.Item1;
                string session = tuple.Item2;

                if (exam == null)
                {
                    return Json(false);
                }

                _log.Debug($"ExamApi Create [{exam}]");

                // The ExamUID is captured before CreateExam so the stored exam can be reloaded by
                // it afterwards.
                var id = exam.ExamUID;
                //意外原因第二次打开的时候变成了Download的tiamstamp所以这里需要设置
                exam.Timestamp = DateTime.UtcNow;
                // A null result from CreateExam means nothing was created; that null becomes the
                // JSON body, and no notification or command is sent.
                var result=await _examService.CreateExam(exam);
                if (result != null)
                {
                    // The exam is reloaded with Patient and Worklist so the notification and the
                    // response carry the stored row; SingleOrDefault throws if two exams share the
                    // UID, which ends in the catch below.
                    var tExam = (await _dbContext.ExamRepo.FindAllAsync<Patient, Worklist>(e => e.ExamUID == id, e => e.Patient, e => e.Worklist)).SingleOrDefault();

                    _notification.Notify(new ExamChange()
                    {
                        Exam = tExam,
                        SessionID = session,
                        Type = ExamChange.ExamChangeType.Create
                    }).Forget(_log);

                    // A CreateExamRecord command carrying the ExamUID is serialized and sent
                    // through the channel processor, keyed by the command type name.
                    var command = new FsConnectCommand() { CommandName = CommandType.CreateExamRecord.ToString(), ExamUid = exam.ExamUID, Type = CommandType.CreateExamRecord };
                    //回传RIS
                    await _processor.Process(command.Type.ToString(),
                          JsonHelper.SerializeObject(command));

                    // License.Version holds JSON that is parsed as a LicensePayload; only in
                    // Fentavel mode is the reloaded exam posted with "CREATED" through the
                    // LHMHttpClientService resolved from the container.
                    var license = GetLicense().License as FibroViewLiteLicense;
                    if (license != null)
                    {
                        var licenseinfo = JsonConvert.DeserializeObject<LicensePayload>(license?.Version);
                        if (licenseinfo?.LicenseMode == LicenseModeEnum.Fentavel)
                        {

                            await _container.Resolve<LHMHttpClientService>().PostReportAsync(tExam, "CREATED");
                        }
                    }

                    return Json(tExam);
                }
                else
                {
                    _log.Debug($"ExamApi Created [{exam}]");
                    return Json(result);
                }
            }
            catch (Exception ex)
            {
                // The failure log names the submitted exam, while the exception itself goes to
                // Error.
                _log.Error($"Error During ExamApi Create [{tuple.Item1}]");
                return Error(ex);
            }
            
        }

        /// <summary>
        /// 删除检查
        /// </summary>
        /// <param name="id">检查UID</param>
        /// <param name="extendProperty">扩展属性</param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<IHttpActionResult> Delete(string id, ExtendProperty extendProperty)
        {
            try
            {
                _log.Debug("ExamApi Delete [" + id + "]");

                // Both soft deletes run in one ReadCommitted transaction on the transaction's
                // connection, which the second using disposes when the block ends.
                using (var transaction = _dbContext.BeginTransaction(IsolationLevel.ReadCommitted))
                using (transaction.Connection)
                {
                    try
                    {
                        //删除检查
                        int response = await transaction.Connection.ExecuteAsync("update exam set isdeleted=1 where examuid=@id", new { id }, transaction);
                        //删除对应关系
                        string relationCommon = "";
                        //报表关系 
                        relationCommon += "update fsconnect_report set isdeleted=1 where ExamId=@id;";
                        // Reports linked to the exam are soft-deleted in the same transaction,
                        // keyed by ExamId equal to the exam UID.
                        await transaction.Connection.ExecuteAsync(relationCommon, new { id }, transaction);

                        // The commit comes before the notification and the command, so those
                        // follow only a committed delete; any exception inside the block triggers
                        // Rollback and is rethrown to the outer catch.
                        transaction.Commit();

                        // response is the number of exam rows marked deleted; zero, as for an
                        // unknown UID, skips the notification and the command, but the call still
                        // returns true.
                        if (response > 0)
                        {
                            // The exam is read after the commit so the notification can carry its
                            // InstitutionId; a null result flows through as null fields.
                            var exam=await _examService.GetById(id);
                            _notification.Notify(new ExamChange()
                            {
                                InstitutionId = exam?.InstitutionId,
                                Exam = exam,
                                Type = ExamChange.ExamChangeType.Delete
                            }).Forget(_log);

                            // extendProperty from the request goes into the command constructor,
                            // so it travels with the DeleteExamRecord message.
                            var command = new FsConnectCommand(extendProperty) { CommandName = CommandType.DeleteExamRecord.ToString(), ExamUid = id, Type = CommandType.DeleteExamRecord };
                            await _processor.Process(command.Type.ToString(),
                                  JsonHelper.SerializeObject(command));
                        }
                        _log.Debug("ExamApi Deleted [" + id + "]");

                        return Json(true);
                    }
                    catch (Exception)
                    {

                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }



        /// <summary>
        /// delete exam by id
        /// </summary>
        /// <param name="userMessageData"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> DeleteModel([FromBody] ExtendMessageData<Exam> userMessageData)
        {
            try
            {
                var exam = userMessageData?.MessgaeData;
                var userInfo = userMessageData?.UserInfo;
                string id = exam?.ExamUID;
                // The exam, its UID, the acting user and the extra properties all come from the
                // posted envelope rather than from the URI.
                var extendProperty = userMessageData.ExtendAdditional;

                _log.Debug("ExamApi Delete [" + id + "]");

                // CheckExam gates the delete as it does in UpdateQuery; a false Key returns before
                // any transaction starts.
                var checkResult = await examBIService.CheckExam(exam);
                if (checkResult.Key == false)
                    return Error(checkResult.Value);

                using (var transaction = _dbContext.BeginTransaction(IsolationLevel.ReadCommitted))
                using (transaction.Connection)
                {
                    try
                    {
                        //删除检查
                        string updateTimeStr = $"isdeleted=1,Timestamp='{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}',OperatingUser=@operatingUser";
                        // The Timestamp is formatted into the SQL text to the second, while the
                        // user name goes in as a parameter and is stored in OperatingUser.
                        int response = await transaction.Connection.ExecuteAsync($"update exam set {updateTimeStr} where examuid=@id", new { id, operatingUser = userInfo?.UserName }, transaction);
                        //删除对应关系
                        string relationCommon = "";
                        //报表关系 
                        relationCommon += "update fsconnect_report set isdeleted=1 where ExamId=@id;";
                        await transaction.Connection.ExecuteAsync(relationCommon, new { id }, transaction);

                        transaction.Commit();

                        if (response > 0)
                        {
                            // The notification carries the posted exam object, not a reloaded row,
                            // and the command also takes WorklistId and PatientUid from it.
                            _notification.Notify(new ExamChange()
                            {
                                Exam = exam,
                                Type = ExamChange.ExamChangeType.Delete
                            }).Forget(_log);

                            var command = new FsConnectCommand(extendProperty) { CommandName = CommandType.DeleteExamRecord.ToString(), ExamUid = id, Type = CommandType.DeleteExamRecord, WorklistId = exam?.WorklistUid, PatientUid = exam?.PatientId };
                            await _processor.Process(command.Type.ToString(),
                                  JsonHelper.SerializeObject(command));
                        }
                        _log.Debug("ExamApi Deleted [" + id + "]");

                        return Json(true);
                    }
                    catch (Exception)
                    {

                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 根据UID列表获取检查 (route exambyids; the client posts the uids)
        /// </summary>
        /// <param name="ids">uids</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> GetByIds([FromBody] IEnumerable<string> ids)
        {
            try
            {
                // A missing body becomes an empty sequence before it reaches the service, so the
                // service never receives null.
                var rst = await _examService.GetByIds(ids ?? Enumerable.Empty<string>());
                _log.Debug($"ExamApi GetByIds [{rst?.Count()} exams found]");
                return Json(rst);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 根据UID获取检查
        /// </summary>
        /// <param name="id">uid</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetById(string id)
        {
            try
            {
                _log.Debug("ExamApi GetById [" + id + "]");

                // A null or empty id skips the lookup and answers with the text "[]" serialized as
                // JSON.
                if (!string.IsNullOrEmpty(id))
                {
                    // QueryByExamUid yields a collection, so the response is a list even for a
                    // single UID.
                    var rst = await _examService.QueryByExamUid(id);

                    _log.Debug($"ExamApi GetById [{rst?.Count()} exams found]");
                    return Json(rst);
                }
                else
                {
                    _log.Debug("ExamApi GetById [id is empty]");
                    return Json("[]");
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }

        }
        /// <summary>
        /// 根据病人ID获取检查
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetByPatientCode(string code)
        {
            try
            {
                var exam= await _examService.GetByPatientCode(code);
                return Ok(exam);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 根据病人Id获取所有检查
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetHistoricalExamsByPatient(string id)
        {
            try
            {
                _log.Debug("ExamApi GetHistoricalExamsByPatient ID [" + id + "]");
                // The history is fetched with the patient id string exactly as received.
                var examList = await _examService.GetHistoricalExamsByPatient(id);
                return Ok(examList);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 根据病人ID获取检查
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetByPatient(int id)
        {
            try
            {
                // The patient id is an integer here, while GetByPatientCode takes a code string.
                var exam= await _examService.GetByPatient(id);

                return Json(exam);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        /// <summary>
        /// Get latest ByPatient
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetLastByPatient(int id)
        {
            try
            {
                // Which exam counts as the latest for the integer patient id is decided by
                // IExamService.GetLastByPatient.
                var exam = await _examService.GetLastByPatient(id);

                return Json(exam);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 根据ID获取病人的所有检查信息
        /// </summary>
        /// <param name="id">病人id</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetByStudy(int id)
        {
            try
            {
                _log.Debug($"ExamApi GetByStudy [{id}]");

                _dbContext.SubjectRepo.FindAllAsync(subject => subject.StudyID == id, null);

                // Exams are matched on PatientId equal to the text of id, and only rows whose
                // IsDeleted is null are returned.
                var exams = await _dbContext.ExamRepo.FindAllAsync(exam => exam.PatientId == id.ToString()&&exam.IsDeleted==null, null);

                _log.Debug($"ExamApi GetByStudy [{id}][{exams?.Count()} exams found]");
                return Json(exams);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        /// <summary>
        ///根据设备和时间获取检查
        /// </summary>
        /// <param name="sn">设备序列号</param>
        /// <param name="from">时间</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetByDevice(string sn, [FromUri] DateTime? from)
        {
            try
            {
                _log.Debug("ExamApi GetByDevice [" + sn + "]");

                // A missing from becomes DateTime.MinValue, so every exam of the device passes the
                // Timestamp test.
                if (from == null)
                {
                    from = DateTime.MinValue;
                }

                // The filter compares Timestamp, which Create and UpdateQuery set to the current
                // UTC time, rather than the exam Date, and keeps rows strictly after from.
                var exams = await _dbContext.ExamRepo.FindAllAsync(exam => exam.DeviceSerialNumber == sn && exam.Timestamp > from, null);

                _log.Debug($"ExamApi GetByDevice [{sn}][{exams?.Count()} exams found]");
                return Json(exams);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// 获取全部检查
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetAll(bool details = false)
        {
            try
            {
                _log.Debug("ExamApi GetAll");

                // Every exam with a non-null ExamUID is returned with Patient and Worklist;
                // IsDeleted is not tested, so soft-deleted exams are included.
                var exams = await _dbContext.ExamRepo.FindAllAsync
                <Patient, Worklist>
                (e => e.ExamUID != null, e => e.Patient, e => e.Worklist, null);

                    _log.Debug($"ExamApi GetAll [{exams?.Count()} exams found]");
                    return Json(exams);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        
        [HttpPut]
        [HttpPost]
        public async Task<IHttpActionResult> UploadExamFile(string filename)
        {
            try
            {
                // The target must resolve inside MonitoringRoot, compared case-insensitively. The
                // root gets a trailing separator before the prefix test so that a sibling folder
                // such as data2 cannot pass for root data, and GetFullPath collapses ".."
                // segments, so a name climbing out of the root is refused.
                string root = Path.GetFullPath(_serverWorkspace.MonitoringRoot.FullName);
                string rootPrefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
                string path = Path.GetFullPath(Path.Combine(root, filename));
                if (!path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest("invalid file name");
                }

                // The request body is copied in 8 KB blocks, and FileMode.Create replaces any
                // existing file of that name; the final Read returns 0, and its zero-length Write
                // has no effect before the loop ends.
                using (Stream content = await Request.Content.ReadAsStreamAsync())
                {
                    byte[] buffer = new byte[8192];
                    int read;
                    using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        do
                        {
                            read = content.Read(buffer, 0, buffer.Length);
                            fileStream.Write(buffer, 0, read);

                        } while (read > 0);
                    }
                }

                return Json(true);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> UploadFibxChunk(HttpRequestMessage request)
        {
            // chunk is declared outside the try so the catch can include it in the error result;
            // if the body fails to deserialize it is still null there.
            FibxChunck chunk = null;
            try
            {
                var body = await request.Content.ReadAsStringAsync();
                chunk = JsonConvert.DeserializeObject<FibxChunck>(body);
                // Only the first chunk (Order 0) checks whether the file already exists; if it
                // does, cached state for that name is cleaned and Complete is returned without
                // storing the chunk.
                if (chunk.Order == 0)
                {
                    _log.Info("fibx file chunk upload: file=>" + chunk.FileName + ", check file exists ");

                    if (_fibxFileHandler.CheckFileExists(chunk.FileName))
                    {
                        _log.Info("fibx file chunk upload: file=>" + chunk.FileName + ", file exists, return complete directly and remove from cache.");
                        _fibxFileHandler.Clean(chunk.FileName);
                        return Json(UploadResult.Complete(chunk));
                    }
                }
                _log.Info($"fibx file chunk upload: file=>{chunk.FileName}, order=>{chunk.Order}, total=>{chunk.Total} ");

                // AddChunck stores the chunk and returns an UploadResult whose order, total,
                // success and completion fields are logged and sent back.
                var result = await _fibxFileHandler.AddChunck(chunk);

                _log.Info($"fibx file chunk upload result: file=>{chunk.FileName}, order=>{result.Order}, total=>{result.Total}, success=>{result.IsUploadSuccess}, complete=>{result.IsUploadCompleted} error=>{result.Error} ");

                return Json(result);

            }
            catch (Exception ex)
            {
                // Failures come back as a JSON UploadResult carrying the message rather than
                // through Error, so the client reads a single shape for success and failure.
                return Json(UploadResult.FromError(ex.Message, chunk));
            }
        }

        /// <summary>
        /// 关联Exam，  根据Worklist  和病人信息 。
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> VelmeTecExamPatientTies(HttpRequestMessage request)
        {
            try
            {
                var body = await request.Content.ReadAsStringAsync();
                _log.Info("[Box]: VelmeTec Connect reception message: " + body + " ");
                // A body that deserializes to null is rejected, with the raw JSON included in the
                // error text.
                var boxExam = JsonConvert.DeserializeObject<BOXExam>(body);

                if(boxExam == null)
                {
                    return Error(" [Box]:request message is not valid. request json:"+body);
                }


                #region Exam 创建
                // Date and Timestamp fall back to the current time in UTC when ExamDate is absent;
                // ESUID is the text of ExamUid and is the key used below to find an existing exam.
                Exam exam = new Exam
                {
                    ExamUID = boxExam.ExamUid,
                    Date = boxExam.ExamDate?.ToUniversalTime() ?? System.DateTime.Now.ToUniversalTime(),
                    Operator = boxExam.Operator?.LastName + boxExam.Operator?.FirstName,
                    ReferringPhysician = boxExam.ReferringPhysician,
                    Height = boxExam.Height,
                    Weight = boxExam.Weight,
                    ESUID = boxExam.ExamUid.ToString(),
                    Comments = boxExam.Comment,
                    ExamPPEUID = boxExam.ExamPPEUID,
                    ExamType = ExamMapping.GetExamType(boxExam.ExamType),
                    Timestamp = boxExam.ExamDate?.ToUniversalTime() ?? System.DateTime.Now.ToUniversalTime()
                };

                // The concatenated name above survives only when Operator is null, in which case
                // both parts are null and the result is an empty string; otherwise UserName
                // replaces it.
                if (boxExam.Operator != null)
                {
                    exam.Operator = boxExam.Operator.UserName;
                }

                #endregion

                #region 绑定Worklist

                _log.Info("[BOX] box call back worklistUid is " + boxExam.WorklistUid);
                // With a WorklistUid the exam is linked to it even if no worklist row is found; a
                // found worklist is marked Completed and saved before its fields are copied onto
                // the exam.
                if (!string.IsNullOrEmpty(boxExam.WorklistUid))
                {
                    _log.Info($"[BOX] - start binding worklist");

                    exam.WorklistUid = boxExam.WorklistUid;

                    var worklist = await _worklistService.GetById(boxExam.WorklistUid);
                    if (worklist != null)
                    {
                        worklist.Status = WorklistStatus.Completed;
                        await _worklistService.Update(worklist);

                        exam.Worklist = worklist;
                        // Patient numbers, bed and department come from the worklist;
                        // ApplyDeptName fills ApplyDept, ExamDept and ReferringPhysician,
                        // replacing the box's ReferringPhysician.
                        exam.OutPatientCode = worklist.OutPatientNo;
                        exam.InPatientCode = worklist.InPatientNo;
                        exam.BedCode = worklist.BedNo;
                        exam.ApplyDept = worklist.ApplyDeptName;
                        exam.ExamDept = worklist.ApplyDeptName;
                        exam.Indication = worklist.Indication;
                        exam.ReferringPhysician = worklist.ApplyDeptName;
                    }

                    // This success message is logged whether or not the worklist row was found.
                    _log.Info("[BOX]: box exam 绑定worklist成功.");
                }
                else
                {
                    _log.Info("[BOX] 绑定Worklist 失败 . ");
                }



                #endregion

                #region  本地查询 -创建-并关联-检查

                if (boxExam.Patient != null) //box不一定创建与比对病人， 如果有病人，尝试查询病人。
                {
                    _log.Info($" [Box]:box patient  existed.");
                    //通过DsPatientUID 查询本地数据库，如果存在病人直接使用，不存在创建并返回。
                    var patients = await _patientService.QueryByDsPatientUid(boxExam.Patient.UID);

                    // An existing local patient, matched by DsPatientUid, supplies Height, Weight
                    // and Code to the exam, overriding the values from the box message.
                    if (patients != null && patients.Any())
                    {
                        _log.Info($"[BOX]数据库中存在Patient， 开始更新patient");
                        var patient = patients.FirstOrDefault();

                        exam.Patient = patient;
                        exam.PatientId = patient.ID.ToString();
                        exam.Height = patient.Height;
                        exam.Weight = patient.Weight;
                        exam.Code = patient.Code;

                        //更新Box的病人信息
                        if (await _patientService.Update(patient))
                        {
                            _log.Info($"[Box]:box patient  has been updated successfully");

                        }
                    }
                    else
                    {
                        _log.Info($"[BOX]数据库中不存在Patient， 开始创建patient");
                        var boxPatient = boxExam.Patient;
                        // The new patient is built from the box patient: Active is true only for
                        // the value 1, Ts uses UpdateTime with CreateTime as fallback, and Height
                        // and Weight come from the exam message.
                        Patient newPatient = new Patient
                        {
                            Active = boxPatient.Active == 1 ? true : false,
                            DsPatientUid = boxPatient.UID,
                            Ts = boxPatient.UpdateTime ?? boxPatient.CreateTime,
                            FirstName = boxPatient.FirstName,
                            LastName = boxPatient.LastName,
                            Code = boxPatient.Code,
                            DateOfBirth = boxPatient.BirthDate,
                            Gender = boxPatient.Gender,
                            Height = boxExam.Height,
                            Weight = boxExam.Weight

                        };
                        //Create Patient
                        var patientData = await _patientService.Create(newPatient);
                        // If creation returns null, the exam is saved without a patient link.
                        if (patientData != null)
                        {
                            exam.Patient = patientData;
                            exam.PatientId = patientData.ID.ToString();
                            _log.Info("[BOX] patient created successfuly");
                        }
                    }


                }

                // The assembled exam is serialized only for the log line below.
                var requestjson = JsonConvert.SerializeObject(exam);


                _log.Info("[BOX] exam data :" + requestjson);

                string sql = "select * from exam where ESUID=@ESUID";
                // Whether an exam with the same ESUID already exists decides between updating it
                // and inserting a new one.
                var result = await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(sql, new { exam.ESUID });

                //通过examuid查询本地数据库。
                if (result != null && result.Any())
                {
                    // Only date, operator, physician, height, weight, ESUID and comments are
                    // copied onto the stored row; the patient and worklist links set above are not
                    // written in this branch.
                    var model = result.FirstOrDefault();

                    model.Date = exam.Date;
                    model.Operator = exam.Operator;
                    model.ReferringPhysician = exam.ReferringPhysician;
                    model.Height = exam.Height;
                    model.Weight = exam.Weight;
                    model.ESUID = exam.ESUID;
                    model.Comments = exam.Comments;

                    // InstitutionId is copied back so that the notification, which sends the
                    // in-memory exam, carries the stored institution.
                    exam.InstitutionId = model.InstitutionId;

                    var up = await _dbContext.ExamRepo.Connection.UpdateAsync(model);

                    if (up)
                    {
                        _log.Info("[BOX]  VelmeTecExamPatientTies success  update exam");
                        // An update of an existing exam is still announced as a Create change from
                        // the VelmeTecBox device type, with no session id.
                        _notification.Notify(new ExamChange()
                        {
                            Exam = exam,
                            DeviceType = ExamChange.DeviceTypeEnum.VelmeTecBox,
                            SessionID = null,
                            Type = ExamChange.ExamChangeType.Create
                        }).Forget(_log);

                        var command = new FsConnectCommand() { CommandName = CommandType.CreateExamRecord.ToString(), ExamUid = exam.ExamUID, Type = CommandType.CreateExamRecord };
                        await _processor.Process(command.Type.ToString(),
                              JsonHelper.SerializeObject(command));
                    }
                    else
                    {
                        _log.Info("[BOX] VelmeTecExamPatientTies faild  update exam");
                    }

                    // The update branch returns here, so the insert below runs only when no exam
                    // has this ESUID.
                    return Json(up);
                }

                // A new exam is inserted through the repository; on success a CreateExamRecord
                // command is sent, but this branch raises no ExamChange notification.
                bool data = await _dbContext.ExamRepo.InsertAsync(exam);
                if (data)
                {
                    _log.Info("[Box]: box exam has been inserted successfully.");

                    var command = new FsConnectCommand() { CommandName = CommandType.CreateExamRecord.ToString(), ExamUid = exam.ExamUID, Type = CommandType.CreateExamRecord };
                    //回传RIS
                    await _processor.Process(command.Type.ToString(),
                          JsonHelper.SerializeObject(command));
                }
                else
                {
                    _log.Info("[Box]:update exam faild");
                }
                return Json(data);

                #endregion
            }
            catch (Exception ex)
            {
                // Only the exception message is passed to Error here.
                return Error(ex.Message);
            }
        }



        /// <summary>
        /// 接收Box回复-发生变更
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> BoxExamNotification([FromBody] ExamChange examChange)
        {
            try
            {
                // Any failure is logged and answered with false rather than an error result.
                await _examService.BoxExamNotification(examChange);

                return Json(true);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return Json(false);
            }
        }

        /// <summary>
        /// 获取deleted=true的exam数据
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> LoadDeletedData()
        {
            try
            {
                // Which exams count as deleted is decided by IExamService.LoadDeletedData.
                var exam = await _examService.LoadDeletedData();
                return Json(exam);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return Error(ex);
            }
        }
        /// <summary>
        /// 恢复删除状态
        /// </summary>
        /// <param name="examUid"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> RevokeDeleteState([FromUri]string examUid)
        {
            try
            {
                // Restoring the exam is left to the service, whose result is returned through Ok.
                var result= await _examService.RevokeDeleteState(examUid);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return Error(ex);
            }
        }

        #region Private
        /// <summary>
        /// 根据时间查找记录-废弃
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="devices"></param>
        /// <param name="label"></param>
        /// <returns></returns>
        private async Task<IEnumerable<Exam>> GetExamsByRange(DateTime? from, DateTime? to, ExamFilter filter = null, string devices = null, string label = null)
        {
            // devices is a comma-separated serial list with empty entries dropped, so "A1,,B2"
            // gives A1 and B2; an empty list adds no device condition.
            string[] deviceList = new string[0];

            if (!String.IsNullOrEmpty(devices))
            {
                string[] myCollection = devices.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (myCollection != null && myCollection.Length > 0)
                {
                    deviceList = myCollection;
                }
            }

            var enableLazyLoad = configurationService.GetValue<bool>((KeyPath)"ServerOtherSetting.EnableExamLazyLoad");

            // The where 1=1 base lets every condition start with AND, whichever of them are
            // present.
            StringBuilder selectCountSql = new StringBuilder("select count(1) from exam where 1=1 ");
            StringBuilder selectSql = new StringBuilder("SELECT * FROM exam where 1=1  ");
            StringBuilder whereSql = new StringBuilder("AND exam.IsDeleted IS NULL  ");
            if (deviceList.Length > 0)
            {
                // Dapper expands the array parameter into a parenthesised list of values for IN.
                whereSql.Append("AND exam.DeviceSerialNumber IN @devices ");
            }
            if (from.HasValue)
            {
                // Date bounds are formatted into the SQL text to the second, so any sub-second
                // part of a bound is dropped.
                whereSql.Append($"and exam.Date >='{from.GetValueOrDefault().ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
            }
            if (to.HasValue)
            {
                whereSql.Append($"and exam.Date <='{to.GetValueOrDefault().ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
            }

            // PublishStatus 1 keeps published reports (ReportStatus 1), 2 keeps all others
            // including null, and any other value adds no report condition.
            if (filter.PublishStatus == 1)
            {
                whereSql.Append("and exam.ReportStatus=1 ");
            }
            if (filter.PublishStatus == 2)
            {
                whereSql.Append("and (exam.ReportStatus!=1 or exam.ReportStatus IS NULL)  ");
            }
            // IsScore splits the result: true keeps only exams with a score_calculation_record
            // row, and false keeps only exams without one.
            if (filter.IsScore)
            {
                whereSql.Append(" and ExamUID IN (SELECT ExamUID FROM score_calculation_record) ");
            }
            else
            {
                whereSql.Append(" and ExamUID NOT IN (SELECT ExamUID FROM score_calculation_record) ");
            }

            var orderSql = " order by date desc  ";
            // IsDesc false switches to ascending date order; descending is the default.
            if (!filter.IsDesc)
            {
                orderSql = " order by date asc ";
            }

            string finalSql = selectSql.Append(whereSql.ToString()).Append(orderSql).ToString();
            // Only devices travels as a parameter, since every other condition is already part of
            // the SQL text.
            var data = await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(finalSql, new { devices = deviceList });
            if (data != null && data.Any())
            {
                // Patients and worklists for the whole result are fetched in two batch queries
                // rather than one per exam. Each id is double-quoted and joined, so PatientIds 12
                // and 15 give id in ("12","15").
                string patientIds = string.Join(",", data.Where(p=>!string.IsNullOrEmpty(p.PatientId)).Select(p => "\"" + p.PatientId + "\""));
                string worklistIds = string.Join(",", data.Where(w => !string.IsNullOrEmpty(w.WorklistUid)).Select(w => "\"" + w.WorklistUid + "\""));
                string queryPatientSQL = "select * from fsconnect_patient where id in (" + patientIds + ")";
                string queryWorklistSQL = "select * from fsconnect_worklist where uid in (" + worklistIds + ")";
                IEnumerable<Patient> patients=null;
                // An empty id list skips its query and leaves the collection null, so each exam
                // gets a null Patient or Worklist.
                if (!string.IsNullOrEmpty(patientIds))
                {
                    patients = await _dbContext.ExamRepo.Connection.QueryAsync<Patient>(queryPatientSQL);
                }
                IEnumerable<Worklist> worklists=null;
                if (!string.IsNullOrEmpty(worklistIds))
                {
                    worklists = await _dbContext.ExamRepo.Connection.QueryAsync<Worklist>(queryWorklistSQL);
                }

                foreach (var item in data)
                {
                    // Worklists are matched by string equality of Uid, and patients by converting
                    // the exam's PatientId text to an int.
                    item.Worklist = worklists != null ? worklists.Where(w => w.Uid == item.WorklistUid)?.FirstOrDefault() : null;
                    item.Patient = patients?.Where(p => p.ID == item.PatientId?.ToInt())?.FirstOrDefault();
                }
            }
            return data;
        }
        /// <summary>
        /// 根据时间查找记录-最新
        /// 2025.01.17
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="devices"></param>
        /// <param name="label"></param>
        /// <returns></returns>
        private async Task<IEnumerable<Exam>> GetByRange(DateTime? from, DateTime? to, string devices,int pageSize,int pageIndex, string label = null, ExamFilter filter = null)
        {
            string[] deviceList = new string[0];

            if (!String.IsNullOrEmpty(devices))
            {
                string[] myCollection = devices.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (myCollection != null && myCollection.Length > 0)
                {
                    deviceList = myCollection;
                }
            }

            // This flag is passed to GetPagedSql below.
            var enableLazyLoad = configurationService.GetValue<bool>((KeyPath)"ServerOtherSetting.EnableExamLazyLoad");

            StringBuilder selectCountSql = new StringBuilder("select count(1) from exam where 1=1 ");
            StringBuilder selectSql = new StringBuilder("SELECT * FROM exam where 1=1  ");
            StringBuilder whereSql = new StringBuilder("AND exam.IsDeleted IS NULL  ");
            if (deviceList.Length > 0)
            {
                whereSql.Append("AND exam.DeviceSerialNumber IN @devices ");
            }
            if (from.HasValue)
            {
                // Unlike GetExamsByRange, the bounds are formatted as received, without another
                // ToUniversalTime call.
                whereSql.Append($"and exam.Date >='{from.GetValueOrDefault():yyyy-MM-dd HH:mm:ss}' ");
            }
            if (to.HasValue)
            {
                whereSql.Append($"and exam.Date <='{to.GetValueOrDefault():yyyy-MM-dd HH:mm:ss}' ");
            }

            if (filter.PublishStatus == 1)
            {
                whereSql.Append("and exam.ReportStatus=1 ");
            }
            if (filter.PublishStatus == 2)
            {
                whereSql.Append("and (exam.ReportStatus!=1 or exam.ReportStatus IS NULL)  ");
            }

            // This helper has no IsScore condition, so scored and unscored exams both appear.
            var orderSql = " order by date desc  ";
            if (!filter.IsDesc)
            {
                orderSql = " order by date asc ";
            }

            // The total is counted first with the same where text because GetPagedSql takes it as
            // input when building the paged query.
            int count=await _dbContext.ExamRepo.Connection.ExecuteScalarAsync<int>(selectCountSql.Append(whereSql.ToString()).ToString(), new { devices = deviceList });
            string pagedSql = null;
            // Only the SQL that GetPagedSql writes into pagedSql through its ref parameter is used
            // here; its return value is not kept.
            selectSql.Append(whereSql.ToString()).Append(orderSql).ToString().GetPagedSql<Exam>(count, pageSize, pageIndex, ref pagedSql, null, enableLazyLoad);
            var data= await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(pagedSql, new { devices = deviceList });
            if (data != null && data.Any())
            {
                string patientIds = string.Join(",", data.Where(p => !string.IsNullOrEmpty(p.PatientId)).Select(p => "\"" + p.PatientId + "\""));
                string worklistIds = string.Join(",", data.Where(w => !string.IsNullOrEmpty(w.WorklistUid)).Select(w => "\"" + w.WorklistUid + "\""));
                string queryPatientSQL = "select * from fsconnect_patient where id in (" + patientIds + ")";
                string queryWorklistSQL = "select * from fsconnect_worklist where uid in (" + worklistIds + ")";
                IEnumerable<Patient> patients = null;
                if (!string.IsNullOrEmpty(patientIds))
                {
                    patients = await _dbContext.ExamRepo.Connection.QueryAsync<Patient>(queryPatientSQL);
                }
                IEnumerable<Worklist> worklists = null;
                if (!string.IsNullOrEmpty(worklistIds))
                {
                    worklists = await _dbContext.ExamRepo.Connection.QueryAsync<Worklist>(queryWorklistSQL);
                }

                foreach (var item in data)
                {
                    item.Worklist = worklists != null ? worklists.Where(w => w.Uid == item.WorklistUid)?.FirstOrDefault() : null;
                    item.Patient = patients?.Where(p => p.ID == item.PatientId.ToInt())?.FirstOrDefault();
                }
            }
            return data;
        }

        /// <summary>
        /// 根据时间查找记录-废弃
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="devices"></param>
        /// <param name="label"></param>
        /// <returns></returns>
        private async Task<KeyValue< int, IEnumerable<Exam>>> GetExamsByRangeV2(DateTime? from, DateTime? to, ExamFilter filter = null, string devices = null, string label = null)
        {
            int count = 0;
            IEnumerable<Exam> data = null;
            string[] deviceList = new string[0];

            if (!String.IsNullOrEmpty(devices))
            {
                string[] myCollection = devices.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (myCollection != null && myCollection.Length > 0)
                {
                    deviceList = myCollection;
                }
            }

            var enableLazyLoad = configurationService.GetValue<bool>((KeyPath)"ServerOtherSetting.EnableExamLazyLoad");

            StringBuilder selectCountSql = new StringBuilder("select count(1) from exam where 1=1 ");
            // Only ExamUID is selected at first; the page of UIDs is joined back to exam for the
            // full rows further down.
            StringBuilder selectSql = new StringBuilder("SELECT ExamUID FROM exam where 1=1  ");
            StringBuilder whereSql = new StringBuilder("AND exam.IsDeleted IS NULL  ");
            if (deviceList.Length > 0)
            {
                whereSql.Append("AND exam.DeviceSerialNumber IN @devices ");
            }
            if (from.HasValue)
            {
                whereSql.Append($"and exam.Date >='{from.GetValueOrDefault().ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
            }
            if (to.HasValue)
            {
                whereSql.Append($"and exam.Date <='{to.GetValueOrDefault().ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
            }

            if (filter.PublishStatus == 1)
            {
                whereSql.Append("and exam.ReportStatus=1 ");
            }
            if (filter.PublishStatus == 2)
            {
                whereSql.Append("and (exam.ReportStatus!=1 or exam.ReportStatus IS NULL)  ");
            }
            if (filter.IsScore)
            {
                // IsScore here also requires a non-empty WorklistUid and a score record not marked
                // IsDelete 1; when IsScore is false no score condition is added, unlike in
                // GetExamsByRange.
                whereSql.Append("and exam.WorklistUid is not null and exam.WorklistUid != '' and exam.ExamUID IN (SELECT ExamUID FROM score_calculation_record WHERE IsDelete != 1) ");
            }
            string fCountsql = selectCountSql.Append(whereSql.ToString()).ToString();

            count = await _dbContext.ExamRepo.Connection.ExecuteScalarAsync<int>(fCountsql, new { devices = deviceList });

            // A zero total returns at once with null data, skipping the page query.
            if (count == 0) { 
                return new KeyValue<int, IEnumerable<Exam>>(count, data); 
            }

            // OrderField is placed in backticks with any backtick doubled, and defaults to date;
            // ESUID is a second sort key, so rows with equal sort values keep a fixed order across
            // pages.
            var orderSql = string.Format(" order by `{0}` {1},ESUID ", string.IsNullOrWhiteSpace(filter.OrderField) ? "date" : filter.OrderField.Replace("`", "``"), filter.IsDesc ? "desc" : "asc");
            // PageIndex is zero-based: PageIndex 2 with PageSize 20 gives LIMIT 40,20, which is
            // rows 41 to 60.
            var pageLimit = $"LIMIT {(filter.PageIndex * filter.PageSize)},{filter.PageSize}";
            var finalSql = selectSql.Append(whereSql.ToString()).Append(orderSql).Append(pageLimit).ToString();

            if (filter.IsScore)
            {
                // For scored pages each exam is joined to one grouped score row, and COALESCE
                // prefers that row's ReportStatus, falling back to the exam's own value when it is
                // null or there is no row.
                finalSql = "SELECT t.* , COALESCE(sc.ReportStatus, t.ReportStatus) AS ReportStatus FROM (" + finalSql + ") a JOIN exam t ON a.ExamUID = t.ExamUID LEFT JOIN (\r\n    SELECT ExamUID, ReportStatus\r\n    FROM score_calculation_record\r\n    WHERE IsDelete != 1\r\n    GROUP BY ExamUID  -- or use a window function to pick one, e.g., latest\r\n) sc ON a.ExamUID = sc.ExamUID;";
            }
            else
            {
                // Otherwise the page UIDs are simply joined back to exam; the outer select has no
                // ORDER BY, and GetExamByPageV2 sorts the page itself.
                finalSql = "SELECT t.* FROM (" + finalSql + ") a JOIN exam t ON a.ExamUID = t.ExamUID;";
            }

            data = await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(finalSql, new { devices = deviceList });
            if (data != null && data.Any())
            {
                string patientIds = string.Join(",", data.Where(p => !string.IsNullOrEmpty(p.PatientId)).Select(p => "\"" + p.PatientId + "\""));
                string worklistIds = string.Join(",", data.Where(w => !string.IsNullOrEmpty(w.WorklistUid)).Select(w => "\"" + w.WorklistUid + "\""));
                string queryPatientSQL = "select * from fsconnect_patient where id in (" + patientIds + ")";
                string queryWorklistSQL = "select * from fsconnect_worklist where uid in (" + worklistIds + ")";
                IEnumerable<Patient> patients = null;
                if (!string.IsNullOrEmpty(patientIds))
                {
                    patients = await _dbContext.ExamRepo.Connection.QueryAsync<Patient>(queryPatientSQL);
                }
                IEnumerable<Worklist> worklists = null;
                if (!string.IsNullOrEmpty(worklistIds))
                {
                    worklists = await _dbContext.ExamRepo.Connection.QueryAsync<Worklist>(queryWorklistSQL);
                }

                foreach (var item in data)
                {
                    item.Worklist = worklists != null ? worklists.Where(w => w.Uid == item.WorklistUid)?.FirstOrDefault() : null;
                    item.Patient = patients?.Where(p => p.ID == item.PatientId?.ToInt())?.FirstOrDefault();
                }
            }
            return new KeyValue< int, IEnumerable<Exam>>(count, data);
        }


        /// <summary>
        /// 根据时间查找记录-最新
        /// 2025.01.17
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="devices"></param>
        /// <param name="label"></param>
        /// <returns></returns>
        private async Task<PaginationResponse<Exam>> GetByRangeV2(DateTime? from, DateTime? to, string devices, int pageSize, int pageIndex, string label = null, ExamFilter filter = null)
        {
            string[] deviceList = new string[0];

            if (!String.IsNullOrEmpty(devices))
            {
                string[] myCollection = devices.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (myCollection != null && myCollection.Length > 0)
                {
                    deviceList = myCollection;
                }
            }

            var enableLazyLoad = configurationService.GetValue<bool>((KeyPath)"ServerOtherSetting.EnableExamLazyLoad");

            StringBuilder selectCountSql = new StringBuilder("select count(1) from exam where 1=1 ");
            StringBuilder selectSql = new StringBuilder("SELECT * FROM exam where 1=1  ");
            // In this helper a row counts as live when IsDeleted is null or 0.
            StringBuilder whereSql = new StringBuilder("AND (exam.IsDeleted IS NULL OR exam.IsDeleted = 0  ) ");

            // The manual-order filter turns both the select and the count into an inner join with
            // fsconnect_worklist, so exams without a matching worklist drop out.
            if (filter.hasReportManualOrderFilter)
            {
                selectSql = new StringBuilder(" SELECT * FROM exam  INNER JOIN  fsconnect_worklist on fsconnect_worklist.uid = exam.WorklistUid where 1=1 ");
                selectCountSql = new StringBuilder("select count(1) from exam  INNER JOIN  fsconnect_worklist on fsconnect_worklist.uid = exam.WorklistUid  where 1=1 ");
            }
            if (deviceList.Length > 0)
            {
                whereSql.Append("AND exam.DeviceSerialNumber IN @devices ");
            }
            if (from.HasValue)
            {
                whereSql.Append($"and exam.Date >='{from.GetValueOrDefault():yyyy-MM-dd HH:mm:ss}' ");
            }
            if (to.HasValue)
            {
                whereSql.Append($"and exam.Date <='{to.GetValueOrDefault():yyyy-MM-dd HH:mm:ss}' ");
            }

            if (filter.PublishStatus == 1)
            {
                whereSql.Append("and exam.ReportStatus=1 ");
            }
            if (filter.PublishStatus == 2)
            {
                whereSql.Append("and (exam.ReportStatus!=1 or exam.ReportStatus IS NULL)  ");
            }
            // hasReportUnboundFilter keeps only exams whose WorklistUid is null or empty.
            if (filter.hasReportUnboundFilter) {
                whereSql.Append("and (exam.WorklistUid is NULL OR exam.WorklistUid = '') ");
            }


            if (filter.hasReportManualOrderFilter)
            {
                // Together with the join, this keeps only exams whose worklist origin is
                // VelmeTecConnect.
                whereSql.Append("and (fsconnect_worklist.origin = 'VelmeTecConnect' ) ");

            }

            // This count runs synchronously, and its object result is converted with
            // Convert.ToInt32.
            int count = Convert.ToInt32(_dbContext.ExamRepo.Connection.ExecuteScalar(selectCountSql.Append(whereSql.ToString()).ToString(), new { devices = deviceList }));

            // Ordering matches GetExamsByRangeV2: the backtick-quoted OrderField or date, then
            // ESUID.
            var orderSql = string.Format(" order by `{0}` {1},ESUID ", string.IsNullOrWhiteSpace(filter.OrderField) ? "date" : filter.OrderField.Replace("`", "``"), filter.IsDesc ? "desc" : "asc");
            string fullSQL = selectSql.Append(whereSql.ToString()).Append(orderSql).ToString();
            string pagedSql = null;
            // GetPagedSql builds the response from count, pageSize and pageIndex and writes the
            // page query into pagedSql; it runs even for a zero count, so an empty response still
            // carries that paging information.
            var pagedResult = fullSQL.GetPagedSql<Exam>(count, pageSize, pageIndex, ref pagedSql, null, enableLazyLoad);

            if (count == 0) {
                pagedResult.Data = new List<Exam>();
                return pagedResult;
            }

            pagedResult.Data = await _dbContext.ExamRepo.Connection.QueryAsync<Exam>(pagedSql, new { devices = deviceList });

            // A page that comes back empty is returned as queried, without the patient and
            // worklist lookups.
            if (pagedResult.Data == null || !pagedResult.Data.Any())
                return pagedResult;

            string patientIds = string.Join(",",
                pagedResult.Data.Where(p => !string.IsNullOrEmpty(p.PatientId)).Select(p => "\"" + p.PatientId + "\""));
            string worklistIds = string.Join(",",
                pagedResult.Data.Where(w => !string.IsNullOrEmpty(w.WorklistUid)).Select(w => "\"" + w.WorklistUid + "\""));

            string queryPatientSQL = "select * from fsconnect_patient where id in (" + patientIds + ")";
            string queryWorklistSQL = "select * from fsconnect_worklist where uid in (" + worklistIds + ")";

            IEnumerable<Patient> patients = null;
            if (!string.IsNullOrEmpty(patientIds))
                patients = await _dbContext.ExamRepo.Connection.QueryAsync<Patient>(queryPatientSQL);

            IEnumerable<Worklist> worklists = null;
            if (!string.IsNullOrEmpty(worklistIds)) {
                // With the manual-order filter, the worklist batch query is limited to the same
                // origin; the appended text follows the closing parenthesis of the IN list
                // directly.
                if (filter.hasReportManualOrderFilter) {
                    queryWorklistSQL += $"and  origin = 'VelmeTecConnect' ";
                }
                worklists = await _dbContext.ExamRepo.Connection.QueryAsync<Worklist>(queryWorklistSQL);
            }

            foreach (var item in pagedResult.Data)
            {
                item.Worklist = worklists != null
                    ? worklists.Where(w => w.Uid == item.WorklistUid).FirstOrDefault()
                    : null;
                // An exam whose worklist was not returned, for example because of the origin
                // limit, gets a null Worklist.
                item.Patient = patients?.Where(p => p.ID == item.PatientId.ToInt()).FirstOrDefault();
            }
            return pagedResult;
        }


        /// <summary>
        /// 查询未生成报告的检查数量
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="devices"></param>
        /// <param name="label"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        private async Task<KeyValue<int, int>> QueryNotPublishedCount(DateTime? from, DateTime? to, string devices, string label = null, ExamFilter filter = null)
        {
            string[] deviceList = new string[0];

            if (!String.IsNullOrEmpty(devices))
            {
                string[] myCollection = devices.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (myCollection != null && myCollection.Length > 0)
                {
                    deviceList = myCollection;
                }
            }
            var enableLazyLoad = configurationService.GetValue<bool>((KeyPath)"ServerOtherSetting.EnableExamLazyLoad");

            StringBuilder selectCountSql = new StringBuilder("select count(1) from exam where 1=1 ");
            StringBuilder whereSql = new StringBuilder("AND exam.IsDeleted IS NULL  ");
            if (deviceList.Length > 0)
            {
                whereSql.Append("AND exam.DeviceSerialNumber IN @devices ");
            }
            if (from.HasValue)
            {
                whereSql.Append($"and exam.Date >='{from.GetValueOrDefault().ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
            }
            if (to.HasValue)
            {
                whereSql.Append($"and exam.Date <='{to.GetValueOrDefault().ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ");
            }

            // Only unpublished exams are counted, meaning ReportStatus other than 1, or null.
            whereSql.Append("and (exam.ReportStatus!=1 or exam.ReportStatus IS NULL)  ");
            selectCountSql.Append(whereSql.ToString());
            // The first count is taken, then the score condition is appended to the same builder,
            // so the second count is always a subset of the first.
            var total = await _dbContext.ExamRepo.Connection.ExecuteScalarAsync(selectCountSql.ToString(), new { devices = deviceList });
            selectCountSql.Append(" and exam.ExamUID IN (SELECT ExamUID FROM score_calculation_record WHERE IsDelete != 1) ");
            var json = await _dbContext.ExamRepo.Connection.ExecuteScalarAsync(selectCountSql.ToString(), new { devices = deviceList });

            // Key holds all unpublished exams in range, and Value those with a score record not
            // marked IsDelete 1.
            return new KeyValue<int, int>(ConvertExtensions.ToInt(total), ConvertExtensions.ToInt(json));
        }


        /// <summary>
        /// fetch patient and worklist.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private async Task FetchPatientAndWorklist(Exam item)
        {
            // Loads the patient by PatientId and the worklist by WorklistUid, each only when its
            // id is non-empty and with one service call apiece; a property whose id is empty keeps
            // its current value.
            if (!string.IsNullOrEmpty(item.PatientId))
            {
                var patients = await _patientService.QueryById(item.PatientId);
                item.Patient = patients.FirstOrDefault();
            }

            if (!string.IsNullOrEmpty(item.WorklistUid))
            {
                var worklist = await _worklistService.GetById(item.WorklistUid);
                item.Worklist = worklist;
            }

        }
        #endregion

    }


}
