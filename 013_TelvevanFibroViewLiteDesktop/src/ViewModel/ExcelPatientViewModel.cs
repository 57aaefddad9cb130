/*
 * Imports spreadsheet rows of patient lab values, matches each row to a patient or creates one,
 * computes AMAP and FAST scores, and writes one score report file per scored row. OnSetpayload
 * hands the rows to CheckExcelData on a background task. For each row that yields scores,
 * CheckExcelData pushes the row's view model onto scoreReportCQ, and a polling loop started by the
 * constructor drains that queue one item at a time through CreateScoreReport. CreateScoreReport
 * renders the report with Telerik Reporting via GetReport and GetReportSource, then saves it under
 * the workspace's ScoreReport folder with a name built from a DotLiquid template. Rendering and
 * file writes share the static _lockObj, and _streams and _filePath carry state from CreateStream
 * to GetReportFormat.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using DotLiquid;
using Telvevan.Core;
using Telvevan.Core.Common;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Telvevan.Core.Enums;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Model;
using Telvevan.FSConnect.Localization;
using Telerik.Reporting;
using Telerik.Reporting.Processing;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Excel患者导入评分ViewModel。
    /// </summary>
    public class ExcelPatientViewModel
        : PopupViewModel
    {
        /// <summary>
        /// Clone of the shared configuration; the Options accessors read and write this copy, so
        /// edits made through BatchExamFileName stay out of _configuration.
        /// </summary>
        private IConfiguration _copy;
        private ILanguageManager _langManager;
        private IPatientClientService _patientService;
        private IExamService _examService;
        private IScoreMedicalService _scoreMedicalService;
        private IScoreIllustrateService _scoreIllustrateService;
        private IReportTemplateManager _reportTemplateManager;
        /// <summary>
        /// Records, keyed by calling property name, which options have been changed through
        /// SetValue.
        /// </summary>
        private IDictionary<string, bool> _dirtyCheck = new Dictionary<string, bool>();
        private IWorkspace _workspaceService;
        /// <summary>
        /// Page streams opened by CreateStream during one image render; GetReportFormat reads their
        /// file names and CloseStreams empties the list.
        /// </summary>
        private List<Stream> _streams = new List<Stream>();
        /// <summary>
        /// Rows whose scoring succeeded and that are waiting for report generation; CheckExcelData
        /// fills it and the loop from DisposeScoreReportCQ drains it.
        /// </summary>
        private ConcurrentQueue<PatientScoresViewModel> scoreReportCQ;
        /// <summary>
        /// Passed to GetReport to pick JPEG, TIFF or PDF output; any value other than JPEG or TIFF
        /// renders PDF.
        /// </summary>
        private ReportPublishFormat chosenExportFormat;//图片类型
        /// <summary>
        /// Path of the most recent temp file made by CreateStream, used by GetReportFormat when no
        /// page stream names were collected.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Static, so rendering and report writes are serialized across every instance of this view
        /// model, not just within one.
        /// </summary>
        private static object _lockObj = new object();
        private string scoreReportTemple;
        private int patientExamIndex;
        private int patientExamCount;
        private string message;
        private ObservableCollection<PatientScoresViewModel> patientScoreViewModels;

        public ExcelPatientViewModel(IServiceContainer container)
            : base(container)
        {
            _copy = _configuration.Clone();
            _langManager = container.Resolve<ILanguageManager>();
            _patientService = container.Resolve<IPatientClientService>();
            _examService = container.Resolve<IExamService>();
            _scoreMedicalService = _container.Resolve<IScoreMedicalService>();
            _scoreIllustrateService = _container.Resolve<IScoreIllustrateService>();
            // The template manager receives the clone as its "conf" parameter, so it works against
            // the same copy the option accessors edit.
            _reportTemplateManager = _container.Resolve<IReportTemplateManager>(new NamedParameter("conf", _copy));
            _workspaceService = _container.Resolve<IWorkspace>();
            scoreReportCQ = new ConcurrentQueue<PatientScoresViewModel>();
            PatientScoreViewModels = new ObservableCollection<PatientScoresViewModel>();
            // The consumer loop starts before any payload arrives, so rows are picked up as soon
            // as CheckExcelData enqueues them.
            DisposeScoreReportCQ();
        }

        /// <summary>
        /// 处理Excel队列任务
        /// </summary>
        private void DisposeScoreReportCQ()
        {
            try
            {
                // The loop has no exit condition. Every 100 ms it takes at most one item and
                // awaits its report before polling again, so reports are generated one after
                // another in enqueue order.
                Task.Run((async () =>
                {
                    while (true)
                    {
                        await Task.Delay(100);
                        if (scoreReportCQ.TryDequeue(out PatientScoresViewModel resultData))
                        {
                            await CreateScoreReport(resultData);
                        }

                    }
                }));
            }
            catch (Exception ex)
            {
                // CreateScoreReport handles its own exceptions, so the loop keeps running after a
                // failed report.
                _log.Error(ex);
                ShowErrorMessage(ex);
            }
        }

        protected override void OnSetpayload(object payload)
        {
            if (payload != null)
            {
                // PatientExamCount is set before processing starts, so the view can show
                // PatientExamIndex against the total.
                IEnumerable<PatientScore> data = payload as IEnumerable<PatientScore>;
                PatientExamCount = data.Count();
                // Row processing runs off the calling thread, and OnSetpayload returns before any
                // row is handled.
                Task.Run((async () =>
                {
                    await CheckExcelData(data);
                }));

            }
        }

        /// <summary>
        /// 检查Excel数据
        /// </summary>
        /// <param name="patientScores"></param>
        private async Task CheckExcelData(IEnumerable<PatientScore> patientScores)
        {
            try
            {
                // Null or empty input does nothing, leaving Message and the row list unchanged.
                if (patientScores != null && patientScores.Any())
                {
                    var count = 0;
                    foreach (var item in patientScores)
                    {
                        // Each row waits 700 ms before processing, so 10 rows take at least 7
                        // seconds on top of the service calls.
                        await Task.Delay(700);
                        PatientScoresViewModel ExcelDataItem = new PatientScoresViewModel();
                        // count is the 1-based row number within this payload and is used in
                        // messages, while PatientExamIndex is the progress value bound to the
                        // view.
                        count++;
                        PatientExamIndex++;
                        Message = string.Format("开始处理Excel第{0}行数据 - 姓名：{1} - Code:{2}", count, item.Name, item.Code);
                        _log.Info(string.Format("开始处理Excel第{0}行数据 - 姓名：{1} - Code:{2}", count, item.Name, item.Code));
                        if (PatientScoreViewModels == null)
                        {
                            PatientScoreViewModels = new ObservableCollection<PatientScoresViewModel>();
                        }
                        //根据Code查询患者信息
                        //如果Code为空则新增一个新的患者信息
                        if (string.IsNullOrEmpty(item.Code))
                        {
                            //新增患者信息
                            Patient patient = new Patient
                            {
                                Code = item.Code,
                                LastName = item.Name,
                                DateOfBirth = item.DateOfBirthday?.ToDateTime(),
                                Gender = GenderHelper.ConvertToGenderEnum(item.Gender),
                                DM_New = DMHelper.ConvertToDMEnum(item.DM_New)
                            };
                            // A row without a code attempts to create a new patient and is not
                            // scored; it is marked with the no-bound-report message.
                            Patient createPatient = await AddPatient(patient);
                            if (createPatient != null)
                            {
                                _log.Info($"从Excel导入患者，新增 - 姓名：{createPatient.LastName}{createPatient.FirstName}， - Code：{createPatient.Code}");
                            }
                            ExcelDataItem.PatientScoreMessage = new PatientScoreMessage
                            {
                                ErrorMessage = "未找到该患者代码绑定的报告"
                            };
                        }
                        else
                        {
                            // Lookup is by code, and only the first returned patient is used when
                            // several match.
                            Patient exitPatient = (await _patientService.GetByCode(item.Code))
                                .FirstOrDefault();
                            if (exitPatient != null)
                            {
                                _log.Info($"姓名:{exitPatient.LastName}{exitPatient.FirstName}存在,查询是否绑定Exam报告");
                                // CheckPatientExam returns the patient's latest exam, or null when
                                // there is none or the lookup fails.
                                Exam bindExam = await CheckPatientExam(exitPatient.Code);
                                if (bindExam != null)
                                {
                                    _log.Info($"患者绑定最新的报告为:EXamUID:{bindExam.ExamUID}");
                                    _log.Info("尝试生成评分报告");
                                    // Lab values come from the spreadsheet row, while birth date,
                                    // gender and diabetes status come from the stored patient, so
                                    // the row's values for those three fields do not affect the
                                    // score.
                                    ScoreCaculatorReq scoreCaculatorReq = new ScoreCaculatorReq
                                    {
                                        ScoreTypeList = new List<ScoreIllustrateEnum>
                                        {
                                            ScoreIllustrateEnum.AMAP,
                                            ScoreIllustrateEnum.FAST
                                        },
                                        ALB = item.ALB,
                                        ALT = item.ALT,
                                        AST = item.AST,
                                        PLT = item.PLT,
                                        TBIL =  item.TBIL,
                                        DateOfBirth = exitPatient.DateOfBirth.ToDateTime(),
                                        ExamUID = bindExam.ExamUID,
                                        Gender = exitPatient.Gender,
                                        PatientID = bindExam.PatientId.ToInt(),
                                    };
                                    // Tri-state mapping: Is gives true, No gives false, and any
                                    // other value leaves DM null.
                                    switch (exitPatient.DM_New)
                                    {
                                        case IsOrNotEnum.Is:
                                            scoreCaculatorReq.DM = true;
                                            break;
                                        case IsOrNotEnum.No:
                                            scoreCaculatorReq.DM = false;
                                            break;
                                        default:
                                            scoreCaculatorReq.DM = null;
                                            break;
                                    }
                                    var result = await _scoreMedicalService.ScoreCaculatorNewest(scoreCaculatorReq);
                                    var scoreResult = result?.PatientScoreViewModel;
                                    // A missing result or an empty score set shows a message box,
                                    // but the row is still listed; the two checks below run
                                    // independently of this one.
                                    if (scoreResult == null || scoreResult.ScoreResult.Count <= 0)
                                    {
                                        _log.Error($"姓名：{exitPatient.LastName}{exitPatient.FirstName} - ExamUid：{bindExam.ExamUID} 生成失败，请检查参数是否完整");
                                        ShowMessage("添加失败，请检查参数是否完整");
                                    }
                                    if (!string.IsNullOrEmpty(result?.ErrorMessage))
                                    {
                                        // Line breaks are removed so the service error fits the
                                        // single-line status text, which is later copied into the
                                        // row's Message.
                                        Message = result.ErrorMessage.Replace("\r\n", "").Replace("\n", "");
                                    }
                                    if (scoreResult != null && scoreResult.ScoreResult.Count > 0)
                                    {
                                    // These flags record which of the two requested scores came
                                    // back; CreateScoreReport builds a report only when at least
                                    // one is set.
                                    ExcelDataItem.IsCreatedFAST = scoreResult.ScoreResult.Where(s => s.Key == ScoreIllustrateEnum.FAST).Count() > 0;
                                    ExcelDataItem.IsCreatedAMAP = scoreResult.ScoreResult.Where(s => s.Key == ScoreIllustrateEnum.AMAP).Count() > 0;
                                    // The whole service result is kept on the row, because
                                    // CreateScoreReport later reads the score view model back from
                                    // it.
                                    ExcelDataItem.PatientScoreMessage = result;
                                    _log.Info("生成评分成功");
                                    _log.Info("生成评分评分报告中...");
                                    PatientScoreViewModel scoreViewModel = new PatientScoreViewModel
                                    {
                                        RecordID = scoreResult.RecordID,
                                        DateTime = scoreResult.DateTime,
                                        ScoreResult = scoreResult.ScoreResult,
                                        Age = scoreResult.Age,
                                        Gender = scoreResult.Gender,
                                        DM = scoreResult.DM,
                                        ReportStatus = scoreResult.ReportStatus
                                    };
                                    // Only rows with at least one score are queued, and the
                                    // background loop can render them while later rows are still
                                    // being processed.
                                    scoreReportCQ.Enqueue(ExcelDataItem);
                                    PatientScoreTempViewModel patientScoreTempViewModel = new PatientScoreTempViewModel(scoreViewModel);
                                    }
                                }
                                else
                                {
                                    _log.Info($"姓名:{exitPatient.LastName}{exitPatient.FirstName}未绑定Exam报告");
                                    ExcelDataItem.PatientScoreMessage = new PatientScoreMessage
                                    {
                                        ErrorMessage = "未找到该患者代码绑定的报告"
                                    };
                                }
                            }
                            else
                            {
                                //新增患者信息
                                Patient patient = new Patient
                                {
                                    Code = item.Code,
                                    LastName = item.Name,
                                    DateOfBirth = item.DateOfBirthday?.ToDateTime(),
                                    Gender = GenderHelper.ConvertToGenderEnum(item.Gender),
                                    DM_New = DMHelper.ConvertToDMEnum(item.DM_New)
                                };
                                // An unknown code attempts to create a patient with that code; as
                                // in the empty-code case, the row gets the no-bound-report
                                // message.
                                Patient createPatient = await AddPatient(patient);
                                if (createPatient != null)
                                {
                                    _log.Info($"从Excel导入患者，新增 - 姓名：{createPatient.LastName}{createPatient.FirstName}， - Code：{createPatient.Code}");
                                }
                                ExcelDataItem.PatientScoreMessage = new PatientScoreMessage
                                {
                                    ErrorMessage = "未找到该患者代码绑定的报告"
                                };
                            }
                            // The completion text is set only for rows that had a code; a row
                            // without a code keeps the start message as its Message.
                            Message = string.Format("处理Excel第{0}行数据 - 姓名：{1} - Code:{2} - 完毕", count, item.Name, item.Code);
                        }
                        // These display fields are copied for every row, whichever branch ran, so
                        // rows that were not scored still appear with their input values.
                        ExcelDataItem.ALB = item.ALB;
                        ExcelDataItem.ALT = item.ALT;
                        ExcelDataItem.AST = item.AST;
                        ExcelDataItem.Code = item.Code;
                        ExcelDataItem.DateOfBirthday = item.DateOfBirthday;
                        ExcelDataItem.DM = DMHelper.ConvertToDMEnum(item.DM_New)?.GetDescription();
                        ExcelDataItem.Gender = GetDisplayGender(GenderHelper.ConvertToGenderEnum(item.Gender));
                        ExcelDataItem.Message = Message;
                        ExcelDataItem.Name = item.Name;
                        ExcelDataItem.PLT = item.PLT;
                        ExcelDataItem.TBIL = item.TBIL;
                        // Rows are added once processing finishes, so the list order follows the
                        // spreadsheet order.
                        PatientScoreViewModels.Add(ExcelDataItem);
                    }
                    Message = "处理完毕";
                }
            }
            catch (Exception ex)
            {
                // An exception in any row ends the loop; the remaining rows are neither processed
                // nor listed.
                CustomMessageBox.Show(ex.Message, null, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                _log.Error(ex);
            }
        }

        /// <summary>
        /// 生成评分报告
        /// </summary>
        /// <param name="resultData"></param>
        private async Task CreateScoreReport(PatientScoresViewModel resultData)
        {
            try
            {
                // A report is produced only when scoring returned FAST or AMAP.
                bool IsCreated = resultData.IsCreatedFAST || resultData.IsCreatedAMAP;
                if (resultData != null && IsCreated)
                {
                    // The score stored by CheckExcelData is copied into a fresh
                    // PatientScoreViewModel; of its values, only RecordID reaches the report
                    // source.
                    var result = resultData.PatientScoreMessage?.PatientScoreViewModel;
                    _log.Info("生成评分成功");
                    _log.Info("生成评分评分报告中...");
                    PatientScoreViewModel scoreViewModel = new PatientScoreViewModel
                    {
                        RecordID = result.RecordID,
                        DateTime = result.DateTime,
                        ScoreResult = result.ScoreResult,
                        Age = result.Age,
                        Gender = result.Gender,
                        DM = result.DM,
                        ReportStatus = result.ReportStatus
                    };
                    PatientScoreTempViewModel patientScoreTempViewModel = new PatientScoreTempViewModel(scoreViewModel);
                    await _scoreIllustrateService.GetScoreCaculatorRecord(patientScoreTempViewModel.RecordID);
                    // BatchExamFileName is a DotLiquid template rendered against the properties of
                    // the queued row to give the base file name.
                    string fileName = Template.Parse(BatchExamFileName).Render(Hash.FromAnonymousObject(resultData), null);
                    // format receives the extension including its dot, such as ".pdf", which is
                    // appended to the file name below.
                    byte[] pdfBuffer = GetReport(patientScoreTempViewModel, out string format, false, chosenExportFormat);
                    // These characters are stripped from the whole path, not only from the name;
                    // for example, a rendered name "A?B" becomes "AB".
                    string invalidNameChars = "[<>&\"'?]";
                    string txtsavepath = string.Format("{0}/ScoreReport/{1}{2}", _workspaceService?.Root, fileName, format);
                    Regex rg = new Regex(invalidNameChars);
                    var newtxtsavepath = rg.Replace(txtsavepath, "");
                    string reportDirectory = Path.GetFullPath(string.Format("{0}/ScoreReport/", _workspaceService?.Root));
                    // After stripping, the full path must still lie under the ScoreReport folder.
                    // A rendered name containing "..\" segments would resolve elsewhere, so it is
                    // logged and skipped.
                    if (!Path.GetFullPath(newtxtsavepath).StartsWith(reportDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        _log.Error($"生成失败，文件路径不在ScoreReport目录内 -  RecordID : {result.RecordID}");
                        return;
                    }

                    // The output folder is created on first use.
                    if (!Directory.Exists(string.Format("{0}/ScoreReport/", _workspaceService?.Root)))
                    {
                        Directory.CreateDirectory(string.Format("{0}/ScoreReport/", _workspaceService?.Root));
                    }
                    if (newtxtsavepath == null)
                    {
                        newtxtsavepath = "";
                    }
                    // FileMode.Create replaces any existing file, so rows that render to the same
                    // file name overwrite earlier reports.
                    using (FileStream fileStream = new FileStream(newtxtsavepath, FileMode.Create))
                    {
                        if (pdfBuffer == null)
                        {
                            _log.Error($"生成失败 -  RecordID : {result.RecordID}");
                            return;
                        }
                        // The write takes the same lock as rendering.
                        lock (_lockObj)
                        {
                            fileStream.Write(pdfBuffer, 0, pdfBuffer.Length);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                ShowErrorMessage(e);
            }
        }

        /// <summary>
        /// Reads the license mode by blocking until the asynchronous configuration read completes,
        /// and returns true only for OpenSource. Errors are shown, logged and rethrown, so callers
        /// such as GetReportSource and ScoreReportTemple fail with them.
        /// </summary>
        private bool GetLicenseModel()
        {
            try
            {
                LicenseModeEnum licModel = LicenseModeEnum.Normal;
                Task.Run((async () => { licModel = await _configurationService.Get<LicenseModeEnum>("Reporting.Standard.LicenseModel"); })).Wait();
                return Equals(LicenseModeEnum.OpenSource, licModel);
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
                _log.Error(ex);
                throw;
            }
        }

        public string GetDisplayGender(Gender? gender)
        {
            // The gender's description is returned, or an empty string for null, so the row always
            // gets non-null text.
            string str = gender.HasValue ? gender.GetValueOrDefault().GetDescription() : null;
            if (str == null)
                str = string.Empty;
            return str;
        }


        /// <summary>
        /// 新增患者信息
        /// </summary>
        /// <param name="patient"></param>
        private async Task<Patient> AddPatient(Patient patient)
        {
            // Returns the created patient, or null when the input is null, the service returns
            // null, or the call throws. Failures are shown to the user but do not stop the row
            // loop.
            try
            {
                if (patient != null)
                {
                    Patient data = await _patientService.Create(patient);
                    if (data != null)
                    {
                        _log.Info($"导入患者成功-姓名：{data.LastName}{data.FirstName} - Code：{data.Code}");
                        return data;
                    }
                    return default;
                }
                return default;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowErrorMessage(ex);
                return null;
            }
        }

        /// <summary>
        /// 检查病人检查单数量
        /// </summary>
        /// <param name="patientCode"></param>
        /// <returns></returns>
        private async Task<Exam> CheckPatientExam(string patientCode)
        {
            try
            {
                if (!string.IsNullOrEmpty(patientCode))
                {
                    // The full exam is loaded only when the summary reports at least one exam and
                    // a latest exam ID; every other case, including exceptions, yields null.
                    var info = await _patientService.GetPatientExamCount(patientCode);
                    if (info != null && info.examCount > 0)
                    {
                        string exam = info.LatestESUID;
                        if (!string.IsNullOrEmpty(exam))
                        {
                            return await _examService.GetById(exam);
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowErrorMessage(ex);
                return null;
            }
        }



        /// <summary>
        /// Renders the report as images and returns the first page's bytes, or null on failure. It
        /// holds _lockObj throughout because _streams and _filePath are shared with CreateStream.
        /// </summary>
        private byte[] GetReportFormat(ReportProcessor reportProcessor, UriReportSource source, Hashtable deviceInfo, out string docName)
        {
            lock (_lockObj)
            {
                // RenderReport calls CreateStream for each output stream, and each call opens a
                // new temp file added to _streams.
                bool result = reportProcessor.RenderReport("IMAGE", source, deviceInfo, CreateStream, out docName);
                // A multi-page image gives its first page, as the JPEG publish takes page 0; the
                // other page files are deleted.
                var pagePaths = _streams.OfType<FileStream>().Select(s => s.Name).ToList();
                // Streams are closed before any file is read or deleted, since open FileStreams
                // keep the files in use.
                CloseStreams();
                // Falls back to the last path set by CreateStream when no FileStream names were
                // collected.
                _filePath = pagePaths.FirstOrDefault() ?? _filePath;
                pagePaths.Skip(1).Where(File.Exists).ToList().ForEach(File.Delete);
                if (result && File.Exists(_filePath))
                {
                    // The temp file is removed after reading, so only the returned bytes remain.
                    var buf = File.ReadAllBytes(_filePath);
                    File.Delete(_filePath);
                    return buf;
                }
                else
                {
                    _log.Error("Publish jepg report failed.");
                    if (File.Exists(_filePath))
                    {
                        File.Delete(_filePath);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Closes every stream in _streams and empties the list, so the next render starts with no
        /// leftover streams.
        /// </summary>
        private void CloseStreams()
        {
            foreach (Stream stream in _streams)
            {
                stream.Close();
            }
            _streams.Clear();
        }

        private System.IO.Stream CreateStream(string name, string extension, Encoding encoding, string mimeType)
        {
            string path = Path.GetTempPath();
            // Files go in the system temp folder as name, underscore, a yyyyMMddHHmmss stamp, a
            // dot and the extension; for example, name "Report" with extension "jpeg" gives
            // "Report_<stamp>.jpeg". The stamp has one-second resolution.
            _filePath = Path.Combine(path, name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension);
            FileStream stream = new FileStream(_filePath, FileMode.Create);
            _streams.Add(stream);
            return stream;
        }

        private byte[] GetReport(PatientScoreTempViewModel score, out string format, bool isSpleenExam, ReportPublishFormat reportPublishFormat)
        {
            // Returns the rendered bytes and sets format to the matching file extension; null
            // signals failure from render errors or exceptions.
            format = string.Empty;
            try
            {
                UriReportSource source = GetReportSource(score);
                var reportProcessor = new ReportProcessor();
                var deviceInfo = new Hashtable();
                RenderingResult result = null;
                // The image formats go through GetReportFormat at 96 DPI, while PDF and any other
                // format render in memory.
                switch (reportPublishFormat)
                {
                    case ReportPublishFormat.JPEG:
                        format = ".jpeg";
                        deviceInfo["OutputFormat"] = "jpeg";
                        deviceInfo["DpiX"] = 96;
                        deviceInfo["DpiY"] = 96;
                        var docName = string.Empty;
                        return GetReportFormat(reportProcessor, source, deviceInfo, out docName);
                    case ReportPublishFormat.TIFF:
                        format = ".TIF";
                        deviceInfo["DpiX"] = 96;
                        deviceInfo["DpiY"] = 96;
                        deviceInfo["OutputFormat"] = "TIF";
                        var docNameTIf = string.Empty;
                        return GetReportFormat(reportProcessor, source, deviceInfo, out docNameTIf);
                    case ReportPublishFormat.PDF:
                    default:
                        // The PDF render shares _lockObj with image rendering, so only one render
                        // runs at a time.
                        lock (_lockObj)
                        {
                            {
                                format = ".pdf";
                                result = reportProcessor.RenderReport("PDF", source, deviceInfo); //PDF
                            }
                        }
                        if (result.HasErrors)
                        {
                            // Only the first error is logged.
                            _log.Error(result.Errors[0]);
                            return null;
                        }
                        else
                        {
                            return result.DocumentBytes;
                        }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// 生成评分预览报告
        /// </summary>
        /// <param name="score"></param>
        /// <returns></returns>
        private UriReportSource GetReportSource(PatientScoreTempViewModel score)
        {
            // The template is chosen by license mode: OpenSource uses
            // ScorePublicWelfareReportTemplate, and every other mode uses ScoreReportTemplate.
            UriReportSource source = null;
            if (GetLicenseModel())
            {
                source = new UriReportSource
                {
                    Uri = _configuration.GetStringValue("ScorePublicWelfareReportTemplate")
                };
            }
            else
            {
                source = new UriReportSource
                {
                    Uri = _configuration.GetStringValue("ScoreReportTemplate")
                };
            }
            // The score record ID is passed to the template as the RecordID report parameter.
            source.Parameters.Add(new Telerik.Reporting.Parameter("RecordID", score.RecordID));
            // The image parameters USImage1 through USImage6 are all set to "blank.png".
            for (int i = 1; i <= 6; i++)
            {
                source.Parameters.Add(new Telerik.Reporting.Parameter(string.Format("USImage{0}", i), "blank.png"));
            }
            return source;
        }

        #region 

        /// <summary>
        /// 评分报告模板
        /// </summary>
        public string ScoreReportTemple
        {
            get
            {
                // Each get re-reads the shared _configuration, not the clone, under the current
                // license mode and overwrites the backing field.
                if (GetLicenseModel())
                {
                    scoreReportTemple = _configuration.GetValue<string>("ScorePublicWelfareReportTemplate");
                }
                else
                {
                    scoreReportTemple = _configuration.GetValue<string>("ScoreReportTemplate");
                }
                return scoreReportTemple;
            }
            set
            {

                SetProperty(ref scoreReportTemple, value);
                // The value is saved under whichever key the license mode selects, so the same
                // property writes to different keys depending on that setting.
                if (GetLicenseModel())
                {
                    _configuration.SetValue("ScorePublicWelfareReportTemplate", value);
                }
                else
                {
                    _configuration.SetValue("ScoreReportTemplate", value);
                }
            }
        }

        #region Options

        private T GetValue<T>(string key)
        {
            // Options are read from the clone, not from the shared configuration.
            return _copy.GetValue<T>(key);
        }

        private void SetValue<T>(string key, T value, [CallerMemberName] string caller = "")
        {
            // Writes to the clone and marks the calling property as dirty; for example, setting
            // BatchExamFileName records "BatchExamFileName" as true, whether or not it was already
            // present.
            _copy.SetValue(key, value);
            if (!_dirtyCheck.TryGetValue(caller, out bool _))
            {
                _dirtyCheck.Add(caller, true);
            }
            else
            {
                _dirtyCheck[caller] = true;
            }
        }



        /// <summary>
        /// 批量报告导出文件名
        /// </summary>
        public string BatchExamFileName
        {
            // Read from the clone on every get and used by CreateScoreReport as the DotLiquid
            // file-name template.
            get { return GetValue<string>("OtherSetting.BatchExamFileName"); }
            set { SetValue("OtherSetting.BatchExamFileName", value); OnPropertyChanged("BatchExamFileName"); }
        }


        /// <summary>
        /// PatientExamIndex
        /// </summary>
        public int PatientExamIndex
        {
            get
            {
                return patientExamIndex;
            }
            set
            {
                // CheckExcelData increments this once per row; together with PatientExamCount it
                // gives progress such as 3 of 10.
                SetProperty(ref patientExamIndex, value);
            }
        }

        /// <summary>
        /// PatientExamCount
        /// </summary>
        public int PatientExamCount
        {
            get
            {
                return patientExamCount;
            }
            set
            {
                // Set from the payload's row count before processing starts.
                SetProperty(ref patientExamCount, value);
            }
        }




        /// <summary>
        /// Message
        /// </summary>
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                // Status text that is updated as rows are processed and also stored on each row;
                // after the last row it holds the completion message.
                SetProperty(ref message, value);
            }
        }

        /// <summary>
        /// PatientScoreViewModels
        /// </summary>
        public ObservableCollection<PatientScoresViewModel> PatientScoreViewModels
        {
            get
            {
                return patientScoreViewModels;
            }
            set
            {
                // Rows listed in processing order; CheckExcelData recreates the collection if it
                // is null.
                SetProperty(ref patientScoreViewModels, value);
            }
        }


        #endregion

        #endregion
    }
}
