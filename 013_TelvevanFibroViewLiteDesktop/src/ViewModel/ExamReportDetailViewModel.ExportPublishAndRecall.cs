/*
 * Exports chosen exams to a UTF-8 CSV file, renders exam reports with Telerik Reporting into PDF,
 * TIF or JPEG bytes for publishing, recalls published reports and reacts to configuration changes,
 * alongside refresh, delete and child-window commands of the exam report detail view model. Export
 * builds the whole CSV text first, awaiting an indication-name lookup per row, then passes the
 * text to the UI thread for a save dialog. The rendering methods share _lockObj, _filePath,
 * _streams and _fileImagesPath: the report processor asks CreateStream or CreateStreamImages for
 * each output file, and the caller closes those streams before reading and deleting the temp
 * files. Child windows are resolved once and reused, so their callbacks read current fields
 * instead of values from the first call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.Model;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FSConnect.Localization;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using MessageBox = Telvevan.Core.Presentation.CustomMessageBox;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// 检查报告详情的ViewModel
    /// </summary>
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds one CSV row per exam in examvm under a localized header row, lets the user pick a
        /// file on the UI thread, and writes an audit entry. IsBusy stays true from the start until
        /// the finally block, which keeps ExportExamCommand disabled for the whole run.
        /// </summary>
        private async Task Export(IEnumerable<ExamViewModel> examvm)
        {
            #region 验证是否能够导出

            // Returns before any busy state is set, so an empty list view or an empty selection
            // leaves the UI untouched.
            if (Exams == null || Exams.Count == 0) return;

            if (examvm == null || examvm.Count() == 0) return;

            // Raising CanExecuteChanged right after IsBusy changes lets the command re-read
            // CanExport, which is false while busy.
            ExecuteOnUIThread(() =>
            {
                IsBusy = true;
                ExportExamCommand.RaiseCanExecuteChanged();
            }, DispatcherPriority.ApplicationIdle);

            #endregion

            try
            {
                StringBuilder sb = null;
                // Copying to an array enumerates the selection once; the loop below then indexes
                // it directly.
                var data = examvm?.ToArray();
                if (data != null)
                {
                    #region 生成导出内容

                    var watch = new System.Diagnostics.Stopwatch();
                    watch.Start();
                    // Only an initial size hint for the builder, which still grows past it: for 10
                    // exams it reserves 10 * 18 * 20 = 3600 characters.
                    var capacity = data.Length * 18 * 20;
                    sb = new StringBuilder(capacity);
                    sb.AppendLine(Telvevan.FSConnect.Localization.Resources.Text_Export_Header_Csv);
                    for (var i = 0; i < data.Length; i++)
                    {
                        var item = data[i];
                        var indication = string.Empty;
                        if (!string.IsNullOrEmpty(item.Indication))
                        {
                            // Indication holds codes that the dictionary service turns into
                            // display names; several names are joined with "/", and a null result
                            // gives an empty column.
                            var names = await _dictionaryItemService.CodeToIndicationNameConvert(item.Indication);
                            var indications = names?.Select(x => x.DisplayValue);
                            indication = indications == null ? string.Empty : string.Join("/", indications);
                        }

                        // This overwrites the exam's own Comments, not a copy, so the shown exam
                        // also loses its CRLF line breaks after an export.
                        item.Comments = item.Comments?.Replace("\r\n", " ");
                        // In anonymous mode only the four-digit year is written, for example
                        // "1985" for a birth date in 1985; a null DateOfBirth gives an empty
                        // column.
                        var dateOfBirth = IsAnonymous
                            ? item.DateOfBirth?.ToString("yyyy")
                            : item.DateOfBirthString;
                        // The 27 placeholders must match the columns named in the header resource,
                        // in the same order. Text fields holding a comma, quote or line break are
                        // quoted.
                        sb.AppendFormat(
                            "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15},{16},{17},{18},{19},{20},{21},{22},{23},{24},{25},{26}",
                            item.UID,
                            CsvField(IsAnonymous ? item.Name.HideMiddleString() : item.Name),
                            CsvField(item.PatientCode),
                            CsvField(item.DisplayGender),
                            item.Height,
                            item.Weight,
                            CsvField(indication),
                            CsvField(item.ReferringPhysician),
                            dateOfBirth,
                            item.ExamType,
                            item.ExamTime,
                            item.Stiffness,
                            item.StiffnessIQR,
                            item.StiffnessIQRToMedian,
                            item.CAP,
                            item.CAPIQR,
                            item.CAPc,
                            item.CAPSD,
                            item.AST,
                            item.ASTDate,
                            item.FASTScore,
                            item.ValidMeasurements,
                            item.TotalMeasurements,
                            CsvField(item.Operator),
                            CsvField(item.Physician),
                            CsvField(item.Comments),
                            CsvField(item.Source)
                        );
                        // AppendFormat adds no line ending, so each row is terminated here to keep
                        // the next record on its own line.
                        sb.AppendLine();
                    }

                    watch.Stop();
                    _log.Info($"Export content generated, elapsed:{watch.ElapsedMilliseconds}");

                    #endregion

                    // The CSV text reaches the UI-thread delegate as its parameter d, since the
                    // save dialog must run on the dispatcher thread.
                    ExecuteOnUIThread(d =>
                    {
                        Stream fileStream = null;
                        var dialog = new System.Windows.Forms.SaveFileDialog();
                        // The default name carries the local time to the second, such as
                        // exams_20240102_030405.csv for 03:04:05 on that day.
                        dialog.FileName = "exams_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
                        dialog.InitialDirectory = "C:\\";
                        var result = dialog.ShowDialog();
                        if (result == System.Windows.Forms.DialogResult.OK)
                        {
                            try
                            {
                                // OpenFile hands back a stream on the path the user picked; the
                                // content is written only when that stream is not null.
                                if ((fileStream = dialog.OpenFile()) != null)
                                {
                                    var export = Encoding.UTF8.GetBytes(d);
                                    // These three bytes are the UTF-8 byte order mark, written
                                    // before the text so that readers detect UTF-8 and show
                                    // non-ASCII names correctly.
                                    fileStream.WriteByte((byte)239);
                                    fileStream.WriteByte((byte)187);
                                    fileStream.WriteByte((byte)191);
                                    fileStream.Write(export, 0, export.Length);
                                    fileStream.Close();
                                }


                                _messageService.ShowMessage(Telvevan.FSConnect.Localization.Resources.Message_Export_Succeed, duration: 2000);
                            }
                            catch (Exception ex)
                            {
                                _messageService.ShowExceptionMessage(ex);
                                _log.Error(ex);
                            }
                        }
                    }, sb.ToString(), DispatcherPriority.ApplicationIdle);

                    // The audit entry is written on a pool thread and not awaited, so the method
                    // does not wait for the logging call to finish.
                    Task.Run(async () =>
                    {
                        await _userManager.CreateAuditLog(new AuditLog
                        {
                            Place = "检查报告管理",
                            Operate = $"导出报告,报告记录数:{examvm.Count()}",
                            Result = "成功"
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure while building the content is shown on the UI thread, logged, and
                // recorded as a failed export audit entry that includes the exception message.
                ExecuteOnUIThread(() =>
                {
                    _messageService.ShowExceptionMessage(ex);
                }, DispatcherPriority.ApplicationIdle);
                _log.Error(ex);
                Task.Run(async () =>
                {
                    await _userManager.CreateAuditLog(new AuditLog
                    {
                        Place = "检查报告管理",
                        Operate = $"导出报告失败,失败信息:" + ex.Message,
                        Result = "失败"
                    });
                });
            }
            finally
            {
                // Runs on success and on failure alike, so the export command is always re-enabled
                // once this method ends.
                ExecuteOnUIThread(() =>
                {
                    IsBusy = false;
                    ExportExamCommand.RaiseCanExecuteChanged();
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Quotes a CSV field when it holds a comma, a quote or a line break.
        /// </summary>
        private static string CsvField(object value)
        {
            // Null becomes an empty field. Text without a comma, quote or line break is returned
            // as it is, for example abc stays abc.
            var text = value?.ToString() ?? string.Empty;
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return text;
            // The text is wrapped in quotes and each inner quote is doubled: a,b becomes "a,b",
            // and say "hi" becomes "say ""hi""".
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// 是否能导出
        /// </summary>
        public bool CanExport
        {
            // Export needs a selected filter, no operation in progress and at least one loaded
            // exam.
            get { return SelectedFilter != null && !IsBusy && Exams != null && Exams.Count > 0; }
        }

        #region 配置

        /// <summary>
        /// Re-raises change notifications for configuration-bound properties and, when a changed
        /// key affects rendering, rebuilds the selected exam's report and score report. Exceptions
        /// are logged only, so a bad configuration value does not break the view.
        /// </summary>
        private void Configuration_Changed(object sender, ConfigurationChangedEventArgs e)
        {
            try
            {
                //如果是更新了配置文件需要再次实例化复制的对象
                if (sender is IConfiguration)
                {
                    // When the sender is a configuration object, the configuration is resolved
                    // again and _copy is cloned from it, so the working copy used by GetValue and
                    // SetValue reflects the new values.
                    _configuration = container.Resolve<IConfiguration>();
                    _copy = _configuration.Clone();
                }

                RaisePropertyChanged("IsEnableNewIndicationValue");
                RaisePropertyChanged("IsEnableIndicationReport");
                RaisePropertyChanged("EnableQuickBOXWorklist");
                RaisePropertyChanged("EnableAutoCreateScoreReport");
                RaisePropertyChanged("EnableSametimePublishScoreReport");
                RaisePropertyChanged("EnableExamLazyLoad");
                SetReportTemple();
                // The anonymous flag is read back from configuration on every change, whichever
                // key changed.
                IsAnonymous = _configuration.GetValue<bool>(nameof(IsAnonymous));
                RaisePropertyChanged("ShowHISCalling");
                bool needRefreshReport = false;
                // Union merges added and changed keys and drops duplicates, so a key listed in
                // both is handled once.
                foreach (var item in e.Added.Union(e.Changed))
                {
                    // A name-style change updates each loaded exam's display name and also forces
                    // the report to be re-rendered.
                    if (item == "PersonNameStyle" && Exams != null)
                    {
                        needRefreshReport = true;
                        foreach (var exam in Exams) exam.UpdateNameStyle();
                    }

                    else if (_refreshAffected.Contains(item)) needRefreshReport = true;

                    if (item == "ReportTemplate" || item == "ReportTemplateSpleen" ||
                        item == "ScoreReportTemplate")
                    {
                        RaisePropertyChanged("ScoreReportTemple");
                    }

                    if (item == "ExamViewSetting")
                    {
                        // An ExamViewSetting change clones the sender into _copy again before the
                        // column-visibility properties are re-read from it.
                        _copy = (sender as IConfiguration).Clone();
                        OnPropertyChanged("OutPatientCodeVisibility");
                        OnPropertyChanged("InPatientCodeVisibility");
                        OnPropertyChanged("BedCodeVisibility");
                        OnPropertyChanged("IndicationVisibility");
                        OnPropertyChanged("ApplyDeptVisibility");
                        OnPropertyChanged("ExamDeptVisibility");
                        OnPropertyChanged("ReferringPhysicianVisibility");
                        OnPropertyChanged("OperatorVisibility");
                        OnPropertyChanged("CheckUpNoVisibility");
                        OnPropertyChanged("ASTVisibility");
                        OnPropertyChanged("ShowFASTScore");
                    }

                    if (item == "EnableUSView")
                    {
                        OnPropertyChanged("EnableUSView");
                        OnPropertyChanged("EnableAndShowUSImages");
                    }

                    // This notification is raised once per changed key inside the loop, and not
                    // once at the end.
                    this.OnPropertyChanged("IsAnonymous");
                }

                // Re-rendering happens only when an exam is selected and at least one key needs
                // it, such as PersonNameStyle or any key in _refreshAffected.
                if (SelectedExam != null)
                {
                    if (needRefreshReport)
                    {
                        SetReportSource(SelectedExam, () =>
                        {
                            LoadReportTemplate(
                                Equals(true, SelectedExam?.IsSpleenExam) ? Usage.Spleen : Usage.Liver,
                                LicenseModeEnum.Basic);
                        });


                        if (SelectedPatientScorce != null)
                        {
                            SetScoreReportSource(SelectedPatientScorce, () =>
                            {
                                LoadScoreReportTemple(Usage.Abdomen);
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        #endregion

        #region 刷新

        /// <summary>
        /// 封装检测项是否被选中
        /// </summary>
        private void SetIsCheckExam()
        {
            // Rebuilds the check list with one unchecked entry per loaded exam, keyed by exam UID,
            // so earlier check marks are dropped.
            isCheckedExams?.Clear();
            foreach (var item in Exams)
            {
                isCheckedExams.Add(new IsCheckedExam { ExamUID = item.UID, IsChecked = false });
            }
        }

        /// <summary>
        /// 刷新Command
        /// </summary>
        public RelayCommand RefreshCommand { get; set; }

        /// <summary>
        /// Clears per-exam edit state and patient fields, re-raises the dependent properties, then
        /// reloads devices, valid devices and indications in that order.
        /// </summary>
        private async Task OnRefresh()
        {
            SetIsCheckExam();
            DateOfBirth = null;
            Age = null;
            SelectedIndications = new ObservableCollection<DictionaryItem>();
            RaisePropertyChanged(nameof(CanRecall));
            RaisePropertyChanged(nameof(CanPublish));
            RaisePropertyChanged(nameof(SelectedExam));
            RaisePropertyChanged(nameof(DateOfBirth));
            RaisePropertyChanged(nameof(CanEdit));
            RaisePropertyChanged(nameof(IsHistoricalExamChartVisable));
            // The current filter is assigned back to SelectedFilter, so the setter runs again with
            // the same value.
            var filter = SelectedFilter;
            SelectedFilter = filter;
            await LoadDevices();
            await LoadValidDeviceAsync(false);
            UpdateExamDateTime = null;
            ResetMedica();
            ResetPatientInfo();
            await LoadIndications();
        }

        private bool OnCanRefresh()
        {
            // Refresh is offered only in real-time mode with a filter selected.
            return SelectedFilter != null && IsRealTime;
        }

        #endregion

        #region 发布

        /// <summary>
        /// 发布Command
        /// </summary>
        public RelayCommand PublishCommand { get; set; }

        /// <summary>
        /// 报告发布格式
        /// </summary>
        public ReportPublishFormat ReportPublishFormat
        {
            get
            {
                // Read from the live configuration on every access, not from the _copy working
                // copy.
                return this._configuration.GetValue<ReportPublishFormat>("ReportPublishFormat");
            }
        }

        /// <summary>
        /// 是否能够发布Command
        /// </summary>
        public bool CanPublish
        {
            // The stored flag alone does not enable publishing: an exam must be selected and the
            // user must not be a collection doctor. The setter only stores the flag.
            get { return this._canPublish && SelectedExam != null && !IsCollectionDoctor; }
            set
            {
                if (this._canPublish != value)
                {
                    this._canPublish = value;
                    RaisePropertyChanged(nameof(CanPublish));
                }
            }
        }

        /// <summary>
        /// Reads from the cloned working copy, so values written through SetValue are seen before
        /// they reach the real configuration.
        /// </summary>
        private T GetValue<T>(string key)
        {
            return this._copy.GetValue<T>(key);
        }

        /// <summary>
        /// Writes into the working copy and marks the calling member as dirty in _dirtyCheck;
        /// CallerMemberName fills caller with the name of the property that calls it.
        /// </summary>
        private void SetValue<T>(string key, T value, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            this._copy.SetValue(key, value);
            // Whether the entry exists or not, it ends up true; the lookup only decides between
            // updating and adding.
            if (_dirtyCheck.TryGetValue(caller, out _))
            {
                _dirtyCheck[caller] = true;
            }
            else
            {
                _dirtyCheck.Add(caller, true);
            }
        }

        /// <summary>
        /// Fire-and-forget publish for a given exam, started on a pool thread.
        /// </summary>
        private void Publish(ExamViewModel examViewModel)
        {
            Task.Run(async () =>
            {
                await PublishInternal(examViewModel);
            });
        }

        /// <summary>
        /// Awaitable form of the same publish, for callers that need to know when it has finished.
        /// </summary>
        private async Task PublishAsync(ExamViewModel examViewModel)
        {
            await PublishInternal(examViewModel);
        }

        /// <summary>
        /// Publishes the selected exam only when the QC view returns true; that call blocks on
        /// Result until it completes.
        /// </summary>
        private void Publish()
        {
            if (!ShowQCView().Result)
                return;
            Task.Run(async () =>
            {
                await PublishInternal(SelectedExam);
                // After publishing, it waits one second before showing the published report and
                // refreshing.
                await Task.Delay(1000);
                await RaiseShowPublishedReport();
                Refresh();
            });
        }

        /// <summary>
        /// state is expected to be a file path; anything else, or an empty path, does nothing.
        /// </summary>
        private void OpenReport(object state)
        {
            try
            {
                var path = state as string;

                if (!string.IsNullOrEmpty(path))
                {
                    // Process.Start on a file path opens it with the program registered for its
                    // type; a failure is logged and shown.
                    System.Diagnostics.Process.Start(path);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                _messageService.ShowExceptionMessage(ex);
                return;
            }
        }

        /// <summary>
        /// Renders the report as images and returns the bytes of the first page file, deleting
        /// every temp file it created. The lock keeps _filePath and _streams from being changed by
        /// another render while this one reads them.
        /// </summary>
        private byte[] GetReportFormat(ReportProcessor reportProcessor, UriReportSource source,
            Hashtable deviceInfo, out string docName)
        {
            lock (_lockObj)
            {
                var result = reportProcessor.RenderReport("IMAGE", source, deviceInfo, CreateStream, out docName);
                // A multi-page image gives its first page, as the JPEG publish takes page 0; the
                // other page files are deleted.
                var pagePaths = _streams.OfType<FileStream>().Select(s => s.Name).ToList();
                CloseStreams();
                // With three pages, the first page's path is kept here, and the second and third
                // files are deleted on the next line; with no file streams _filePath keeps its
                // last value.
                _filePath = pagePaths.FirstOrDefault() ?? _filePath;
                pagePaths.Skip(1).Where(File.Exists).ToList().ForEach(File.Delete);

                //对localfilepath加锁，防止多线程导致的读取过程中文件被替换现象


                if (result && File.Exists(_filePath))
                {
                    var documentBytes = File.ReadAllBytes(_filePath);
                    File.Delete(_filePath); //及时释放资源

                    return documentBytes;
                }

                _log.Error("Publish jepg report failed.");
                //导报失败需要释放资源
                if (File.Exists(_filePath))
                    File.Delete(_filePath);
                return null;
            }
        }

        /// <summary>
        /// Renders every report page to its own temp image and returns the bytes in page order.
        /// </summary>
        private List<byte[]> GetReportFormatImages(ReportProcessor reportProcessor, UriReportSource source,
            Hashtable deviceInfo, out string docName)
        {
            lock (_lockObj)
            {
                // Cleared first so this call reads only the paths that CreateStreamImages adds
                // during this render.
                _fileImagesPath.Clear();
                var result = reportProcessor.RenderReport("IMAGE", source, deviceInfo, CreateStreamImages, out docName);
                CloseStreams();

                List<byte[]> byteLs = new List<byte[]>();

                // Each file is read and deleted in turn. If rendering failed or any file is
                // missing, it returns null, and the files already read have been deleted by then.
                foreach (var path in _fileImagesPath)
                {
                    if (result && File.Exists(path))
                    {
                        var documentBytes = File.ReadAllBytes(path);
                        byteLs.Add(documentBytes);
                        File.Delete(path); //及时释放资源
                    }
                    else
                    {
                        _log.Error("Publish jepg report failed.");
                        //导报失败需要释放资源
                        if (File.Exists(path))
                            File.Delete(path);
                        return null;
                    }
                }

                return byteLs;
            }
        }

        /// <summary>
        /// Returns one byte array per page for the Image format; every other format, and any
        /// exception, gives null.
        /// </summary>
        private List<byte[]> GetReportImages(ExamViewModel exam, out string format, bool isSpleenExam,
            ReportPublishFormat reportPublishFormat, out string error)
        {
            error = string.Empty;
            format = string.Empty;
            try
            {
                UriReportSource source = GetReportSource(exam);
                var reportProcessor = new ReportProcessor();
                var deviceInfo = new Hashtable();
                // JPEG output uses DPI for both axes; format is set to the file extension for the
                // caller.
                if (reportPublishFormat == ReportPublishFormat.Image)
                {
                    format = ".jpeg";
                    deviceInfo["OutputFormat"] = "jpeg";
                    deviceInfo["DpiX"] = DPI;
                    deviceInfo["DpiY"] = DPI;
                    string docName = string.Empty;
                    return GetReportFormatImages(reportProcessor, source, deviceInfo, out docName);
                }
            }
            catch (Exception ex)
            {
                base.ShowMessage("发布失败：" + ex.Message);
                _log.Error(ex);
                return null;
            }

            return null;
        }

        /// <summary>
        /// Renders the report in the configured publish format and returns its bytes, setting
        /// format to the matching extension. error is set only when PDF rendering reports errors.
        /// </summary>
        private byte[] GetReport(ExamViewModel exam, out string format, bool isSpleenExam,
            ReportPublishFormat reportPublishFormat, out string error)
        {
            error = string.Empty;
            format = string.Empty;
            try
            {
                UriReportSource source = GetReportSource(exam);
                var reportProcessor = new ReportProcessor();
                var deviceInfo = new Hashtable();
                RenderingResult result = null;
                // Image and TIF both go through GetReportFormat with DPI settings, and only the
                // OutputFormat entry differs.
                switch (reportPublishFormat)
                {
                    case ReportPublishFormat.Image:
                        format = ".jpeg";
                        deviceInfo["OutputFormat"] = "jpeg";
                        deviceInfo["DpiX"] = DPI;
                        deviceInfo["DpiY"] = DPI;
                        string docName = string.Empty;
                        return GetReportFormat(reportProcessor, source, deviceInfo, out docName);

                    case ReportPublishFormat.TIF:
                        format = ".TIF";

                        deviceInfo["DpiX"] = DPI;
                        deviceInfo["DpiY"] = DPI;
                        deviceInfo["OutputFormat"] = "TIF";
                        docName = string.Empty;
                        return GetReportFormat(reportProcessor, source, deviceInfo, out docName);

                    case ReportPublishFormat.PDF:
                    // PDF and any unlisted format render straight into memory, so no temp file is
                    // involved.
                    default:
                        lock (_lockObj)
                        {
                            format = ".pdf";
                            result = reportProcessor.RenderReport("PDF", source, deviceInfo);
                        }

                        // With errors, the first error is logged and its message is put in error,
                        // and the bytes are still returned.
                        if (result.HasErrors)
                        {
                            _log.Error(result.Errors[0]);
                            error = result.Errors[0].Message;
                            return result.DocumentBytes;
                        }

                        return result.DocumentBytes;
                }
            }
            catch (Exception ex)
            {
                base.ShowMessage("发布失败：" + ex.Message);
                _log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Called by the report processor for each output file. The file goes in the system temp
        /// folder under the given name with a timestamp to the second; FileMode.Create overwrites
        /// an existing file with that path.
        /// </summary>
        private Stream CreateStream(string name, string extension, System.Text.Encoding encoding, string mimeType)
        {
            //获取系统缓存路径,存储临时转换文件
            var path = System.IO.Path.GetTempPath();
            _filePath = System.IO.Path.Combine(path,
                name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension);
            var fileStream = new FileStream(_filePath, FileMode.Create);

            // Added to _streams so that CloseStreams can close it once rendering ends.
            _streams.Add(fileStream);
            return fileStream;
        }

        /// <summary>
        /// Same as CreateStream, but each path is also recorded in _fileImagesPath so every page
        /// can be read back later.
        /// </summary>
        private Stream CreateStreamImages(string name, string extension, System.Text.Encoding encoding,
            string mimeType)
        {
            //获取系统缓存路径,存储临时转换文件
            var path = System.IO.Path.GetTempPath();
            _filePath = System.IO.Path.Combine(path,
                name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension);
            _fileImagesPath.Add(_filePath);
            var fileStream = new FileStream(_filePath, FileMode.Create);

            _streams.Add(fileStream);
            return fileStream;
        }

        /// <summary>
        /// Closes every stream opened during a render and empties the list, ready for the next
        /// render.
        /// </summary>
        private void CloseStreams()
        {
            foreach (Stream stream in _streams)
            {
                stream.Close();
            }

            _streams.Clear();
        }

        #endregion

        #region 撤销

        /// <summary>
        /// 撤销Command
        /// </summary>
        public RelayCommand RecallCommand { get; set; }

        /// <summary>
        /// 是否能够撤销Command
        /// </summary>
        public bool CanRecall
        {
            get
            {
                // As with CanPublish, recall needs a selected exam and a user who is not a
                // collection doctor on top of the stored flag.
                return _canRecall && SelectedExam != null && !IsCollectionDoctor;
            }
            set
            {
                if (this._canRecall != value)
                {
                    this._canRecall = value;
                    RaisePropertyChanged("CanRecall");
                }
            }
        }

        /// <summary>
        /// Runs the recall in the background, then shows the published report.
        /// </summary>
        private void Recall()
        {
            Task.Factory.StartNew(async () =>
            {
                SetSelectedExam(SelectedExam);
                await RecallInternal();
                await RaiseShowPublishedReport();
            });
        }

        /// <summary>
        /// Recalls the selected exam's published report through the exam service and records an
        /// audit entry. On success publishing is enabled and recall disabled; on failure the
        /// reverse.
        /// </summary>
        private async Task RecallInternal()
        {
            try
            {
                if (SelectedExam == null) return;

                SetBusy(true, Telvevan.FSConnect.Localization.Resources.Message_Recall_Report_InProgress);
                Institution bindednstitution = new Institution();
                // Looks up the institution bound to the exam's device; with no such device
                // property, an empty Institution is sent instead.
                var deviceProper = await _devicePropertyService.GetByDeviceAndProperty(SelectedExam.Device,
                Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID));
                if (deviceProper != null)
                {
                    bindednstitution = await _institutionService.QueryByInstitutionIdAsync(deviceProper.Value);
                }

                var exam = SelectedExam.GetExam();

                // A timestamp edited for this same exam replaces the exam's own one before it is
                // sent.
                if (UpdateExamDateTime != null && UpdateExamDateTime.Key == exam.ExamUID)
                {
                    exam.Timestamp = UpdateExamDateTime.Value;
                }

                var extendMessageData = new ExtendMessageData<Exam>
                {
                    UserInfo = _userManager?.CurrentUser,
                    MessgaeData = exam,
                    ExtendAdditional = new ExtendProperty()
                    {
                        User = _userManager?.CurrentUser,
                        Institution = bindednstitution
                    }
                };
                // The result's Key tells whether the recall succeeded, and its Value is a new
                // timestamp applied to the selected exam.
                var result = await _examService.RecallReport(extendMessageData);
                var isRecalled = result.Key;
                updateSelectExamTS(result.Value.ToDateTime());
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "检查报告管理",
                    Operate = $"召回一条报告信息,报告ID:{SelectedExam?.UID},报告名称:{SelectedExam?.Name}",
                    Result = isRecalled ? "成功" : "失败"
                });
                // The two flags are set opposite to each other, so only one of publish and recall
                // is available afterwards.
                CanPublish = isRecalled;
                CanRecall = !isRecalled;
                if (isRecalled)
                {
                    // The status is set on both the underlying exam and its view model so the data
                    // and the UI agree.
                    SelectedExam.GetExam().ReportStatus = Core.Data.ReportStatus.Recalled;
                    SelectedExam.ReportStatus = Core.Data.ReportStatus.Recalled;
                    ShowMessage(Telvevan.FSConnect.Localization.Resources.Message_Recall_Report);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowMessage(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        #endregion

        #region 备注

        /// <summary>
        /// Command
        /// </summary>
        public RelayCommand PickCommentsCommand { get; }

        /// <summary>
        /// Choosing comments needs a selected exam and no operation in progress.
        /// </summary>
        private bool CanPickComments() { return !IsBusy && SelectedExam != null; }

        #endregion

        #region 删除

        /// <summary>
        /// 删除Command
        /// </summary>
        public RelayCommand DeleteCommand { get; set; }

        /// <summary>
        /// Deletes the selected exam only after the user confirms, then runs DeleteInternal on a
        /// pool thread.
        /// </summary>
        private void Delete()
        {
            if (MessageBox.Show("确认从系统删除此检查？", Telvevan.FSConnect.Localization.Resources.UserConfirm, MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Task.Run(DeleteInternal).Forget(_log);
            }
        }

        #endregion

        #region 补充评分公式

        /// <summary>
        /// 补充评分公式的Command
        /// </summary>
        public RelayCommand OpenScoreFormulaViewCommand { get; set; }

        /// <summary>
        /// 撤销删除的Command
        /// </summary>
        public RelayCommand OpenRevokeDeleteViewCommand { get; set; }

        /// <summary>
        /// 添加指标或值的Command
        /// </summary>
        public RelayCommand OpenAddScoreViewCommand { get; set; }

        /// <summary>
        /// 补充检查日期
        /// </summary>
        private void OpenSupplementDateView()
        {
            // The child window command is resolved once and reused; later calls only execute it
            // again with the current selection.
            if (_supplementDateCommand == null)
            {
                _supplementDateCommand = _container.Resolve<ChildWindowCommand>(
                    new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "SupplementExamDateView",
                        Size = new Size(800, 500),
                        Title = "信息补充",
                        OpenModal = true,
                        CanClose = true,
                        CanExecute = () => true,
                        Callback = SupplementCallBack
                    }));
            }

            this._supplementDateCommand.Execute(SelectedExam);
        }

        /// <summary>
        /// A null result or a payload that is not an exam view model changes nothing.
        /// </summary>
        private void SupplementCallBack(ChildWindowResult result)
        {
            if (result == null)
                return;
            var payload = result.Payload as ExamViewModel;
            if (payload != null)
            {
                // The payload replaces the selected exam and the edit fields on the UI thread, and
                // then the indications are loaded again for it.
                ExecuteOnUIThread(() =>
                {
                    SelectedExam = payload;
                    CheckDoctor = payload.CheckDoctor;
                    SelectedExamOperator = payload.Operator;
                    SelectedExamExamDept = payload.ExamDept;
                    SelectedExamReferringPhysician = payload.ReferringPhysician;
                    SelectedExamIndication = payload.Indication;
                    SelectedExam.Indication = payload.Indication;
                    SelectedExamApplyDept = payload.ApplyDept;
                    RaisePropertyChanged(nameof(CheckDoctor));
                    RaisePropertyChanged(nameof(SelectedExamOperator));
                    RaisePropertyChanged(nameof(SelectedExamExamDept));
                    RaisePropertyChanged(nameof(SelectedExamApplyDept));
                    RaisePropertyChanged(nameof(SelectedExamIndication));
                    RaisePropertyChanged(nameof(SelectedExamReferringPhysician));
                    RaisePropertyChanged(nameof(SelectedExam));
                    LoadMultIndication(SelectedExam);
                }, DispatcherPriority.ApplicationIdle);
            }
        }
        /// <summary>
        /// 补充评分公式
        /// </summary>
        private void OpenScoreFormulaView()
        {
            // Opens the score formula window with no callback, so closing it changes nothing here.
            if (_scoreFormulaViewCommand == null)
            {
                _scoreFormulaViewCommand = _container.Resolve<ChildWindowCommand>(
                    new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "ScoreFormulaView",
                        Size = new Size(800, 700),
                        Title = "评分计算公式",
                        OpenModal = true,
                        CanClose = true,
                        CanExecute = () => true,
                        Callback = null
                    }));
            }

            this._scoreFormulaViewCommand.Execute(null);
        }

        /// <summary>
        /// 撤销删除
        /// </summary>
        private void OpenRevokeDeleteView()
        {
            // Opens the revoke-delete window the same way, resolved once and with no callback.
            if (_revokeDeleteViewCommand == null)
            {
                _revokeDeleteViewCommand = _container.Resolve<ChildWindowCommand>(
                    new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "RevokeDeleteView",
                        Size = new Size(800, 700),
                        Title = "撤销删除",
                        OpenModal = true,
                        CanClose = true,
                        CanExecute = () => true,
                        Callback = null
                    }));
            }

            this._revokeDeleteViewCommand.Execute(null);
        }
        #endregion

        #region 选择导出格式
        private object _choseExportExamvm;

        /// <summary>
        /// The callback reads the selection stored on the latest call, so the cached command always
        /// exports the current selection.
        /// </summary>
        private void OpenChoseExportFormartView(object examvm)
        {
            _choseExportExamvm = examvm;
            if (_choseExportFormartCommand == null)
            {
                _choseExportFormartCommand = _container.Resolve<ChildWindowCommand>(
                    new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "ChoseExportFormartView",
                        Size = new Size(300, 200),
                        Title = "请选择导出格式",
                        OpenModal = true,
                        CanClose = true,
                        CanExecute = () => true,
                        Callback = (r) =>
                        {
                            // Export runs only when the user confirmed and the payload is a
                            // publish format; that format is stored in chosenExportFormat before
                            // exporting.
                            if (r.Result == true && r.Payload is Core.Enums.ReportPublishFormat)
                            {
                                chosenExportFormat = (ReportPublishFormat)(r.Payload);
                                ExportPDF(_choseExportExamvm);
                            }
                        }
                    }));
            }

            this._choseExportFormartCommand.Execute(null);
        }
        #endregion

        #region 影像id备注

        /// <summary>
        /// 影像id备注Command
        /// </summary>
        private void OpenCommentsPicker()
        {
            // The comments picker is opened with the selected exam. On OK the returned text
            // replaces that exam's Comments, and a null payload clears it.
            if (_commentsWindowCommand == null)
            {
                _commentsWindowCommand = _container.Resolve<ChildWindowCommand>(
                    new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "CommentsPickerView",
                        Size = new Size(800, 600),
                        Title = Telvevan.FSConnect.Localization.Resources.Label_ChooseComments,
                        OpenModal = true,
                        CanClose = true,
                        CanExecute = () => true,
                        Callback = (r) =>
                        {
                            //点击OK 设置备注到备注中
                            if (r.Result == true && SelectedExam != null)
                            {
                                SelectedExam.Comments = r.Payload?.ToString();
                            }
                        }
                    }));
            }

            // The window is given the exam selected at this call, while the callback writes to
            // whichever exam is selected when it closes.
            this._commentsWindowCommand.Execute(SelectedExam);
        }

        #endregion
    }
}
