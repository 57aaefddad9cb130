/*
 * Serves HTTP endpoints that publish, recall and read examination reports and score reports. The
 * publishing endpoints validate the posted envelope and run examBIService.CheckExam on the exam.
 * Where the request carries report files, they are written under the workspace report root. The
 * endpoints then change rows inside one database transaction. After the commit, ReportPostActions
 * or ScoreReportPostAction push a serialized command to the channel message processor and raise
 * exam and worklist notifications. The read endpoints build Dapper multi-mapping queries that join
 * reports to patient and exam rows and append the configured API token to each stored path, while
 * GetReportRenderData gathers the data for a report view and uses ConcatImages to stitch captured
 * PNG frames into one image.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.Licensing.License;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Service;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using static Telvevan.Core.CommandType;

namespace Telvevan.FibroViewLite.Controllers
{
    /// <summary>
    /// Each instance resolves its services from the container in the constructor and reads the
    /// desktop client configuration from disk once at that point.
    /// </summary>
    public class ReportApiController : LicensedApiController
    {
        /// <summary>
        /// Source of every transaction and of the ReportRepo connection used by the read queries;
        /// the constructor rejects null for it.
        /// </summary>
        private readonly IDbContext _dbContext;
        private readonly IServerWorkspace _workspace;
        private readonly INotificationService _notifyService;
        private readonly ICommandService _commandService;
        /// <summary>
        /// Receives the serialized commands sent by both post-action helpers; it is resolved
        /// through the base class's _container rather than the constructor argument.
        /// </summary>
        private IChannelMessageProcessor _processor;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Runs the CheckExam test on the exam before any publish or recall touches the database.
        /// </summary>
        private readonly IExamBIService examBIService;
        private readonly IReportService _reportService;
        /// <summary>
        /// PublishFSScoreReport renders report bytes with this service and then hands the assembled
        /// payload to _reportService.
        /// </summary>
        private readonly IFSScoreReportService _fsScoreReportService;
        private readonly Business.Interface.UserCase.Interface.IDictionaryService _svc;
        /// <summary>
        /// Desktop client settings, kept apart from _configuration, from which PublishFSScoreReport
        /// reads the publish format and DPI.
        /// </summary>
        private readonly IConfiguration _clientConfiguration;
        /// <summary>
        /// Supplies the task wizard list whose first entry's ReportTemplate drives
        /// PublishFSScoreReport.
        /// </summary>
        private readonly Telvevan.FibroViewLite.Connectivity.Interface.ITaskWizardService _taskWizardService;

        private IExamSignService _examSignService;  
        private IInstitutionImageService _institutionImageService;  
        private readonly IExamService _examService;
        /// <summary>
        /// Set by QueryInternal on each call from the DefaultAPIToken setting and appended as a
        /// token query string to the paths it returns.
        /// </summary>
        public string DefaultAPIToken { get; private set; }

        private KeyValue<Core.Data.DbType, DatabaseConfig> dbTypeConfig = Core.Data.Sqlite.DatabaseConfigExtensions.GetDatabaseInfo();
        public ReportApiController(IServiceContainer container, IDbContext dbContext,
            IExamBIService examBIService,
            IReportService reportService,
            IFSScoreReportService fsScoreReportService) : base(container)
        {
            // Only the database context is null-checked; every other dependency comes from Resolve
            // or is stored exactly as passed.
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
            _workspace = container.Resolve<IServerWorkspace>();
            _taskWizardService = container.Resolve<Telvevan.FibroViewLite.Connectivity.Interface.ITaskWizardService>();
            _examSignService = container.Resolve<IExamSignService>();
            _institutionImageService = container.Resolve<IInstitutionImageService>();
            _examService = container.Resolve<IExamService>();
            _svc = container.Resolve<Business.Interface.UserCase.Interface.IDictionaryService>();
            _notifyService = container.Resolve<INotificationService>();
            _commandService = container.Resolve<ICommandService>();
            _processor = _container.Resolve<IChannelMessageProcessor>();
            _configuration = container.Resolve<IConfiguration>();

            this.examBIService = examBIService;
            _reportService = reportService;
            _fsScoreReportService = fsScoreReportService;
            // Read once at construction time rather than per request.
            _clientConfiguration = LoadClientConfigs();
          
        }

        /// <summary>
        /// 撤回打分报告
        /// </summary>
        /// <param name="userMessageData"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> RecallScoreReport([FromBody] ExtendMessageData<ReportScore> userMessageData)
        {
            try
            {
                // A null envelope is answered with an error result; a null payload inside it is
                // caught later by ScoreReportExecute.
                if (userMessageData == null) return Error("[RecallScoreReport]- error -:接收数据为空");
                
                // Discarded is the status written to the published score rows and selects the
                // recall branch of ScoreReportPostAction.
                return await ScoreReportExecute(userMessageData, ReportStatus.Discarded);

            }
            catch (Exception)
            {
                // Exceptions escape to the Web API pipeline unchanged, whereas PublishScoreReport
                // turns them into Error results.
                throw;
            }
        }

        /// <summary>
        /// 打分报告服务端处理
        /// </summary>
        /// <param name="userMessageData"></param>
        /// <param name="reportStatus"></param>
        /// <returns></returns>
        private async Task<IHttpActionResult> ScoreReportExecute(ExtendMessageData<ReportScore> userMessageData, ReportStatus reportStatus)
        {
            var report = userMessageData.MessgaeData;
            var userInfo = userMessageData.UserInfo;
            // The checks run in order and stop at the first failure, each returning an
            // ArgumentNullException wrapped in an error result.
            if (report is null)
            {
                return Error(new ArgumentNullException(nameof(report)));
            }

            // The null-conditional makes a null ReportBinary compare as not equal to 0, so only an
            // empty array is rejected; the bytes are not used further on this path.
            if (report.ReportBinary?.Length == 0)
            {
                return Error(new ArgumentNullException(nameof(report.ReportBinary)));
            }

            if (string.IsNullOrEmpty(report.ExamId))
            {
                return Error(new ArgumentNullException(nameof(report.ExamId)));
            }

            if (report.Exam == null)
            {
                return Error(new ArgumentNullException(nameof(report.Exam)));
            }
            //检查exam是否有记录重复
            var checkRes = await examBIService.CheckExam(report.Exam);
            // CheckExam returns a pair: a false Key stops the request and its Value becomes the
            // error text.
            if (!checkRes.Key)
            {
                return Error(checkRes.Value);
            }


            // isSuccess starts true and only the catch clears it, so an update that matches zero
            // rows still yields an Ok response; dbCount does not change the outcome.
            bool isSuccess = true;
            // UTC time with millisecond precision, returned to the caller as the Value of the
            // result pair.
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var scoreData = report.ScoreData;
            // The second using also disposes the transaction's connection when the block ends.
            using (var trans = _dbContext.BeginTransaction())
            using (trans.Connection)
            {
                try
                {

                    var conn = trans.Connection;
                    // The published score reports of this exam record are marked with the given
                    // status; rows already in another status are left as they are.
                    var sql = $"UPDATE fsconnect_reportscore SET Status = {(int)reportStatus} WHERE ExamId = @ExamId AND RecordId = @RecordId AND Status = {(int)ReportStatus.Published}";
                    // Only rows that match both ExamId and RecordId and are currently Published
                    // are changed, so a second recall of the same record updates none.
                    var dbCount = await conn.ExecuteAsync(sql, new { ExamId = report.ExamId, RecordId = report.RecordId }, trans).ConfigureAwait(false);
                    // reportUrl holds the ExamId here and is passed as the examid argument of
                    // ScoreReportPostAction.
                    string reportUrl = report.ExamId;
                    string worklistUid = string.Empty;

                    // The commit happens before the post action, so the command and notification
                    // describe a change that is already stored.
                    trans.Commit();
                    if (dbCount > 0)
                    {
                        isSuccess = true;
                    }
                    // Null base64 and a null URL are passed; with Discarded the command Parameter
                    // becomes the format without its dot plus a colon, so ".pdf" gives "pdf:".
                    await ScoreReportPostAction(reportUrl, report.RecordId, reportStatus, null, null, report.Format, userMessageData.ExtendAdditional);
                }
                catch (Exception e)
                {
                    // A failure in the update, the commit or the post action lands here; it is
                    // logged and returned as an error result.
                    trans.Rollback();
                    isSuccess = false;
                    _log.Error(e);
                    return Error(e);
                }
            }

            if (!isSuccess)
            {
                return Error("publish report error.");
            }
            else
            {
                // Key is null because a recall produces no viewer URL.
                return Ok(new KeyValue<string, string> { Key = null, Value = timestamp });
            }
        }


        [HttpPost]
        public async Task<IHttpActionResult> PublishFSScoreReport([FromBody] ExtendMessageData<ReportCollection> userMessageData)
        {
            try
            {
                // Only the first task wizard entry's ReportTemplate is used. With an empty list,
                // FirstOrDefault yields null and the property access throws into the catch below.
                var taskRes = await _taskWizardService.GetAllTaskWizar();
                if (taskRes != null && taskRes.Key)
                {
                    if (taskRes.Value?.Value != null)
                    {
                        string reportTemplate = taskRes.Value.Value.FirstOrDefault().ReportTemplate;
                        // The format and DPI come from the desktop client configuration loaded in
                        // the constructor, not from the request.
                        var publishFormat = ((IDynamicObject)_clientConfiguration).GetValue<ReportPublishFormat>((KeyPath)"ReportPublishFormat");
                        var dpi = ((IDynamicObject)_clientConfiguration).GetIntValue((KeyPath)"DPI");
                        if (string.IsNullOrEmpty(reportTemplate))
                        {
                            // Without a template nothing is generated and the caller gets
                            // Ok(false).
                            return Ok(false);
                        }

                        List<byte[]> jpegBytes = null;
                        // There are two generation paths. JPEG yields a list of page images plus a
                        // PDF. Any other format yields one document, plus a PDF unless the format
                        // is already PDF.
                        if (publishFormat == ReportPublishFormat.JPEG)
                        {
                            //如果是jpeg格式报告，则需要同时生成pdf格式和jpeg格式的图片格式，pdf用于中心存储，图片格式用于存储到后台PACS服务器
                            var jpegBytesObj = await _fsScoreReportService.GetFSScoreReportImages(userMessageData.MessgaeData.WorklistUid, userMessageData.MessgaeData.RecordId.ToString(),
                            reportTemplate, dpi, publishFormat);
                            // The Key of the returned pair is the format string stored on the
                            // payload; Value holds one byte array per image.
                            jpegBytes = jpegBytesObj.Value;
                        
                            // A null image list skips publishing and falls through to Ok(false).
                            if (null != jpegBytes)
                            {
                                // Inside the JPEG branch this test is always true, so a PDF copy
                                // is always generated alongside the images.
                                if (publishFormat != ReportPublishFormat.PDF)
                                {
                                    var dataBytes = await _fsScoreReportService.GetFSScoreReport(userMessageData.MessgaeData.WorklistUid, userMessageData.MessgaeData.RecordId.ToString(),
                                      reportTemplate, dpi, ReportPublishFormat.PDF);
                                    userMessageData.MessgaeData.ReportPDFBinary = dataBytes.Value;
                                }

                                // The first image becomes the main binary, while the full list
                                // travels in ReportJPEGBinary.
                                userMessageData.MessgaeData.ReportBinary = jpegBytes[0];
                                userMessageData.MessgaeData.Format = jpegBytesObj.Key;
                                userMessageData.MessgaeData.ReportJPEGBinary = jpegBytes;
                                // The assembled payload goes to the report service and its result
                                // is returned unchanged.
                                var res = await _reportService.PublishFSScoreReport(userMessageData);
                                return Ok(res);
                            }
                          
                        }
                        else
                        {
                            var dataBytes = await _fsScoreReportService.GetFSScoreReport(userMessageData.MessgaeData.WorklistUid, userMessageData.MessgaeData.RecordId.ToString(),
                            reportTemplate, dpi, publishFormat);
                            // A null document also falls through to Ok(false).
                            if (null != dataBytes.Value)
                            {
                                if (publishFormat != ReportPublishFormat.PDF)
                                {
                                    // The same worklist, record, template and DPI are rendered a
                                    // second time as PDF to fill ReportPDFBinary.
                                    var _dataBytes = await _fsScoreReportService.GetFSScoreReport(userMessageData.MessgaeData.WorklistUid, userMessageData.MessgaeData.RecordId.ToString(),
                                      reportTemplate, dpi, ReportPublishFormat.PDF);
                                    userMessageData.MessgaeData.ReportPDFBinary = _dataBytes.Value;
                                }

                                userMessageData.MessgaeData.ReportBinary = dataBytes.Value;
                                userMessageData.MessgaeData.Format = dataBytes.Key;
                                var res = await _reportService.PublishFSScoreReport(userMessageData);
                                return Ok(res);
                            }
                        }
                    }
                }
                // Reached when the task wizards could not be read, their list was null, or
                // generation returned no bytes.
                return Ok(false);
            }
            catch (Exception ex)
            {
                _log.Error(nameof(PublishFSScoreReport), ex);
                // Exceptions become a 400 response carrying only the message; the full exception
                // goes to the log.
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> PublishScoreReport([FromBody] ExtendMessageData<ReportScore> userMessageData)
        {
            try
            {
                // The validation mirrors ScoreReportExecute: a null payload, an empty byte array,
                // an empty ExamId or a missing Exam each stop the request.
                var report = userMessageData.MessgaeData;
                var userInfo = userMessageData.UserInfo;
                if (report is null)
                {
                    return Error(new ArgumentNullException(nameof(report)));
                }

                // A null ReportBinary passes this check and later makes Convert.ToBase64String
                // throw, which the outer catch turns into an error result.
                if (report.ReportBinary?.Length == 0)
                {
                    return Error(new ArgumentNullException(nameof(report.ReportBinary)));
                }

                if (string.IsNullOrEmpty(report.ExamId))
                {
                    return Error(new ArgumentNullException(nameof(report.ExamId)));
                }

                if (report.Exam == null)
                {
                    return Error(new ArgumentNullException(nameof(report.Exam)));
                }
                //检查exam是否有记录重复
                var checkRes = await examBIService.CheckExam(report.Exam);
                // A false Key from CheckExam ends the request before any file or row is written.
                if (!checkRes.Key)
                {
                    return Error(checkRes.Value);
                }

                // The hash id names every file written for this report: the main file, its PDF
                // copy and the numbered images.
                var hashId = report.NewHashId();
                report.CreatedAt = DateTime.UtcNow;
                // Status and CreatedAt are set on the object before the insert, so the stored row
                // starts as Published.
                report.Status = ReportStatus.Published;
   
                // Format carries its leading dot, so hash id abc with format .pdf gives abc.pdf.
                var filename = hashId + report.Format;
                // The stored path starts with the report root's directory name, for example
                // /reports/abc.pdf when the root directory is named reports; GetReportScores later
                // appends the API token to it.
                report.Path = "/" + _workspace.ReportRoot.Name + "/" + filename;
                // For .jpeg the main file is not written; the numbered images below are written
                // instead.
                if (report.Format != ".jpeg")//jpeg为AUA 123格式,采用另外的文件保存方式,需要转成png格式才可以
                {
                    // Files are written before the transaction starts, so a failed insert leaves
                    // them on disk.
                    if (!TryPersistReportFile(report.ReportBinary, filename))
                    {
                        return Error("save report file error, please try again.");
                    }
                }

                // pdf version of report.
                if (report.ReportPDFBinary != null)
                {
                    // The PDF copy shares the hash id and always uses the .pdf extension, whatever
                    // the main format is.
                    var pdfFileName = hashId + ".pdf";
                    if (!TryPersistReportFile(report.ReportPDFBinary, pdfFileName))
                    {
                        return Error("save pdf report file error, please try again.");
                    }
                }

                //所有JPEG图片格式报告文件
                if (report.ReportImagesBinary != null)
                {
                    // Numbering starts at 1, so three images for hash id abc are written as
                    // abc_1.jpeg, abc_2.jpeg and abc_3.jpeg.
                    int n = 0;
                    foreach (var dataByte in report.ReportImagesBinary)
                    {
                        n++;
                        string newFilename = $"{hashId}_{n}.jpeg";
                        if (!TryPersistReportFile(dataByte, newFilename))
                        {
                            return Error("save jpeg report file error, please try again.");
                        }
                    }
                }


                // The base64 text is kept for the publish command, and the binary is cleared so
                // the object passed to InsertAsync no longer holds the bytes.
                var reportBase64 = Convert.ToBase64String(report.ReportBinary);
                report.ReportBinary = null;

                bool isSuccess = true;
                string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string reportUrl = null;
                var scoreData = report.ScoreData;
                using (var trans = _dbContext.BeginTransaction())
                using (trans.Connection)
                {
                    try
                    {

                        var conn = trans.Connection;

                        int dbCount = 0;
                       // Dapper.Contrib's InsertAsync returns the new row's identity, which
                       // becomes the viewer link id; an id of 42 gives /reportviewer?reportId=42.
                       dbCount = await conn.InsertAsync(report, trans).ConfigureAwait(false);

                        reportUrl = $"/reportviewer?reportId={dbCount}";
                        string worklistUid = string.Empty;
                        

                        trans.Commit();

                        // This only reassigns true; isSuccess becomes false only after an
                        // exception.
                        if (dbCount > 0)
                        {
                          
                            isSuccess = true;
                        }

                    // Runs after the commit and inside the try, sending the published status,
                    // base64 payload and viewer URL along with the record id.
                    await ScoreReportPostAction(report.ExamId, report.RecordId, ReportStatus.Published, reportBase64, reportUrl, report.Format, userMessageData.ExtendAdditional);
                    }
                    catch (Exception e)
                    {
                        trans.Rollback();
                        isSuccess = false;
                        _log.Error(e);
                        return Error(e);
                    }
                }

                if (!isSuccess)
                {
                    return Error("publish report error.");
                }
                else
                {
                    // Key is the viewer URL and Value is the timestamp taken before the insert.
                    return Ok(new KeyValue<string, string> { Key = reportUrl, Value = timestamp });
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the transaction block, such as a failed base64 conversion,
                // becomes an error result.
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> PublishReport([FromBody] ExtendMessageData<Report> userMessageData)
        {
            try
            {
                // Same validation as PublishScoreReport, applied to a plain Report payload.
                var report = userMessageData.MessgaeData;
                var userInfo = userMessageData.UserInfo;
                if (report is null)
                {
                    return Error(new ArgumentNullException(nameof(report)));
                }
                
                if (report.ReportBinary?.Length == 0)
                {
                    return Error(new ArgumentNullException(nameof(report.ReportBinary)));
                }

                if (string.IsNullOrEmpty(report.ExamId))
                {
                    return Error(new ArgumentNullException(nameof(report.ExamId)));
                }

                if (report.Exam == null)
                {
                    return Error(new ArgumentNullException(nameof(report.Exam)));
                }

                //检查exam是否有记录重复
                var checkRes = await examBIService.CheckExam(report.Exam);
                if (!checkRes.Key)
                {
                    return Error(checkRes.Value);
                }

                // The same hash-id naming scheme as PublishScoreReport is used for the main file,
                // the PDF copy and the images.
                var hashId = report.NewHashId();
                report.CreatedAt = DateTime.UtcNow;
                report.Status = ReportStatus.Published;
                var filename = hashId + report.Format;
                report.Path = "/" + _workspace.ReportRoot.Name + "/" + filename;
                if (report.Format != ".jpeg")//jpeg为AUA 123格式,采用另外的文件保存方式,需要转成png格式才可以
                {
                    if (!TryPersistReportFile(report.ReportBinary, filename))
                    {
                        return Error("save report file error, please try again.");
                    }
                }

                // pdf version of report.
                if (report.ReportPDFBinary != null)
                {
                    var pdfFileName = hashId + ".pdf";
                    if (!TryPersistReportFile(report.ReportPDFBinary, pdfFileName))
                    {
                        return Error("save pdf report file error, please try again.");
                    }
                }

                //所有JPEG图片格式报告文件
                if (report.ReportJPEGBinary != null)
                {
                    int n = 0;
                    // The images come from ReportJPEGBinary, where PublishScoreReport reads
                    // ReportImagesBinary; the files are named hash_n.jpeg in both cases.
                    foreach (var dataByte in report.ReportJPEGBinary)
                    {
                        n++;
                        string newFilename = $"{hashId}_{n}.jpeg";
                        if (!TryPersistReportFile(dataByte, newFilename))
                        {
                            return Error("save jpeg report file error, please try again.");
                        }
                    }
                }


                // A null ReportBinary throws here and is returned through the outer catch.
                var reportBase64 = Convert.ToBase64String(report.ReportBinary);
                report.ReportBinary = null;
            

                bool isSuccess = true;
                string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string reportUrl = null;
                using (var trans = _dbContext.BeginTransaction())
                using (trans.Connection)
                {
                    try
                    {
                        var conn = trans.Connection;

                        int dbCount = 0;
                        // The new row's identity becomes the reportId in the viewer URL, as in
                        // PublishScoreReport.
                        dbCount = await conn.InsertAsync(report, trans).ConfigureAwait(false);

                        reportUrl = $"/reportviewer?reportId={dbCount}";
                        var examId = report.ExamId;
                        var sql = "select uid from fsconnect_worklist WHERE ExamUid=@ExamId";
                        // Dapper buffers query results by default, so this sequence can be
                        // enumerated by Count and later by ReportPostActions without another
                        // query.
                        var worklistUids = await conn.QueryAsync<string>(sql, new { ExamId = examId }, trans);
                        // Worklist rows are optional: when none reference the exam, isSuccess
                        // stays true and only the exam row is updated.
                        if (worklistUids != null && worklistUids.Count() > 0)
                        {
                            sql = $"update fsconnect_worklist set Status={(int)WorklistStatus.Done},Ts=@Ts WHERE ExamUid = @ExamId";
                            var c = await conn.ExecuteAsync(sql, new { Ts = timestamp, ExamId = examId }, trans).ConfigureAwait(false);
                            // If matching rows exist but none are updated, isSuccess turns false
                            // and the whole transaction is rolled back below.
                            isSuccess = c > 0;
                        }

                        sql = $"UPDATE exam SET ReportStatus = {(int)ReportStatus.Published},Timestamp=@Timestamp,OperatingUser=@OperatingUser WHERE ExamUID = @ExamId";
                        // The row count of this update is not checked, so an exam id without an
                        // exam row still commits.
                        await conn.ExecuteAsync(sql, new { Timestamp = timestamp, OperatingUser = userInfo?.UserName, ExamId = examId }, trans).ConfigureAwait(false);

                        if (isSuccess)
                        {
                            // Everything after this commit reads and writes through other
                            // services, outside this transaction.
                            trans.Commit();

                            // The exam is reloaded through the exam service to get its institution
                            // and its stored report status.
                            var exam = await _examService.GetById(examId);
                            if (exam != null)
                            {
                                // extract institutions image string.
                                var imageStr = await _institutionImageService.GetImageStrByInstitutionId(exam?.InstitutionId);
                                // The exam is read after the commit that set ReportStatus to
                                // Published, so this branch runs when the stored status is
                                // Published at read time.
                                if (exam.ReportStatus == ReportStatus.Published)
                                {
                                    // The exam's sign row is updated when it exists and added
                                    // otherwise; in both cases it carries the institution's image
                                    // string.
                                    var examSign = await _examSignService.GetExamSignByExamUid(examId);
                                    if (examSign != null)
                                    {
                                        examSign.ExamSignImageStr = imageStr;
                                        if (await _examSignService.UpdateExamSign(examSign))
                                        {
                                            // The outcomes are only logged; a failed update or add
                                            // does not change the response.
                                            _log.Info($"更新exam_sign成功,ExamUid:{examId}");
                                        }else
                                        {
                                            _log.Info($"更新exam_sign失败,ExamUid:{examId}");
                                        }
                                    }
                                    else
                                    {
                                        //数据库没有,则进行新增
                                        if (await _examSignService.Add(new ExamSign
                                        {
                                            ExamSignImageStr = imageStr,
                                            ExamUid = examId
                                        })>0)
                                        {
                                            // Add counts as successful when it returns a number
                                            // greater than zero.
                                            _log.Info($"添加exam_sign成功,ExamUid:{examId}");
                                        }else
                                        {
                                            _log.Info($"添加exam_sign失败,ExamUid:{examId}");
                                        }
                                    }

                                }
                            }
                            
                            //如果是LHM授权模式,则需要将检查的报告信息上传到后台
                            if (GetLicense()?.License is FibroViewLiteLicense license)
                            {
                                // The license's Version field holds a JSON payload whose
                                // LicenseMode decides whether the report is uploaded.
                                var verInfo = JsonConvert.DeserializeObject<LicensePayload>(license?.Version);
                                // 判断授权方式
                                if (verInfo?.LicenseMode == LicenseModeEnum.LHM)
                                {
                                   // In LHM mode the exam is reported to the LHM service as
                                   // PUBLISHED; the client is resolved from the container at call
                                   // time.
                                   await base._container.Resolve<LHMHttpClientService>().UploadReportToLHM(examId, "PUBLISHED");
                                }
                            }

                            // Sends the publish command with the format and base64 payload, raises
                            // the exam change and marks each worklist uid as Finished.
                            await ReportPostActions(examId, ReportStatus.Published, reportBase64, reportUrl, report.Format, userMessageData.ExtendAdditional, worklistUids);
                        }
                        else
                        {
                            // Reached when worklist rows existed but none of them were updated.
                            trans.Rollback();
                            isSuccess = false;
                        }
                    }
                    catch (Exception e)
                    {
                        // The error is logged and reaches the caller as the generic error message
                        // below rather than as the exception.
                        trans.Rollback();
                        isSuccess = false;
                        _log.Error(e);
                    }
                }

                if (!isSuccess)
                {
                    return Error("publish report error.");
                }
                else
                {
                    return Ok(new KeyValue<string, string> { Key = reportUrl, Value = timestamp });
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> RecallReport([FromBody] ExtendMessageData<Core.Data.Exam> userMessageData)
        {
            try
            {
                // Unlike the publish actions, the envelope, the payload and the user info must all
                // be present, and ExamUID is the key.
                if (userMessageData == null)
                {
                    return Error(new ArgumentNullException(nameof(userMessageData)));
                }
                if (userMessageData.MessgaeData == null)
                {
                    return Error(new ArgumentNullException(nameof(userMessageData.MessgaeData)));
                }
                if (userMessageData.UserInfo == null)
                {
                    return Error(new ArgumentNullException(nameof(userMessageData.UserInfo)));
                }
                var examid = userMessageData.MessgaeData.ExamUID;
                if (string.IsNullOrEmpty(examid))
                {
                    return Error(new ArgumentNullException(nameof(examid)));
                }
                // When no extension data is sent, one is built with only the exam's InstitutionId
                // so that the notifications still carry an institution.
                if (userMessageData.ExtendAdditional == null)
                {
                    userMessageData.ExtendAdditional = new ExtendProperty { InstitutionId = userMessageData.MessgaeData.InstitutionId };
                }

                //检查exam是否有记录重复
                var checkRes = await examBIService.CheckExam(userMessageData.MessgaeData);
                if (!checkRes.Key)
                {
                    return Error(checkRes.Value);
                }
    
                bool isSuccess = true;
                string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
                using (var trans = _dbContext.BeginTransaction())
                using (trans.Connection)
                {
                    try
                    {
                        var conn = trans.Connection;
                        var statPub = (int)ReportStatus.Published;
                        var statRecalled = (int)ReportStatus.Discarded;
                        // Published fsconnect_report rows of the exam become Discarded; rows in
                        // other statuses are left alone.
                        var sql = $@"UPDATE fsconnect_report SET Status = {statRecalled} WHERE ExamId = @ExamId AND Status = {statPub}";
                        await conn.ExecuteAsync(sql, new { ExamId = examid }, trans).ConfigureAwait(false);
                        sql = "select uid from fsconnect_worklist WHERE ExamUid=@ExamId";
                        var worklistUids = await conn.QueryAsync<string>(sql, new { ExamId = examid }, trans);
                        if (worklistUids != null && worklistUids.Count() > 0)
                        {
                            // Matching worklist rows move to Recalled; the same optional-rows rule
                            // as in PublishReport decides isSuccess.
                            sql = $"update fsconnect_worklist set Status={(int)WorklistStatus.Recalled},Ts=@Ts WHERE ExamUid = @ExamId";
                            var c = await conn.ExecuteAsync(sql, new { Ts = timestamp, ExamId = examid }, trans).ConfigureAwait(false);
                            isSuccess = c > 0;
                        }

                        // The exam's ReportStatus is set to Discarded, the same value written to
                        // the report rows.
                        sql = $@"UPDATE exam SET ReportStatus = {statRecalled},Timestamp=@Timestamp,OperatingUser=@OperatingUser WHERE ExamUID = @ExamId";
                        await conn.ExecuteAsync(sql, new { Timestamp = timestamp, OperatingUser = userMessageData.UserInfo?.UserName, ExamId = examid }, trans).ConfigureAwait(false);

                        if (isSuccess)
                        {
                            trans.Commit();
                            // With a null format and payload, the recall command carries an empty
                            // Parameter and each worklist is announced as Restated.
                            await ReportPostActions(examid, ReportStatus.Discarded, null, null, null, userMessageData.ExtendAdditional, worklistUids);
                        }
                        else
                        {
                            trans.Rollback();
                            isSuccess = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        isSuccess = false;
                        _log.Error(ex);
                    }
                }
                // Failures still answer with HTTP 200; the caller has to read Key to know whether
                // the recall was stored.
                return Ok(new KeyValue<bool, string> { Key = isSuccess, Value = timestamp });
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetReport([FromUri]string reportId, [FromUri] string examId, [FromUri]string patientId, [FromUri]string patientCode, [FromUri]string dsPatientUid)
        {
            try
            {
                // At least one filter is required, so the query never returns every published
                // report.
                if (string.IsNullOrWhiteSpace(reportId) &&
                    string.IsNullOrWhiteSpace(examId) &&
                    string.IsNullOrWhiteSpace(patientId) &&
                    string.IsNullOrWhiteSpace(patientCode) &&
                    string.IsNullOrWhiteSpace(dsPatientUid))
                {
                    return BadRequest("invalid query, should have at least one filter.");
                }

                // Builds one query that joins patient and exam data to each report; only reports
                // with Status 1 are returned, newest first.
                var sb = new StringBuilder()
                    .Append("SELECT R.*, E.*, P.* FROM fsconnect_report R ")
                    .Append(" LEFT JOIN fsconnect_patient P ON P.ID = R.PatientId ")
                    .Append(" LEFT JOIN exam E ON E.ExamUID = R.ExamId ")
                    .Append(" WHERE Status = 1 ");
                // Each non-blank argument adds one AND clause; all five values are always sent as
                // parameters, but only the referenced ones are used.
                if (!string.IsNullOrWhiteSpace(reportId))
                {
                    sb.Append(" AND R.ID = @ReportId ");
                }
                if (!string.IsNullOrWhiteSpace(examId))
                {
                    sb.Append(" AND E.ExamUID = @ExamId ");
                }
                if (!string.IsNullOrWhiteSpace(patientId))
                {
                    sb.Append(" AND P.ID = @PatientId ");
                }
                if (!string.IsNullOrWhiteSpace(patientCode))
                {
                    sb.Append(" AND P.code = @PatientCode ");
                }

                if (!string.IsNullOrWhiteSpace(dsPatientUid))
                {
                    sb.Append(" AND P.DsPatientUid = @DsPatientUid ");
                }
                sb.Append("ORDER BY CreatedAt DESC");
                // QueryInternal maps each row into a Report with its Exam and Patient and adds the
                // token to Path.
                var reports  = await QueryInternal(sb.ToString(), new
                {
                    ReportId = reportId,
                    ExamId = examId,
                    PatientId = patientId,
                    PatientCode = patientCode,
                    DsPatientUid = dsPatientUid
                });
                return Ok(reports);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> GetReportRenderData([FromBody] ReportRenderDataRequest reportRenderDataRequest)
        {
            // Only examUid is checked; a missing value throws instead of returning an error
            // result.
            if (string.IsNullOrEmpty(reportRenderDataRequest.examUid))
            {
                throw new ArgumentNullException(nameof(reportRenderDataRequest));
            }
            var examUid = reportRenderDataRequest.examUid;
            // A single query joins the exam to its patient, device properties, institution,
            // institution image, elastic image and operating user.
            var sb = new StringBuilder()
                    .Append("SELECT R.*, P.*, E.*, F.*,G.*,H.* ,I.*")
                    .Append(" FROM exam R ")
                    .Append(" LEFT JOIN fsconnect_patient P ON P.ID = R.PatientId ")
                    .Append(" LEFT JOIN device_property E ON E.device = R.DeviceSerialNumber ")
                    .Append(" LEFT JOIN institutions F ON F.InstitutionId = E.value ")
                    .Append(" LEFT JOIN institution_image G ON G.InstitutionId = CONVERT(E.value USING utf8mb4) COLLATE utf8mb4_unicode_ci ")
                    .Append(" LEFT JOIN exam_elasticimage  H ON H.ExamId = R.ExamUID ")
                    .Append(" LEFT JOIN user  I ON I.Account = R.OperatingUser ");

            ReportRenderDataRespone reportRenderData = new ReportRenderDataRespone();
            // Filtering on E.property in the WHERE clause also drops exams whose device has no
            // property row, because a NULL property fails the comparison.
            sb.Append("  WHERE R.ExamUID=@ExamUid AND E.property !='ExternalId';");

            // Uses the report repository's connection directly, outside any transaction.
            IDbConnection connection = _dbContext.ReportRepo.Connection;

            try
            {
                // The map callback writes into reportRenderData on every row, so when several
                // device property rows match, the last row's values are kept.
                await connection.QueryAsync<Core.Data.Exam, Core.Data.Patient, DeviceProperty, Institution, InstitutionImage, ExamElasticimage, UserInfo, Core.Data.Exam>(
                sql: sb.ToString(), map: (r, a, b, c, d, e, f) => { r.Patient = a; reportRenderData.exam = r; reportRenderData.elasticImage = e?.ElasticImage; reportRenderData.institutionimage = d?.ImageStr; reportRenderData.operatingUserImagePath = f?.ImagePath; ; reportRenderData.deviceProperty = b; reportRenderData.institution = c; ; return r; },
                param: new { ExamUid = examUid },
                splitOn: "ExamUID,ID,Id,ID,ID,ExamId,ID");
            }
            catch (Exception e)
            {
                throw e;
            }
            //填入inifle的信息
            reportRenderData.apiToken = _configuration.GetStringValue("DefaultAPIToken");
            // The API token and the indication boundaries come from the server configuration, not
            // from the database.
            reportRenderData.newIndicationBroundaries = _configuration.GetValue<List<NewIndicationBroundary>>("NewIndicationBroundary");

            // All dictionary items with DictionaryID 1 are included.
            var items = await _svc.QueryItem(d => d.DictionaryID == 1);
            reportRenderData.dictionaryItems = items;

            // 配置文件
            reportRenderData.keyValuePairs = _configuration.GetValue<IDictionary<string, object>>(
                  (KeyPath)"Reporting.Standard");

            // 查询是否有胸透图片，存在胸透图片时需要将图片拼接起来
            var targetFolder = Path.Combine(_configuration.GetValue<string>("Server.WorkspaceRoot"), "content", reportRenderData.exam?.ExamUID, "CaptureImages");
            // HasUsImages is true when capture.png already exists or was just stitched from the
            // exam's CaptureImages folder.
            reportRenderData.HasUsImages = ConcatImages(targetFolder);
         
            return Ok(reportRenderData);
        }

        public bool ConcatImages(string folderPath)
        {
            // A missing folder, or one with no PNG files, yields false and nothing is written.
            if (!Directory.Exists(folderPath))
                return false;

            // Only .png files are collected, sorted by full path, so the frames stack in file-name
            // order.
            string[] imageFilesPath = new[] { "*.png" }
                .SelectMany(ext => Directory.GetFiles(folderPath, ext))
                .OrderBy(f => f)
                .ToArray();
            
            if (imageFilesPath.Length == 0)
                return false;

            // The stitched file goes to the folder's parent, next to CaptureImages, so the
            // capture*.png search in GetReportUs, which looks inside CaptureImages, does not find
            // it.
            string stitchedPath = Path.Combine(Directory.GetParent(folderPath).FullName,"capture.png");
            // An existing capture.png is reused as it is; frames added later are not stitched in
            // while that file exists.
            if (File.Exists(stitchedPath))
                return true;

            List<Image> images = new List<Image>();
            try
            {
                // Image.FromFile keeps each file open until its image is disposed in the finally
                // block.
                foreach (var path in imageFilesPath)
                    images.Add(Image.FromFile(path));

                // Every frame is scaled to a fixed width of 256 pixels, keeping its aspect ratio.
                int maxWidth = 256;
                int totalHeight = 0;
                var scaledHeights = new List<int>();

                foreach (var img in images)
                {
                    // The scaled height is truncated: a 1024x768 frame becomes 256x192, and a
                    // 300x200 frame becomes 256x170 because 200 × 0.8533 is 170.66.
                    int h = (int)(img.Height * ((double)maxWidth / img.Width));
                    scaledHeights.Add(h);
                    totalHeight += h;
                }

                // The canvas height is the sum of the scaled heights, so frames of 192 and 170
                // produce a 256x362 image.
                using (Bitmap stitchedBitmap = new Bitmap(maxWidth, totalHeight))
                {
                    using (Graphics g = Graphics.FromImage(stitchedBitmap))
                    {
                        // The white background fills any pixels that the scaled frames leave
                        // uncovered.
                        g.Clear(Color.White);
                        int currentY = 0;
                        for (int i = 0; i < images.Count; i++)
                        {
                            var img = images[i];
                            int h = scaledHeights[i];
                            // Each frame is drawn below the previous one and stretched to the full
                            // width.
                            g.DrawImage(img, new Rectangle(0, currentY, maxWidth, h));
                            currentY += h;
                        }
                        stitchedBitmap.Save(stitchedPath, ImageFormat.Png);
                        return true;
                    }
                }
            }
            finally
            {
                // The source images are released even if loading or saving throws; the exception
                // then propagates to GetReportRenderData.
                foreach (var img in images)
                    img.Dispose();
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetReportUs([FromUri] string sourcePath)
        {
            try
            {
                //未接入PACS,所以此方法做为独立方法调用.  '#',=＝，图片名字的字符
                var usFolderPath = _workspace.ContentRoot.FullName + "/" + Path.GetFileNameWithoutExtension(sourcePath) + "/CaptureImages/";
                // The folder comes from the file name of sourcePath without its extension, so a
                // sourcePath of x/abc.dcm looks in the content root's abc/CaptureImages/ folder.
                if (string.IsNullOrEmpty(usFolderPath))
                {
                    return BadRequest("目录路径不能为空");
                }

                if (!Directory.Exists(usFolderPath))
                {
                    return BadRequest("目录不存在: " + sourcePath);
                }

          
                // Only files whose names start with capture and end in .png are returned, in
                // file-name order.
                var usPictureFilesPath = Directory.GetFiles(usFolderPath, "capture*.png")
                                            .OrderBy(file => file) // 按文件名排序
                                            .ToList();

                if (!usPictureFilesPath.Any())
                {
                    return BadRequest("未找到以 capture 开头的 PNG 图片文件");
                }


                // 读取所有图片文件并转换为Base64
                var imageFiles = new List<object>();
                foreach (var filePath in usPictureFilesPath)
                {
                    // Each file is read whole and returned as base64 with its name, so the
                    // response grows with the size of the folder.
                    var imageData = File.ReadAllBytes(filePath);
                    var base64String = Convert.ToBase64String(imageData);

                    imageFiles.Add(new
                    {
                        fileName = Path.GetFileName(filePath),
                        base64Data = base64String
                    });
                }


                // 返回图片文件列表
                 return Ok(imageFiles);
            }
            catch (Exception ex)
            {
                // Failures return HTTP 500 with the exception.
                return InternalServerError(ex);
            }
            
        }

                
        #region helpers
        private async Task<IEnumerable<Report>> QueryInternal(string sql, object param = null)
        {
            // The token is read from configuration again on every query and kept in
            // DefaultAPIToken.
            DefaultAPIToken = _configuration.GetStringValue("DefaultAPIToken");
            // The split columns ID, ExamUID and ID divide each row into Report, Exam and Patient
            // in that order, matching the R.*, E.*, P.* select order in GetReport.
            return await _dbContext.ReportRepo.Connection.QueryAsync<Report, Exam, Patient, Report>(
                sql: sql,
                map: (r, e, p) =>
                {
                    r.Patient = p;
                    r.Exam = e;
                    // A path /reports/abc.pdf with token t becomes /reports/abc.pdf?token=t.
                    r.Path = r.Path + $"?token={DefaultAPIToken}";
                    return r;
                },
                param: param,
                splitOn: "ID,ExamUID,ID");
        }

        private bool TryPersistReportFile(byte[] bytes, string filename)
        {
            try
            {
                // The root is normalised to its full path with exactly one trailing separator, so
                // the prefix test below cannot match a sibling folder whose name only begins with
                // the root's name.
                var root = Path.GetFullPath(_workspace.ReportRoot.FullName)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var path = Path.GetFullPath(Path.Combine(root, filename));
                // A file name that resolves outside the root, such as ../x.pdf, is logged and
                // rejected instead of written.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Error("[ReportApi]: invalid report file name: " + filename);
                    return false;
                }
                // An existing file with the same name is overwritten.
                File.WriteAllBytes(path, bytes);
                // Waits 200 ms before confirming that the file exists, blocking the request thread
                // for that time.
                Thread.Sleep(200);
                return File.Exists(path);
            }
            catch (Exception ex)
            {
                _log.Error("[ReportApi]: error write report file: " + filename, ex);
                // Write errors are logged and reported as false, which the callers turn into an
                // error result.
                return false;
            }
        }

        private async Task ScoreReportPostAction(string examid, int recordId, ReportStatus reportStatus, string reportBase64, string reportUrl, string reportFormat,ExtendProperty extendAdditional)
        {
            // The institution id for notifications comes from the user when present, otherwise
            // from the extension data itself.
            var userInfo = extendAdditional?.User;
            switch (reportStatus)
            {
                case ReportStatus.Published:
                    // In the publish command, Parameter is the format without its leading dot, a
                    // colon and the base64 report, as in pdf:<base64>; RecordId names the score
                    // record.
                    var publishCommand = new Telvevan.Core.FsConnectCommand(extendAdditional)
                        {
                            Type = Core.CommandType.PublishScoreReport,
                            CommandName = "PublishScoreReport",
                            ExamUid = examid,
                            Parameter = reportFormat.TrimStart('.') + ":" + reportBase64,
                            RecordId = recordId,
                        };
                        // The processor is given the name of the command type and the command
                        // serialized as JSON.
                        await _processor.Process(publishCommand.Type.ToString(), JsonConvert.SerializeObject(publishCommand));

                        // The notification is not awaited; its task is handed to Forget with the
                        // logger.
                        _notifyService.Notify(new ExamChange
                        {
                            ExamUID = examid,
                            ReportUrl = reportUrl,
                            Type = ExamChange.ExamChangeType.ScoreReportPublish,
                            InstitutionId = userInfo?.InstitutionId ?? extendAdditional?.InstitutionId
                        }).Forget(_log);
                        break;
                    case ReportStatus.Discarded:
                        // The recall command applies the null-conditional to the format, so a null
                        // format gives a Parameter that is just a colon.
                        var recallCommand = new Telvevan.Core.FsConnectCommand(extendAdditional)
                        {
                            Type = Core.CommandType.RecallScoreReport,
                            CommandName = "RecallScoreReport",
                            ExamUid = examid,
                            Parameter = reportFormat?.TrimStart('.') + ":" + reportBase64,
                            RecordId = recordId,

                        };
                        await _processor.Process(recallCommand.Type.ToString(), JsonConvert.SerializeObject(recallCommand));

                        _notifyService.Notify(new ExamChange
                        {
                            ExamUID = examid,
                            ReportUrl = reportUrl,
                            Type = ExamChange.ExamChangeType.ScoreReportRecall,
                            InstitutionId = userInfo?.InstitutionId ?? extendAdditional?.InstitutionId
                        }).Forget(_log);
                        break;
                    // Reset and any other status send nothing.
                    case ReportStatus.Reset:
                        default:
                        break;
                }
            
        }

        /// <summary>
        /// Client configuration is read from the desktop's config file on the local disk
        /// (appSettings "Desktop.ConfigFile").
        /// </summary>
        private static IConfiguration LoadClientConfigs()
        {
            // The appSettings key overrides the built-in default path when it is set.
            return new HybridConfiguration(System.Configuration.ConfigurationManager.AppSettings["Desktop.ConfigFile"] ?? "C:\\telvevan\\fibroscanconnect\\desktop\\conf\\config.json");
        }

        private async Task ReportPostActions(string examid, ReportStatus reportStatus, string reportBase64, string reportUrl, string reportFormat, ExtendProperty extendAdditional, IEnumerable<string> worklistUids)
        {
            var userInfo = extendAdditional?.User;
            switch (reportStatus)
            {
                case ReportStatus.Published:
                    // PublishExamReport comes from the statically imported command types;
                    // Parameter follows the same format:base64 layout as the score commands.
                    var publishCommand = new Telvevan.Core.FsConnectCommand(extendAdditional)
                    {
                        Type = PublishExamReport,
                        CommandName = "PublishExamReport",
                        ExamUid = examid,
                        Parameter = reportFormat.TrimStart('.') + ":" + reportBase64
                    };
                    await _processor.Process(publishCommand.Type.ToString(), JsonConvert.SerializeObject(publishCommand));

                    _notifyService.Notify(new ExamChange
                    {
                        ExamUID = examid,
                        ReportUrl = reportUrl,
                        Type = ExamChange.ExamChangeType.ReportPublish,
                        InstitutionId = userInfo?.InstitutionId ?? extendAdditional?.InstitutionId
                    }).Forget(_log);
                    // Each worklist uid gets its own Finished notification; a null sequence skips
                    // this step.
                    if (worklistUids != null)
                    {
                        foreach (var wid in worklistUids)
                        {
                            _notifyService.NotifyWorklistChanged(new WorklistChange
                            {
                                Type = WorklistChange.WorklistChangedType.Finished,
                                UID = wid,
                                InstitutionId = userInfo?.InstitutionId ?? extendAdditional?.InstitutionId
                            });
                        }
                    }
                    break;
                case ReportStatus.Discarded:
                    // A recall sends an empty Parameter and, unlike a publish, raises no exam
                    // change notification.
                    var recallCommand = new Telvevan.Core.FsConnectCommand(extendAdditional)
                    {
                        Type = ReportRecalled,
                        CommandName = "ReportRecalled",
                        ExamUid = examid,
                        Parameter = string.Empty
                    };
                    await _processor.Process(recallCommand.Type.ToString(), JsonConvert.SerializeObject(recallCommand));

                    if (worklistUids != null)
                    {
                        foreach (var wid in worklistUids)
                        {
                            // Recalled worklists are announced as Restated.
                            _notifyService.NotifyWorklistChanged(new WorklistChange
                            {
                                Type = WorklistChange.WorklistChangedType.Restated,
                                UID = wid,
                                InstitutionId = userInfo?.InstitutionId ?? extendAdditional?.InstitutionId
                            });
                        }
                    }
                    break;
                case ReportStatus.Reset:
                default:
                    break;
            }
        }

        #endregion
        /// <summary>
        /// 查询打分信息列表，响应前端查看打分报告（FsConnect）
        /// </summary>
        /// <param name="examId">检查ID</param>
        /// <returns></returns>
        [Route("api/report/GetReportScores")]
        [HttpGet()]
        public async Task<IHttpActionResult> GetReportScores([FromUri]string examId, [FromUri] string recordId)
        {
            try
            {
                // examId is mandatory; recordId only narrows the result.
                if (string.IsNullOrWhiteSpace(examId))
                {
                    return BadRequest("invalid request without examId");
                }
                // Returns the published score reports (Status 1) of the exam, newest first, each
                // with its patient and exam.
                StringBuilder sb = new StringBuilder("SELECT R.*,P.*,E.* ");
                
                sb.Append(" FROM fsconnect_reportscore R ");
                sb.Append(" Left Join fsconnect_patient P On R.PatientId = P.ID ");
                sb.Append(" Left Join exam E On R.ExamId = E.ExamUID ");
                sb.Append(" WHERE R.Status = 1 ");
                sb.Append("  AND R.ExamId = @ExamId ");
                // recordId is used only when it parses to a positive integer, which is then
                // inlined: 7 adds AND R.RecordId = 7, while 0, -3 or abc add nothing.
                if (!string.IsNullOrWhiteSpace(recordId) && int.TryParse(recordId,out int record) && record > 0)
                {
                    sb.Append($" AND R.RecordId = {record} ");
                }
                sb.Append("ORDER BY R.CreatedAt DESC");
                var defaultAPIToken = _configuration.GetStringValue("DefaultAPIToken");
                // The split columns ID and ESUID divide each row into ReportScore, Patient and
                // Exam.
                var data = await _dbContext.ReportRepo.Connection.QueryAsync<ReportScore, Patient,Exam, ReportScore>(
                    sql: sb.ToString(),
                    map: (r,p,e) =>
                    {
                        r.Patient = p;
                        r.Exam = e;
                        // Each path gets the token read once for this request, in the same form
                        // QueryInternal uses.
                        r.Path = r.Path + $"?token={defaultAPIToken}";
                        return r;
                    },
                    param: new { ExamId = examId },
                    splitOn: "ID,ESUID");

                return Ok(data);
            }
            catch (Exception ex)
            {
                // Failures return HTTP 500 with the exception.
                return InternalServerError(ex);
            }
        }
        [Route("api/report/GetReportUnion")]
        [HttpGet()]
        public async Task<IHttpActionResult> GetReportUnion([FromUri]string examId, [FromUri]string recordId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(examId))
                {
                    return BadRequest("invalid request without examId");
                }
                // Returns at most one collection report: the newest published one for the exam,
                // optionally for a single record.
                StringBuilder sb = new StringBuilder()
                    .Append("SELECT * FROM fsconnect_collection_report ")
                    .Append(" WHERE ExamUid = @ExamId AND Status = 1 ");
                // The same positive-integer rule as in GetReportScores decides whether the record
                // filter is added.
                if (!string.IsNullOrWhiteSpace(recordId) && int.TryParse(recordId, out int record) && record > 0)
                {
                    sb.Append($" AND RecordId = {record} ");
                }
                sb.Append(" ORDER BY CreatedAt DESC LIMIT 1;");
                var defaultAPIToken = _configuration.GetStringValue("DefaultAPIToken");
                var data = await _dbContext.ReportRepo.Connection.QueryFirstOrDefaultAsync<ReportCollection>(
                   sql: sb.ToString(),
                   param: new { ExamId = examId });
                // With no match, the action answers Ok with a null body and no token is appended.
                if (data != null)
                {
                    data.Path = data.Path + $"?token={defaultAPIToken}";
                }
                return Ok(data);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }
    }



}
