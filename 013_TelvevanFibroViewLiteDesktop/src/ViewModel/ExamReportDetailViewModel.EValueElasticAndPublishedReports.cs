/*
 * Drives the report-detail actions for a selected exam: deleting it with an audit entry, loading
 * E-value reminder settings from the server and showing the E-value and QC alarm windows, syncing
 * the bound device list into local configuration, loading and persisting the chosen elastic image,
 * and loading published report and score-report PDFs. The alarms depend on settings, on IsActive,
 * on the exam's organ and status and, for the E-value window, on a stored "do not show again
 * today" date. Report files are read first from a cache keyed by hash ID and downloaded only on a
 * cache miss. Most async methods catch their own exceptions and log them or show a message, so
 * callers receive null or simply no change instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Command;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Newtonsoft.Json.Linq;
using Task = System.Threading.Tasks.Task;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// IsBusy is raised before any work and cleared in finally, so it is reset even on the
        /// early return below or when a service call throws.
        /// </summary>
        private async Task DeleteInternal()
        {
            try
            {
                IsBusy = true;
                // The UID is captured once so the audit entry and success message name the deleted
                // exam even after the refresh below changes the selection.
                var uid = SelectedExam?.GetExam()?.ExamUID;
                // Without an exam UID there is nothing to delete; returning here still runs
                // finally and clears IsBusy.
                if (string.IsNullOrEmpty(SelectedExam?.GetExam()?.ExamUID)) { return; }
                // Starts as an empty Institution, so a device with no bound institution still
                // sends a non-null institution object in the request.
                Institution device = new Institution();
                // The device property named by BindInstitutionID holds the institution ID; when it
                // is absent the empty Institution above is kept.
                var key = await _devicePropertyService.GetByDeviceAndProperty(SelectedExam?.Device,
                    Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID));
                if (key != null)
                {
                    device = await _institutionService.QueryByInstitutionIdAsync(key.Value);
                }

                // The delete request carries the exam plus the current user and institution as
                // extra context.
                var model = new ExtendMessageData<Exam>()
                {
                    UserInfo = _userManager?.CurrentUser,
                    MessgaeData = SelectedExam?.GetExam(),
                    ExtendAdditional = new ExtendProperty()
                    {
                        User = _userManager?.CurrentUser,
                        Institution = device
                    }
                };
                var result = await _examService.DeleteModel(model);
                // The audit entry is written for both true and false results; if DeleteModel
                // throws, control jumps to catch and no audit entry is written.
                await _userManager.CreateAuditLog(new AuditLog()
                {
                    Place = "检查报告管理",
                    Operate =
                        $"删除一条报告信息,报告ID:{uid},患者姓名:{SelectedExam?.GetExam()?.Patient?.FullName}",
                    Result = result ? "成功" : "失败"
                });
                // A false result is recorded only in the audit log; the user sees no message in
                // that case.
                if (result)
                {
                    // In real-time mode the list reload is awaited; otherwise the search is queued
                    // on the UI dispatcher at ApplicationIdle, so it runs after pending UI work
                    // and is not awaited here.
                    if (IsRealTime)
                    {
                        await OnRefresh();
                    }
                    else
                    {
                        ExecuteOnUIThread(() => OnSearchExam(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }

                    ShowMessage($"成功删除一条报告信息,报告ID:{uid}");
                }
            }
            catch (Exception e)
            {
                ShowMessage(e.Message ?? "");
            }
            finally
            {
                IsBusy = false;
            }
        }


        /// <summary>
        /// Delete is allowed only for a selected exam whose report is not Confirmed.
        /// </summary>
        private bool CanDelete()
        {
            return SelectedExam != null && SelectedExam.ReportStatus != ReportStatus.Confirmed;
        }

        /// <summary>
        /// Scoring needs a selected exam with a patient ID and at least one score type in
        /// medicTypeByScoreTypeReqs.
        /// </summary>
        private bool CanAddScore()
        {
            return SelectedExam != null && SelectedExam.PatientId != null &&
                   medicTypeByScoreTypeReqs.ScoreTypes != null && medicTypeByScoreTypeReqs.ScoreTypes.Count > 0;
        }


        #region 评论操作

        /// <summary>
        /// Reads the EValueReminder parameter as a JSON object whose MaxValue, Text, Width and
        /// Height fields are each optional. Any failure, such as a network error or non-JSON text,
        /// is logged and not rethrown, and values assigned before the failure stay in place.
        /// </summary>
        private async Task LoadEValueReminderParamAsync()
        {
            try
            {
                var webClient = new WebClient();
                var api = Configuration.GetStringValue("Server.EndPoint");
                var response = await webClient.Get<string>($"{api}/api/config/GetConfigParamValue/EValueReminder");
                // A response that is not a JSON object makes Parse throw, which lands in the catch
                // below.
                JObject json = JObject.Parse(response.Value);
                double? MaxValue = json["MaxValue"]?.Value<double>();
                // A present MaxValue becomes the alarm threshold and is also written to local
                // configuration under OtherSetting.EMaxValue and saved.
                if (MaxValue != null)
                {
                    EValueMax = MaxValue.Value;
                    _configuration.SetValue<double>("OtherSetting.EMaxValue", EValueMax);
                    _configuration.Save();
                }
                
                // Assigned unconditionally, so a response without Text resets the reminder text to
                // null.
                EValueReminder_Text = json["Text"]?.ToString();
                double? width = json["Width"]?.Value<double>();
                double? height = json["Height"]?.Value<double>();
                // Both dimensions are required; a response with only one leaves EValueViewSize
                // unchanged.
                if (width != null && height != null)
                {
                    EValueViewSize = new Size(width.Value, height.Value);
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        #endregion

        #region E值报警

        /// <summary>
        /// Read on every access from _copy, so the value reflects that settings object at the
        /// moment of the call.
        /// </summary>
        public bool EQCWarnEnable
        {
            get { return _copy.GetValue<bool>("OtherSetting.EQCWarnEnable"); }
        }


        public bool EValueWarnEnable
        {
            get { return _copy.GetValue<bool>("OtherSetting.EValueWarnEnable"); }
        }


        private string EValueReminder_Text { get; set; }

        /// <summary>
        /// The alarm is skipped when EValueDayTip holds today's date. A missing or unparsable value
        /// leaves toDay at DateTime.MinValue, which never equals DateTime.Today, so the window
        /// opens.
        /// </summary>
        private void OpenEValueAlarmView()
        {
            DateTime toDay = DateTime.MinValue;

            if (DateTime.TryParse(_configuration.GetStringValue("EValueDayTip"), out DateTime eleDay))
            {
                toDay = eleDay;
            }

            _log.Info($"{toDay}  toDat {DateTime.Today} ");
            if (DateTime.Today == toDay)
            {
                return;
            }

            // A new ChildWindowCommand is resolved on each call with these options.
            // SetEValueWarnEnable receives the window's result when the window closes.
            _alertMessageCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                new OpenWindowOptions()
                {
                    View = "EValueAlarmView",
                    Size = EValueViewSize,
                    Title = "E值提示",
                    OpenModal = true,
                    CanClose = true,
                    CanExecute = () => true,
                    Callback = SetEValueWarnEnable
                }));
            // The reminder text is passed as the command parameter for the window to display.
            _alertMessageCommand?.Execute(EValueReminder_Text);
        }


        /// <summary>
        /// Only a Payload that is the boolean true stores today's date. A false or non-bool
        /// payload, or a null result, leaves the stored day as it was, so the alarm can show again.
        /// </summary>
        private void SetEValueWarnEnable(ChildWindowResult result)
        {
            if (result?.Payload is bool isChecked && isChecked)
            {
                // The yyyy-MM-dd text is read back by DateTime.TryParse in OpenEValueAlarmView and
                // compared with DateTime.Today.
                _configuration.SetValue<string>("EValueDayTip", DateTime.Today.ToString("yyyy-MM-dd"));
                _configuration.Save();
            }
        }

        /// <summary>
        /// Example: with EValueMax 10, an unconfirmed liver exam with eValue "12.3" opens the
        /// alarm, while "9.5" or a non-numeric "-" does nothing. Any exception from these checks or
        /// from opening the window is swallowed, so the caller is never interrupted.
        /// </summary>
        private void ShowEValueAlarm(string eValue, ReportStatus? reportStatus)
        {
            try
            {
                if (IsActive && EValueWarnEnable && Double.TryParse(eValue, out double eValue2))
                {
                    if (reportStatus != ReportStatus.Confirmed && SelectedExam._exam.Organ == Organ.Liver)
                    {
                        if (eValue2 >= EValueMax)
                        {
                            OpenEValueAlarmView();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The return value tells the caller whether to carry on normally. It is true when QC
        /// warnings are off, the view is inactive, the exam has not passed, or the organ is not
        /// Liver. Otherwise the QC alarm is opened and false is returned.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ShowQCView()
        {
            if (!EQCWarnEnable)
            {
                return true;
            }

            if (IsActive)
            {
                if (!SelectedExam.IsPassed)
                {
                    return true;
                }

                if (SelectedExam._exam.Organ != Organ.Liver)
                {
                    return true;
                }

                await OpenQCAlarmView(() =>
                {
                    // The callback starts publishing on a thread-pool task it does not await. The
                    // task publishes with false as the second argument, waits one second, then
                    // loads the published report for display.
                    Task.Run(async () =>
                    {
                        await PublishInternal(SelectedExam, false);
                        await Task.Delay(1000);
                        await RaiseShowPublishedReport();
                    });
                });

                return false;
            }

            return true;
        }

        #endregion


        /// <summary>
        /// Fills the TargetDevices setting with a comma-joined list of serial numbers. It uses the
        /// cached CurrentUserActivatesDevice list when that list is non-empty, and otherwise asks
        /// the device property service for devices whose BindInstitutionID equals the user's
        /// institution.
        /// </summary>
        private async Task BindClientDevice(UserInfo currentUser)
        {
            if (currentUser == null || string.IsNullOrEmpty(currentUser.InstitutionId))
            {
                return;
            }

            IEnumerable<Device> devices = FSCache.Get<IEnumerable<Device>>("CurrentUserActivatesDevice");

            var targetDevices = string.Empty;
            if (devices != null && devices.Any())
            {
                targetDevices = string.Join(",", devices.Select(p => p.SerialNumber));
            }
            else
            {
                var serialNumberList =
                    await _devicePropertyService.GetDevicesByValue("BindInstitutionID", currentUser.InstitutionId);
                if (serialNumberList != null && serialNumberList.Any())
                {
                    targetDevices = string.Join(",", serialNumberList);
                }
            }

            var localDevices = GetConfigValue<string>("TargetDevices");

            // An empty local setting is always replaced, even by an empty list when no devices
            // were found.
            if (string.IsNullOrWhiteSpace(localDevices))
            {
                SetConfigValue("TargetDevices", targetDevices);
                Configuration.Save();
            }
            else if (!localDevices.Split(',').All(p => targetDevices.Contains(p)))
            {
                SetConfigValue("TargetDevices", targetDevices);
                Configuration.Save();
            }
        }


        /// <summary>
        /// Setting a non-null template also loads its File through SetReportTemplate; setting null
        /// only stores null.
        /// </summary>
        public ReportTemplateModel SelectedReportTemplate
        {
            get { return selectedReportTemplate; }
            set
            {
                SetProperty(ref selectedReportTemplate, value);
                if (selectedReportTemplate != null)
                {
                    SetReportTemplate(selectedReportTemplate.File);
                }
            }
        }


        /// <summary>
        /// Read from the setting named after this property on every access.
        /// </summary>
        public bool IsSingleElasticImage => GetValue<bool>(nameof(IsSingleElasticImage));

        /// <summary>
        /// The change is raised on every set, even with an unchanged value. With no exam selected,
        /// toggling clears the image list.
        /// </summary>
        public bool IsElasticExpanded
        {
            get { return isElasticExpanded; }
            set
            {
                isElasticExpanded = value;
                OnPropertyChanged(nameof(IsElasticExpanded));
                if (SelectedExam == null)
                {
                    ElasticImages?.Clear();
                }
                
            }
        }


        public ElasticImage SelectedElastic
        {
            get { return selectedElastic; }
            set { SetProperty(ref selectedElastic, value); }
        }


        public RelayCommand ShowElasticImageListCommand { get; }


        public RelayCommand<object> ElasticImagesCommand { get; }

        public ObservableCollection<ElasticImage> ElasticImages { get; set; }

        /// <summary>
        /// ElasticImages is first replaced by an empty collection, so a null exam, an empty result
        /// or a failure leaves an empty list. The property has a plain setter, so a single change
        /// notification is raised at the end. The API token is cached for one hour under APIToken,
        /// and images are looked up by the exam source's file name without extension.
        /// </summary>
        private async Task LoadElasticImages(ExamViewModel exam)
        {
            ElasticImages = new ObservableCollection<ElasticImage>();
            if (exam != null)
            {
                try
                {
                    var token = await FSCache.GetOrAddAsync("APIToken",
                        () => _configurationService.Get<string>("APIToken"), TimeSpan.FromHours(1));

                    var url = Path.GetFileNameWithoutExtension(exam.Source);
                    var images = await _reportElasticImageService.GetElasticImagesAsync(url, token);

                    if (images != null && images.Any())
                    {
                        ElasticImages = new ObservableCollection<ElasticImage>(images);
                        var imagePath = await _reportElasticImageService.GetReportElasticImageAsync(exam.UID);
                        var selectedIndex = 0;
                        if (!string.IsNullOrEmpty(imagePath))
                        {
                            // The previously saved path picks the image whose Path contains it. No
                            // match gives the default index 0, the first image. More than one
                            // match makes SingleOrDefault throw; that is logged, and the images
                            // stay listed with no selection set.
                            selectedIndex = ElasticImages.Select((e, index) => new { e.Path, Index = index })
                                .Where(x => x.Path.Contains(imagePath)).Select(x => x.Index).SingleOrDefault();
                        }

                        // The selection is applied 500 ms later on a continuation that is not
                        // awaited, after this method has already raised the change for
                        // ElasticImages.
                        Task.Delay(500).ContinueWith(t => SelectedElastic = ElasticImages[selectedIndex]);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("加载弹性图像失败 LoadElasticImages(ExamViewModel)", ex);
                }
            }

            OnPropertyChanged(nameof(ElasticImages));
        }

        /// <summary>
        /// This handler is async void, so its exceptions are not caught here. With one image there
        /// is no choice to store, so nothing is sent to the server.
        /// </summary>
        private async void OnElasticImagesSelectedChanged(object param)
        {
            if (param is ElasticImage i && SelectedExam != null)
            {
                if (ElasticImages?.Count == 1)
                {
                    _log.Info($"ExamId:{SelectedExam.UID} 选择唯一图像，无需设置.");
                    return;
                }

                // The stored path is the part of the image URL from the exam source's file name up
                // to "?token". If either piece is missing, the selection is logged and skipped.
                var index = i.Path.IndexOf(Path.GetFileNameWithoutExtension(SelectedExam.Source));
                var tIndex = i.Path.IndexOf("?token");
                if (index < 0 || tIndex < index)
                {
                    _log.Warning($"报告单弹性图像路径无法解析 ExamId:{SelectedExam.UID} ; ImagePath:{i.Path}");
                    return;
                }
                // Example: Source "abc123.json" and Path ".../abc123/img1.jpg?token=x" give the
                // stored path "abc123/img1.jpg".
                var path = i.Path.Substring(index, tIndex - index);
                var result =
                    await _reportElasticImageService.SetReportElasticImageAsync(SelectedExam.UID, path);
                if (result)
                {
                    // On success the report source is rebuilt so the report can reflect the newly
                    // chosen image.
                    SetReportSource(SelectedExam, null);
                }

                _log.Info($"报告单弹性图像设置{(result ? "成功" : "失败")} ExamId:{SelectedExam.UID} ; ImagePath:{path}");
            }

        }



        #region 检查报告加载

        public Stream PdfReport
        {
            get { return pdfReport; }
            set { SetProperty(ref pdfReport, value); }
        }

        public Stream PdfReportScore
        {
            get { return pdfReportScore; }
            set { SetProperty(ref pdfReportScore, value); }
        }

        /// <summary>
        /// Takes the selected exam once into a local, so a selection change during the awaits does
        /// not mix two exams. It picks the first report whose Format is exactly ".pdf", ".TIF" or
        /// ".jpeg", and returns null when there is no exam, no match, or an error.
        /// </summary>
        private async System.Threading.Tasks.Task<Stream> GetPublishedReport()
        {
            try
            {
                var exam = SelectedExam;
                if (exam == null)
                {
                    return null;
                }

                var reports = await _examService.GetReports(exam.UID);
                var report = reports.FirstOrDefault(x => (x.Format == ".pdf") || (x.Format == ".TIF") || (x.Format == ".jpeg"));
                if (report == null)
                {
                    _log.Info($"EXAM:{exam.UID} 未发布普通报告!");
                    return null;
                }

                var (hashId, path) = (report.HashId, report.Path);
                return await LoadPdfReportAsync(hashId, path, "LoadPublishedReport");
            }
            catch (Exception e)
            {
                _log.Error("加载已发布报告失败 GetPublishedReport", e);
                return null;
            }
        }


        private async System.Threading.Tasks.Task<Stream> GetPublishedReportScore()
        {
            try
            {
                var exam = SelectedExam;
                if (exam == null)
                {
                    return null;
                }
                // The record ID is null when no patient score is selected; it is passed on as
                // null.
                var recordId = SelectedPatientScorce?.RecordID;
                var reports = await _examService.GetReportScores(exam.UID, recordId);
                var reportScore = reports.FirstOrDefault(x =>
                    (x.Format == ".pdf") || (x.Format == ".TIF") || (x.Format == ".jpeg"));

                // A score report and a union report may both exist; GetRecentReport picks the
                // newer one. When neither exists, a warning is logged and a two-second message is
                // shown.
                var reportUnion = await _examService.GetReportUnion(exam.UID, recordId);
                var report = GetRecentReport(reportScore, reportUnion);

                if (!report.HasValue)
                {
                    _log.Warning($"未找到对应的评分报告, ExamID:{exam.UID}, RecordID:{recordId}");
                    _messageService.ShowMessage("加载已发布评分报告失败,未找到对应的评分报告。",
                        2000, 80);
                    return null;
                }

                var (hashId, path) = report.Value;
                return await LoadPdfReportAsync(hashId, path, "LoadPublishedReportScore");
            }
            catch (Exception e)
            {
                _log.Error("加载已发布报告失败 LoadPublishedReport", e);
                return null;
            }
        }

        /// <summary>
        /// 是否显示报告
        /// </summary>
        public bool CanShowPublishedReport
        {
            get { return canShowPublishedReport; }
            set { SetProperty(ref canShowPublishedReport, value); }
        }


        /// <summary>
        /// 是否显示报告
        /// </summary>
        public bool CanShowPublishedReportScore
        {
            // This value is computed and has no backing field, so RaiseShowPublishedReportScore
            // raises its change by hand.
            get { return SelectedExam != null && CanRecallScoreReport; }
        }


        private async Task RaiseShowPublishedReportScore()
        {
            // The change is raised first so bindings re-read the flag. When loading is not
            // allowed, PdfReportScore keeps its previous stream.
            OnPropertyChanged(nameof(CanShowPublishedReportScore));

            if (CanShowPublishedReportScore)
            {
                PdfReportScore = await GetPublishedReportScore();
            }
        }

        /// <summary>
        /// 加载报告文件到流
        /// </summary>
        private async System.Threading.Tasks.Task<Stream> LoadPdfReportAsync(string hashId, string path, string logContext)
        {
            try
            {
                // Every request targets the .pdf file: "r/a.TIF" becomes "r/a.pdf". The
                // replacement applies anywhere in the path.
                path = path.Replace(".TIF", ".pdf")
                    .Replace(".jpeg", ".pdf");

                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }

                // The returned MemoryStream is not disposed here; the caller that receives it owns
                // it.
                MemoryStream pdfStream = new MemoryStream();

                // 先尝试从缓存加载
                using (Stream cachedStream = PdfCacheManager.Load(hashId))
                {
                    // On a cache hit the copy is rewound to position 0 so readers start at the
                    // beginning, and no download happens.
                    if (cachedStream != null)
                    {
                        await cachedStream.CopyToAsync(pdfStream);
                        pdfStream.Position = 0;
                        return pdfStream;
                    }
                }

                // 缓存未命中时，从服务端下载文件
                var endpoint = _serviceManager?.GetServiceEndpoint() + "/" + path;
                byte[] fileBytes = await HttpClientSingleton.Instance.GetByteArrayAsync(endpoint);
                // An empty download shows a message and caches nothing, so the next call tries the
                // server again.
                if (fileBytes == null || fileBytes.Length == 0)
                {
                    _log.Warning($"加载报告失败 {logContext}, HashId:{hashId}, Path:{path}, 下载的文件为空.");
                    _messageService.ShowMessage("加载报告失败，请检查网络连接或稍后重试。", 2000, 80);
                    return null;
                }

                using (var fileStream = new MemoryStream(fileBytes))
                {
                    fileStream.CopyTo(pdfStream);
                    // 异步保存文件到缓存
                    await PdfCacheManager.SaveAsync(hashId, fileStream);
                }

                pdfStream.Position = 0;
                return pdfStream;
            }
            catch (Exception e)
            {
                // Any exception yields null. Only the empty-download case above also shows a
                // message to the user.
                _log.Error($"加载报告异常 {logContext}", e);
                return null;
            }
        }

        #endregion

        private static object _lockObj = new object();

        /// <summary>
        /// The script runs with globals exam and Comments, where Comments is indexed from 0.
        /// Stiffness selects Comments 0 to 3 for the bands 7.3–9.7, 9.8–12.4, 12.5–17.5 and above
        /// 17.5. CAP then appends Comments 4 to 6 for 239–259, 260–292 and above 292. When both
        /// values are present with e below 7.3 and cap below 239, the result becomes Comments[7]. A
        /// missing or "-" value appends a line break and a note. Example: Stiffness "10.5" and CAP
        /// "270" give Comments[1] followed by Comments[5].
        /// </summary>
        private static readonly string LuaScript =
            "local result=\"\";\r\n" +
            "local e = 0;\r\n" +
            "local cap =0;\r\n" +
            "if exam and Comments then  --判断exam和Commentss 是否为空\r\n" +
            "\tif exam.Stiffness and exam.Stiffness~='-' then --判断E值是否为空\r\n" +
            "\t\t e =clr.System.Convert.ToDouble( exam.Stiffness);--将E值转换成double类型，此处是调用C#的方法\r\n" +
            "\t\t\tif e>=7.3 and e<=9.7 then\r\n" +
            "\t\t\t\tresult = Comments[0];\r\n" +
            "\t\t\tend\r\n" +
            "\t\t\tif e>= 9.8 and e<= 12.4 then\r\n" +
            "\t\t\t\tresult = Comments[1];\r\n" +
            "\t\t\tend\r\n" +
            "\t\t\tif e>=12.5 and e<= 17.5 then\r\n" +
            "\t\t\t\tresult = Comments[2];\r\n" +
            "\t\t\tend\r\n" +
            "\t\t\tif e>17.5 then\r\n" +
            "\t\t\t\tresult =Comments[3];\r\n" +
            "\t\t\tend\r\n" +
            "\telse\r\n" +
            "\t\tresult =result..'\\r\\n'..\"E值为空\";\r\n" +
            "\tend\r\n" +
            "\t\r\n" +
            "\tif exam.CAP and exam.CAP~='-' then --判断CAP值是否为空和-\r\n" +
            "\t\t cap =clr.System.Convert.ToDouble( exam.CAP);\r\n" +
            "\t\tif\tcap>=239 and cap<=259 then\r\n" +
            "\t\t\tresult = result..Comments[4];\r\n" +
            "\t\tend\r\n" +
            "\t\tif cap>=260 and cap<=292 then\r\n" +
            "\t\t\tresult =result..Comments[5];\r\n" +
            "\t\tend\r\n" +
            "\t\tif cap >292 then \r\n" +
            "\t\t\tresult =result..Comments[6];\r\n" +
            "\t\tend\r\n" +
            "\telse \r\n" +
            "\t\tresult = result..'\\r\\n'..\"CAP为空\";\r\n" +
            "\t\r\n" +
            "\tend\r\n" +
            "\t\r\n" +
            "\tif exam.CAP and exam.CAP~='-' and exam.Stiffness and exam.Stiffness~='-' and e<7.3 and cap<239 then\r\n" +
            "\t\tresult =Comments[7];\r\n" +
            "\tend\r\n" +
            "\treturn result;\r\n" +
            "end";

        private void ActivateMainView()
        {
            SetMainViewActive();
        }

        private void RaiseExportExamCanExecuteChanged()
        {
            ExportExamCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Matches by UID, so a different ExamViewModel instance of the same exam counts as
        /// handled.
        /// </summary>
        private bool IsHandledExam(ExamViewModel x)
        {
            return x.UID == HandledExam.UID;
        }

        private void ClearBusy()
        {
            IsBusy = false;
        }

        private void ResetBusy()
        {
            IsBusy = false;
        }

        /// <summary>
        /// Compares with the selected exam's patient ID, so SelectedExam must be set.
        /// </summary>
        private bool IsSamePatient(ExamViewModel e)
        {
            return e.PatientId == SelectedExam.PatientId;
        }

        private void UpdateSelectedWorklist()
        {
            UpdateOrCreateWorklist(SelectedExam._exam);
        }

        /// <summary>
        /// Returns whichever report is newer by CreatedAt, or null when both are null. Example: a
        /// score report created at 10:00 and a union report created at 11:00 give the union report.
        /// Equal times give the score report, because the comparison is strict.
        /// </summary>
        internal static (string HashId, string Path)? GetRecentReport(ReportScore report, ReportCollection reportUnion)
        {
            if (reportUnion == null && report == null)
            {
                return null;
            }

            if (reportUnion == null)
            {
                return (report.HashId, report.Path);
            }

            if (report == null)
            {
                return (reportUnion.HashId, reportUnion.Path);
            }

            return report.CreatedAt < reportUnion.CreatedAt
                ? (reportUnion.HashId, reportUnion.Path)
                : (report.HashId, report.Path);
        }

        /// <summary>
        /// Pairs a display label with a predicate over Exam, a time range and a device string. The
        /// predicate is an expression tree rather than a delegate, so it can be inspected or
        /// translated by a query provider.
        /// </summary>
        public class ExamAllFilter
        {
            public string Label { get; set; }
            public Expression<Func<Exam, bool>> Predicate { get; set; }
            public TimeRange TimeRange { get; set; }
            public string Devices { get; set; }
        }
    }
}
