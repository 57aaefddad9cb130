/*
 * Publishes, recalls and deletes the selected patient score report for the exam report detail
 * view, and also opens the batch processing window, batch prints, tracks indication changes and
 * loads check doctors. Command handlers start their work with Task.Run and push view state back
 * through ExecuteOnUIThread at ApplicationIdle priority, then Refresh re-queries command
 * availability. Publishing renders the score report with Telerik ReportProcessor in the chosen
 * ReportPublishFormat and sends it through the exam service with the calculator record and the
 * bound institution. It then stores the new ReportStatus through the score service; recall follows
 * the same path without rendering. SelectedPatientScorce and SelectedExam are the shared state
 * most methods read, and the OnCan methods gate publish, recall and delete on them.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Telerik.Reporting.Processing;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// Display indication
        /// </summary>
        public string DisplayIndication
        {
            // Derived on each read rather than from displayIndication. The selected indications
            // are joined with commas, so items whose string forms are A and B give "A,B", but only
            // when the selected exam has a non-empty Indication; otherwise the result is empty.
            get
            {
                if (this.SelectedIndications != null && !string.IsNullOrEmpty(this.SelectedExam?.Indication))
                {
                    return string.Join(",", SelectedIndications);
                }

                return string.Empty;
            }
            set
            {
                // Stores the backing field and raises change notification; reads still come from
                // SelectedIndications.
                this.SetProperty(ref this.displayIndication, value);
            }
        }

        private void OpenBatchProcessView()
        {
            // The child window command is resolved from the container once and cached, so later
            // calls reuse the same options, including the Callback that clears
            // _isOpenBatchProcess.
            if (this._batchProcessCommand == null)
            {
                _batchProcessCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                {
                    View = "BatchProcessView",
                    Size = new System.Windows.Size(1400, 700),
                    Title = "批量处理检查报告",
                    OpenModal = true,
                    CanClose = true,
                    CanExecute = () =>
                    {
                        return true;
                    },
                    Callback = (r) =>
                    {
                        _isOpenBatchProcess = false;
                    }
                }));
            }

            // Set before Execute so the flag is already true while the window is open; only the
            // Callback resets it. The anonymous argument carries the current filter, devices,
            // publish status cast to PublishStatusEnums, ordering and sort direction.
            _isOpenBatchProcess = true;
            _batchProcessCommand.Execute(new
            {
                SelectedFilter = SelectedFilter,
                SelectedDevices = SelectedDevices,
                PublishStatus = (PublishStatusEnums)PublishStatus,
                OrderBy = SelectedOrderExamEnum,
                IsDesc = IsDesc,
            });
        }

        #region ScorePublish

        private void RecallScore()
        {
            try
            {
                // The task is not awaited, so the outer catch only sees failures in starting it;
                // errors inside the lambda are logged and shown by the inner catch.
                Task.Run(async () =>
                {
                    try
                    {
                        // The report source is set from the current selection before the recall,
                        // and RaiseShowPublishedReportScore is awaited only after the recall
                        // finishes.
                        this.SetScoreReportSource(SelectedPatientScorce);
                        await RecallScoreExecute();
                        await RaiseShowPublishedReportScore();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex);
                        ShowMessage(ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowMessage(ex.Message);
            }
        }

        private async Task RecallScoreExecute()
        {
            // With no selected score the method only shows a notice on the UI thread and returns,
            // so nothing is sent or stored.
            if (this.SelectedPatientScorce == null)
            {
                ExecuteOnUIThread(() =>
                {
                    _messageService.ShowMessage("未选择评分报告！", 2000, 80);
                }, DispatcherPriority.ApplicationIdle);
                return;
            }

            // RecordID goes through ToInt for this lookup; a null result ends the method silently
            // with no recall sent.
            var recordIdData = await this._scoreIllustrateService.GetScoreCaculatorDataByRecordID(SelectedPatientScorce.RecordID.ToInt());
            if (recordIdData != null)
            {
                // The Exam object comes from SelectedExam, while the exam and patient ids come
                // from the calculator data.
                Exam currentExam = this.SelectedExam.GetExam();
                //计算评分模型
                ScoreCaculatorRecordModel scoreCaculatorDataModel = await this._scoreIllustrateService.GetScoreCaculatorRecord(this.SelectedPatientScorce.RecordID);

                // DsPatientUid prefers the patient's own DsPatientUid and falls back to the exam's
                // PatientId as a string, so it is null only when both are null.
                var report = new ReportScore
                {
                    ExamId = recordIdData.ExamUID,
                    PatientId = recordIdData.PatientID.ToString(),
                    DsPatientUid = SelectedExam.Patient?.DsPatientUid ?? SelectedExam.PatientId?.ToString(),
                    Exam = currentExam,
                    ScoreData = scoreCaculatorDataModel,
                    RecordId = this.SelectedPatientScorce.RecordID.ToInt(),
                };
                // The current user is placed both in UserInfo and in ExtendAdditional; a null
                // _userManager leaves both null.
                var messageData = new ExtendMessageData<ReportScore>()
                {
                    UserInfo = _userManager?.CurrentUser,
                    MessgaeData = report,
                    ExtendAdditional = new ExtendProperty()
                    {
                        User = _userManager?.CurrentUser,
                    }
                };

                // The local row is marked Recall right after the request returns, before
                // UpdateScoreData runs.
                await _examService.RecallScoreReport(messageData);
                SelectedPatientScorce.ReportStatus = ReportStatus.Recall;
                //--更新评分报告数据状态
                var scoreResult = new Telvevan.Core.Data.PatientScoreViewModel()
                {
                    ReportStatus = ReportStatus.Recall,
                    Age = this.SelectedPatientScorce.Age,
                    DM = this.SelectedPatientScorce.DM,
                    Gender = this.SelectedPatientScorce.Gender,
                    RecordID = this.SelectedPatientScorce.RecordID.ToInt(),
                };
                var updateScoreResult = await _scoreIllustrateService.UpdateScoreData(scoreResult);

                // UI updates run only when the update's Key flag is true. They re-raise
                // SelectedPatientScorce and CanRecallScoreReport so bindings and recall
                // availability are re-read, then show the record id in the success notice.
                if (updateScoreResult.Key)
                {
                    ExecuteOnUIThread(async () =>
                    {
                        if (updateScoreResult != null && updateScoreResult.Key)
                        {
                            this.SelectedPatientScorce.ReportStatus = ReportStatus.Recall;
                            RaisePropertyChanged("SelectedPatientScorce");
                            RaisePropertyChanged("CanRecallScoreReport");
                            _messageService.ShowMessage(string.Format("报告召回成功- RecordId;{0} ", SelectedPatientScorce.RecordID), 2000, 80);
                        }
                        else
                        {
                            _messageService.ShowMessage("报告发布失败", 2000, 80);
                            this.SelectedPatientScorce.ReportStatus = ReportStatus.UnPublish;
                        }
                    }, DispatcherPriority.ApplicationIdle);
                }
            }
        }

        private void ScorePublish()
        {
            try
            {
                // Steps run in order on a background task: publish, wait one second, await
                // RaiseShowPublishedReportScore, then Refresh. ScorePublishExecute catches its own
                // exceptions, so the later steps still run after a failed publish.
                Task.Run(async () =>
                {
                    await ScorePublishExecute(SelectedPatientScorce, SelectedExam);
                    await Task.Delay(1000);
                    await RaiseShowPublishedReportScore();
                    this.Refresh();
                });
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowMessage(ex.Message);
            }
        }

        /// <summary>
        /// Handles two cases. With a score, it renders, publishes and stores the Published status.
        /// With no score, it acts only if auto-creation is enabled and at least one of the AST,
        /// ALT, TBIL, PLT or ALB values is filled; it then creates a score with ExecuteAddScore and
        /// calls itself with that score. IsBusy is set at the start and cleared in finally, both on
        /// the UI thread.
        /// </summary>
        private async Task ScorePublishExecute(PatientScoreTempViewModel patientScore, ExamViewModel examViewModel)
        {
            try
            {
                ExecuteOnUIThread(() =>
                {
                    this.IsBusy = true;
                }, DispatcherPriority.ApplicationIdle);

                _log.Info("开始发布评分报告");

                if (patientScore != null)
                {
                    // A missing calculator record ends the publish with no message, though the
                    // finally still clears IsBusy.
                    var recordIdData = await this._scoreIllustrateService.GetScoreCaculatorDataByRecordID(patientScore.RecordID.ToInt());
                    if (recordIdData != null)
                    {
                        /// 发布评分报告
                        var scoreReportBytes = GetScoreReport(patientScore, out string format, this.ReportPublishFormat);
                        byte[] scorePdfReportBytes = null;
                        List<byte[]> scoreImagesBytes = null;
                        if (this.ReportPublishFormat != ReportPublishFormat.PDF)
                        {
                            scorePdfReportBytes = GetScoreReport(patientScore, out _, ReportPublishFormat.PDF);
                        }

                        if (this.ReportPublishFormat == ReportPublishFormat.Images)
                        {
                            scoreImagesBytes = GetScoreReportImages(patientScore, out _, ReportPublishFormat.Images);
                        }

                        // When the primary render returned null, nothing is published or stored.
                        // GetScoreReport logs render errors and shows exceptions before returning
                        // null.
                        if (scoreReportBytes != null && examViewModel != null)
                        {
                            var currentExam = examViewModel.GetExam();

                            //计算评分模型
                            var scoreCaculatorDataModel = await this._scoreIllustrateService.GetScoreCaculatorRecord(patientScore.RecordID);
                            var report = new ReportScore
                            {
                                ExamId = recordIdData.ExamUID,
                                PatientId = recordIdData.PatientID.ToString(),
                                DsPatientUid = examViewModel.Patient?.DsPatientUid ?? examViewModel.PatientId?.ToString(),
                                Format = format,
                                ReportBinary = scoreReportBytes,
                                Exam = currentExam,
                                ScoreData = scoreCaculatorDataModel,
                                ReportPDFBinary = scorePdfReportBytes,
                                ReportImagesBinary = scoreImagesBytes,
                                RecordId = patientScore.RecordID.ToInt(),
                            };

                            // A default, empty Institution is sent when the device has no
                            // BindInstitutionID property; otherwise the institution found by that
                            // property's Value is used.
                            var boundInstitution = new Institution();

                            // The property is looked up by the enum member's name, so renaming
                            // BindInstitutionID changes the stored key it matches.
                            var institutionProperty = await this._devicePropertyService.GetByDeviceAndProperty(examViewModel.Device, Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID));
                            if (institutionProperty != null)
                            {
                                boundInstitution = await this._institutionService.QueryByInstitutionIdAsync(institutionProperty.Value);
                            }
                            var messageData = new ExtendMessageData<ReportScore>()
                            {
                                UserInfo = _userManager?.CurrentUser,
                                MessgaeData = report,
                                ExtendAdditional = new ExtendProperty()
                                {
                                    User = _userManager?.CurrentUser,
                                    Institution = boundInstitution
                                }
                            };

                            // The publish result's Key is placed between the Server.EndPoint
                            // setting and the current culture. With endpoint E, key K and culture
                            // en-US the result is EK&language=en-US, so the appended ampersand
                            // assumes K already has a query part.
                            var result = await _examService.PublishScoreReport(messageData);
                            var url = result.Key;
                            var endPoint = _configuration.GetStringValue("Server.EndPoint");
                            url = endPoint + url + "&language=" + CultureInfo.CurrentCulture.Name;

                            // The in-memory score is marked Published before the store update; the
                            // UI callback sets it back to UnPublish if UpdateScoreData fails.
                            patientScore.ReportStatus = ReportStatus.Published;
                            //--更新评分报告数据状态
                            var scoreResult = new Telvevan.Core.Data.PatientScoreViewModel()
                            {
                                ReportStatus = ReportStatus.Published,
                                Age = patientScore.Age,
                                DM = patientScore.DM,
                                Gender = patientScore.Gender,
                                RecordID = patientScore.RecordID.ToInt(),
                            };
                            var updateScoreResult = await _scoreIllustrateService.UpdateScoreData(scoreResult);

                            // The URL is passed into the UI callback as u. On a successful update
                            // the callback marks the selected score Published and shows the
                            // localized publish message followed by the URL.
                            // PublishScoreReportCount is reset to 0 whatever the outcome.
                            ExecuteOnUIThread((u) =>
                            {
                                var publishMessage = $"{Telvevan.FSConnect.Localization.Resources.Message_Publish_Report}{System.Environment.NewLine}{u}";
                                if (updateScoreResult != null && updateScoreResult.Key)
                                {
                                    this.SelectedPatientScorce.ReportStatus = ReportStatus.Published;
                                    RaisePropertyChanged("SelectedPatientScorce");
                                    RaisePropertyChanged("CanRecallScoreReport");
                                    _messageService.ShowMessage(string.Format("报告发布成功- RecordId;{0} /r/n{1}", SelectedPatientScorce.RecordID, publishMessage), 2000, 80);
                                }
                                else
                                {
                                    _messageService.ShowMessage("报告发布失败", 2000, 80);
                                    patientScore.ReportStatus = ReportStatus.UnPublish;
                                }

                                PublishScoreReportCount = 0;
                            }, url, DispatcherPriority.ApplicationIdle);

                            // The audit entry records the URL and RecordID with a success result
                            // once the publish call has returned, whatever UpdateScoreData
                            // reported.
                            await _userManager.CreateAuditLog(new AuditLog()
                            {
                                Place = "检查报告管理【评分报告】",
                                Operate = string.Format("发布一条报告信息,报告URL:{0}, RecordId:{1},报告名称:{2}", url, patientScore.RecordID, examViewModel.Name),
                                Result = "成功"
                            });
                        }
                    }
                }
                else if (!(string.IsNullOrEmpty(this.ASTValue) && string.IsNullOrEmpty(this.ALTValue)
                    && string.IsNullOrEmpty(this.TBILValue) && string.IsNullOrEmpty(this.PLTValue)
                    && string.IsNullOrEmpty(this.ALBValue)))
                {
                    // Auto-creation is attempted only when EnableAutoCreateScoreReport is set;
                    // otherwise the filled values stay unpublished.
                    if (this.EnableAutoCreateScoreReport)
                    {
                        var scoreViewModel = await this.ExecuteAddScore();
                        // Limits the recursion: the nested publish runs only while the counter is
                        // 0 or 1, and the counter rises by one after each attempt. The reset to 0
                        // happens in the queued UI callback of a completed publish, so it may land
                        // before or after this increment.
                        if (this.PublishScoreReportCount <= 1)
                        {
                            await this.ScorePublishExecute(scoreViewModel, this.SelectedExam);
                        }
                        this.PublishScoreReportCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is shown and logged here, and the finally
                // block still clears IsBusy.
                ShowMessage(ex.Message);
                _log.Error(ex);
            }
            finally
            {
                ExecuteOnUIThread(() =>
                {
                    this.IsBusy = false;
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private List<byte[]> GetScoreReportImages(PatientScoreTempViewModel patientScore, out string format, ReportPublishFormat reportPublishFormat)
        {
            // format stays empty unless the Images branch runs; every other format returns null
            // without rendering.
            format = string.Empty;
            try
            {
                var reportSource = GetScoreMedicalReportSource(patientScore);
                ReportProcessor proc
                    = new ReportProcessor();

                Hashtable deviceInfo = new Hashtable();
                if (reportPublishFormat == ReportPublishFormat.Images)
                {
                    format = ".jpeg";
                    // The DPI property sets the resolution on both axes; GetReportFormatImages
                    // builds the image list from these device settings.
                    deviceInfo["OutputFormat"] = "jpeg";
                    deviceInfo["DpiX"] = this.DPI;
                    deviceInfo["DpiY"] = this.DPI;

                    return this.GetReportFormatImages(proc, reportSource, deviceInfo, out _);

                }
            }
            catch (Exception ex)
            {
                // Rendering failures are shown with a publish-failed prefix and logged, and the
                // caller receives null.
                ShowMessage("发布失败：" + ex.Message);
                _log.Error(ex);
                return null;
            }

            return null;
        }

        private byte[] GetScoreReport(PatientScoreTempViewModel patientScore, out string format, ReportPublishFormat reportPublishFormat)
        {
            // format receives the file extension for the chosen output: .jpeg, .TIF or .pdf. It
            // stays empty only if an exception is thrown first.
            format = string.Empty;
            try
            {
                var reportSource = GetScoreMedicalReportSource(patientScore);
                ReportProcessor proc
                    = new ReportProcessor();

                Hashtable deviceInfo = new Hashtable();
                RenderingResult result = null;

                // Images and TIFF pass an OutputFormat device setting to GetReportFormat. PDF and
                // any other enum value render directly as PDF.
                switch (reportPublishFormat)
                {
                    case ReportPublishFormat.Images:
                        format = ".jpeg";
                        deviceInfo["OutputFormat"] = "jpeg";
                        deviceInfo["DpiX"] = this.DPI;
                        deviceInfo["DpiY"] = this.DPI;

                        return this.GetReportFormat(proc, reportSource, deviceInfo, out _);

                    case ReportPublishFormat.TIFF:
                        format = ".TIF";
                        deviceInfo["DpiX"] = this.DPI;
                        deviceInfo["DpiY"] = this.DPI;
                        deviceInfo["OutputFormat"] = "TIF";
                        return this.GetReportFormat(proc, reportSource, deviceInfo, out _);

                    case ReportPublishFormat.PDF:
                    default:
                        // PDF rendering is serialized through _lockObj, so concurrent publishes
                        // from background tasks render their PDFs one at a time.
                        lock (_lockObj)
                        {
                            deviceInfo["DpiX"] = this.DPI;
                            deviceInfo["DpiY"] = this.DPI;

                            format = ".pdf";
                            result = proc.RenderReport("PDF", reportSource, deviceInfo);
                        }

                        // Only the first rendering error is logged; the caller gets null and skips
                        // publishing.
                        if (result.HasErrors)
                        {
                            _log.Error(result.Errors[0]);
                            return null;
                        }
                        return result.DocumentBytes;
                }
            }
            catch (Exception ex)
            {
                this.ShowMessage("发布失败：" + ex.Message);
                this._log.Error(ex);
                return null;
            }
        }

        #endregion ScorePublish

        /// <summary>
        /// Re-evaluates everything that depends on report status. SetReportStatusRelated runs
        /// first, then the four score commands re-query CanExecute and the status-derived
        /// properties are re-raised.
        /// </summary>
        private void Refresh()
        {
            this.SetReportStatusRelated();
            this.ScorePublishCommand.RaiseCanExecuteChanged();
            this.RecallScoreCommand.RaiseCanExecuteChanged();
            this.FSScorePublishCommand.RaiseCanExecuteChanged();
            this.ScoreDeleteCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged("CanRecall");
            RaisePropertyChanged("CanPublish");
            RaisePropertyChanged("SelectedPatientScorce");
            RaisePropertyChanged("CanRecallScoreReport");
        }

        private void ScoreDelete()
        {
            // Nothing happens without a selected score or if the user does not confirm with OK.
            if (this.SelectedPatientScorce != null)
            {
                if (CustomMessageBox.Show("是否删除该评分报告数据？", "删除确认", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    // Deletion runs on a background task. The service's Value text is shown
                    // whether or not the delete succeeded, and Key decides the follow-up.
                    Task.Run(async () =>
                    {
                        var deleteResult = await this._scoreIllustrateService.DeleteScoreRecordData(this.SelectedPatientScorce.RecordID.ToInt());

                        this.ShowMessage(deleteResult.Value);

                        if (deleteResult.Key)
                        {
                            // On success the row is removed and every cached reference to it is
                            // cleared on the UI thread before command states are refreshed:
                            // lastSelectedPatientScorce, the selection, pdfReportScore and the
                            // report source.
                            ExecuteOnUIThread(() =>
                            {
                                this.PatientScores.Remove(this.SelectedPatientScorce);
                                this.lastSelectedPatientScorce = null;
                                this.SelectedPatientScorce = null;
                                this.pdfReportScore = null;
                                this.SetScoreReportSource(null);
                                this.OnPropertyChanged("CanShowPublishedReportScore");
                                this.Refresh();
                            }, DispatcherPriority.ApplicationIdle);

                            // An audit entry records the RecordID in either branch, with a success
                            // or failure result.
                            await _userManager.CreateAuditLog(new AuditLog()
                            {
                                Place = "确认删除评分数据",
                                Operate = string.Format("删除评分数据-RecordID:{0}", this.SelectedPatientScorce.RecordID),
                                Result = "成功"
                            });
                        }
                        else
                        {
                            await _userManager.CreateAuditLog(new AuditLog()
                            {
                                Place = "确认删除评分数据",
                                Operate = string.Format("删除评分数据-RecordID:{0}", this.SelectedPatientScorce.RecordID),
                                Result = "失败"
                            });
                        }
                    });
                }
            }
        }

        public bool OnCanScoreDelete()
        {
            return this.SelectedPatientScorce != null;
        }

        /// <summary>
        /// Publishing needs a selected score and a selected exam with a non-empty WorklistUid. Any
        /// status other than Published, including Recall, allows it.
        /// </summary>
        public bool OnCanScorePublish()
        {
            if (this.SelectedPatientScorce != null && !string.IsNullOrEmpty(SelectedExam?.WorklistUid))
            {
                return this.SelectedPatientScorce.ReportStatus != ReportStatus.Published;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same rule as OnCanScorePublish.
        /// </summary>
        public bool OnCanFSScorePublish()
        {
            if (this.SelectedPatientScorce != null && !string.IsNullOrEmpty(SelectedExam?.WorklistUid))
            {
                return this.SelectedPatientScorce.ReportStatus != ReportStatus.Published;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The inverse status check: recall is allowed only for a Published score, under the same
        /// selection and WorklistUid requirements.
        /// </summary>
        public bool OnCanFSScoreReCallPublish()
        {
            if (this.SelectedPatientScorce != null && !string.IsNullOrEmpty(this.SelectedExam?.WorklistUid))
            {
                return this.SelectedPatientScorce.ReportStatus == ReportStatus.Published;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. The argument must be an IEnumerable whose items
        /// cast to ExamViewModel, or Cast throws; any other argument does nothing.
        /// </summary>
        private async void BatchPrint(object m)
        {
            if (m is IEnumerable)
            {
                List<ExamViewModel> printExams = ((IEnumerable)m).Cast<ExamViewModel>().ToList();
                // An empty selection means printing every loaded exam; for example, no selected
                // rows with 12 loaded exams prompts for 12 reports.
                if (!printExams.Any())
                {
                    printExams = new List<ExamViewModel>(this.Exams);
                }

                // Only an explicit Cancel result aborts. BarMaximun is set to the count so the bar
                // advances once per exam.
                if (CustomMessageBox.Show($"当前有{printExams.Count}个报告即将打印，是否确认？", "批量打印确认", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    return;
                }
                BarMaximun = printExams.Count;
                ShowMessage("报告开始打印");
                foreach (var item in printExams)
                {
                    // Exams go to the Print plugin event one after another. The callback waits a
                    // second and, if it receives a non-empty Dictionary<string, bool>, shows a
                    // notification with the patient name and the first key.
                    await this._pluginManager.ExecuteEventType(PluginEventType.Print, item._exam, async (o) =>
                     {
                         _log.Info($"Plugin executed.");
                         await Task.Delay(1000);
                         if (o != null)
                         {
                             var printResults = o as Dictionary<string, bool>;
                             if (printResults != null && printResults.Any())
                             {
                                 ShowNotification(NotificationType.Info, $"患者：{item.Name}报告-{printResults.First().Key}");
                             }
                         }

                     });

                    ExecuteOnUIThread(() =>
                       {
                           BarValue = BarValue + 1;
                       }, DispatcherPriority.ApplicationIdle);
                }
                // The bar stays full for five seconds after the loop before BarValue resets to 0.
                await Task.Delay(5000);
                ExecuteOnUIThread(() =>
                {
                    BarValue = 0;
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private void PreviousPage(object r)
        {
        }

        private void NextPage(object r)
        {
        }

        public void ViewShowMessage(string message)
        {
            ShowMessage(message);
        }

        /// <summary>
        /// Recomputes isChangedIndication by comparing the live selection against the snapshot
        /// dictionaryItemsTemp. Only the first added or removed item is examined. Add, remove and
        /// itemless events are handled in that order, each with an early return.
        /// </summary>
        private void SelectedIndications_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var currentItems = sender as IEnumerable<DictionaryItem>;
            if (e.NewItems != null)
            {
                var value = e.NewItems[0] as DictionaryItem;

                // Adding an item absent from the snapshot is a change. If the item was in the
                // snapshot, both lists are sorted by ID and compared element by element: snapshot
                // IDs 3 and 1 against current IDs 1 and 3 compare equal, so the flag is cleared.
                if (!this.dictionaryItemsTemp.Contains(value))
                {
                    isChangedIndication = true;
                }
                else
                {
                    var originalOrderedList = dictionaryItemsTemp.OrderBy(o => o.ID);
                    var addedItemOrderedList = currentItems.OrderBy(o => o.ID);

                    if (!originalOrderedList.SequenceEqual(addedItemOrderedList))
                    {
                        isChangedIndication = true;
                    }
                    else
                    {
                        isChangedIndication = false;
                    }
                }

                _log.Debug($"New Item: {value}, Temp Count: {dictionaryItemsTemp.Count}, Temp2 Count: {dictionaryItemsTemp2.Count}");
                return;
            }

            if (e.OldItems != null)
            {
                var value = e.OldItems[0] as DictionaryItem;

                // Removing a snapshot item is a change. Otherwise the flag is recalculated only
                // when at most one item remains; a null sender fails the comparison and leaves the
                // flag as it was.
                if (dictionaryItemsTemp.Contains(value))
                {
                    isChangedIndication = true;
                }
                else
                {
                    if (false == currentItems?.Skip(1).Any())
                    {
                        var existedItem = currentItems.FirstOrDefault();

                        // With nothing left, it is a change exactly when the snapshot was
                        // non-empty. With one item left, it is a change when that item's
                        // DisplayValue differs from the removed one and the item is not in the
                        // snapshot.
                        if (existedItem == null)
                        {
                            isChangedIndication = this.dictionaryItemsTemp.Count != 0;
                        }
                        else if (existedItem.DisplayValue != value.DisplayValue && !dictionaryItemsTemp.Contains(existedItem))
                        {
                            isChangedIndication = true;
                        }
                        else
                        {
                            isChangedIndication = false;
                        }
                    }
                }

                _log.Debug($"New Item: {value}, Temp Count: {dictionaryItemsTemp.Count}, Temp2 Count: {dictionaryItemsTemp2.Count}");
                return;
            }

            // Reached only for events with no added or removed items, such as a Reset. An empty
            // selection counts as unchanged when the snapshot is also empty and as a change
            // otherwise; a non-empty selection keeps the previous flag.
            if (e.OldItems == null)
            {
                if (0 == currentItems?.Count() && 0 == this.dictionaryItemsTemp.Count)
                {
                    isChangedIndication = false;

                    return;
                }
                else if (0 == currentItems?.Count())
                {
                    isChangedIndication = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the shared dictionaryItems list in place from the check users, mapping Name to
        /// DisplayValue and ExtendID to ExternalID.
        /// </summary>
        private async Task LoadCheckDoctors()
        {
            var users = await _userManager.GetCheckUser();
            // A null user list keeps the previous dictionaryItems, which are then republished
            // unchanged.
            if (users != null)
            {
                dictionaryItems = dictionaryItems ?? new List<DictionaryItem>();
                dictionaryItems.Clear();
                foreach (var item in users)
                {
                    dictionaryItems.Add(new DictionaryItem()
                    {
                        DisplayValue = item.Name,
                        ExternalID= item.ExtendID
                    });
                }
            }

            if (this.dictionaryItems != null)
            {
                ExecuteOnUIThread(() =>
                {
                    // Names are de-duplicated, so two users with the same name appear once; the
                    // collection is replaced on the UI thread rather than modified.
                    CheckDoctors = new ObservableCollection<string>(dictionaryItems?.Select(s => s.DisplayValue).Distinct());
                }, DispatcherPriority.ApplicationIdle);

            }
        }
    }
}
