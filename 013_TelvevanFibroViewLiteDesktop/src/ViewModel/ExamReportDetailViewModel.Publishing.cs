/*
 * Publishes an exam's rendered report to the server, runs a queued auto-publish loop, loads
 * person-dictionary choices and opens the QC alarm dialog for the selected exam. PublishInternal
 * renders the report in the configured format, plus PDF and JPEG copies where needed, and sends it
 * with user and institution data through the exam service. It then updates the exam timestamp,
 * opens the returned report URL and writes an audit log entry. AutoPublish polls the
 * cqExamViewModel queue once a second and passes each dequeued exam to PublishInternal and
 * RaiseShowPublishedReport.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Threading;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using System.Windows;
using System.Windows.Interop;
using System.Linq;
using Telvevan.Core.SystemInfo;
using Telvevan.Core.Acl;
using System.Windows.Input;
using Telvevan.Core.Enums;
using Telvevan.Core.Modularity;
using Telvevan.FSConnect.Localization;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using J = Telvevan.FSConnect.Localization;
using Telvevan.Common;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        private async Task PublishInternal(ExamViewModel examViewModel, bool isBatchPublish = false)
        {
            _log.Info($"开始发布 - {examViewModel.Name}- {examViewModel.PatientName}");

            // When same-time score publishing is on, the score report for SelectedPatientScorce
            // goes out before the exam report.
            if (this.EnableSametimePublishScoreReport)
            {
                await this.ScorePublishExecute(this.SelectedPatientScorce, examViewModel);
            }
            // The QC backup is saved only for ObbeVik exam data and is handed to the UI thread at
            // ApplicationIdle priority.
            this.ExecuteOnUIThread(() =>
            {
                if (_backupPublishQCItemEnable && examViewModel.ExamData is ObbeVikExamData obbeVikExamData)
                {
                    obbeVikExamData.SaveBackup();
                }
            }, DispatcherPriority.ApplicationIdle);
            byte[] content = null;
            byte[] pdf = null;
            List<byte[]> jpeg = null;
            Report report = null;
            string publishErrorInfo = null;

            try
            {
                if (examViewModel != null)
                {
                    // Unsaved changes are saved first only for single publishing; with
                    // isBatchPublish true the exam is rendered as it stands.
                    if ((examViewModel?.IsDirty == true || this.IsDirty == true) && !isBatchPublish)
                    {
                        // A failed save stops publishing, and the finally block still closes the
                        // QR code and the alarm view.
                        if (false == await this.OnSaveExecuteInternal(examViewModel))
                        {
                            _log.Error($"发布前保存失败，发布失败");
                            ShowMessage($"发布前保存失败，发布失败");
                            return;
                        }
                        // After a save, a pending date change for this exam replaces the view
                        // model's timestamp so the report shows the new date.
                        if (UpdateExamDateTime != null && UpdateExamDateTime.Key == examViewModel.UID)
                        {
                            examViewModel.Timestamp = UpdateExamDateTime.Value;
                        }
                    }

                    // publishErrorInfo is an out value of each render call below, so it ends up
                    // holding whatever the last call that ran set.
                    content = this.GetReport(examViewModel, out string format, examViewModel.IsSpleenExam, ReportPublishFormat, out publishErrorInfo);

                    // A PDF copy is always rendered unless the main format is already PDF, so
                    // Report always carries PDF bytes in that case.
                    if(ReportPublishFormat != ReportPublishFormat.PDF)
                    {
                        //auto add pdf format
                        pdf = this.GetReport(examViewModel, out string pdfFormat, examViewModel.IsSpleenExam, ReportPublishFormat.PDF, out publishErrorInfo);
                    }

                    // Only the JPEG format also produces per-page images, kept as a list of byte
                    // arrays.
                    if (ReportPublishFormat == ReportPublishFormat.JPEG)
                    {
                        jpeg = this.GetReportImages(examViewModel, out string jpegFormat, examViewModel.IsSpleenExam, ReportPublishFormat.JPEG, out publishErrorInfo);
                    }

                    // Nothing is published unless the main rendering produced bytes; an empty or
                    // null result shows the "not found" message instead.
                    if (content != null && content.Length > 0 && examViewModel != null)
                    {
                        var exam = examViewModel.GetExam();
                        // The same pending date change is also applied to the exam entity that
                        // goes into the report.
                        if (UpdateExamDateTime != null && UpdateExamDateTime.Key == exam.ExamUID)
                        {
                            exam.Timestamp = UpdateExamDateTime.Value;
                        }

                        report = new Report()
                        {
                            ExamId = examViewModel.UID,
                            PatientId = examViewModel.Patient?.ID.ToString() ?? examViewModel.PatientId,
                            DsPatientUid = examViewModel.Patient?.DsPatientUid ?? examViewModel.PatientId?.ToString(),
                            Format = format,
                            ReportBinary = content,
                            ReportPDFBinary = pdf,
                            ReportJPEGBinary = jpeg,
                            Exam = exam
                        };

                        // An empty Institution is sent when the device has no bound-institution
                        // property; the property is looked up by the enum member's name,
                        // "BindInstitutionID".
                        Institution institution = new Institution();
                        var deviceProperty = await this._devicePropertyService.GetByDeviceAndProperty(examViewModel.Device, Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID));
                        if (deviceProperty != null)
                        {
                            institution = await this._institutionService.QueryByInstitutionIdAsync(deviceProperty.Value, null);
                        }

                        ExtendMessageData<Report> extendMessageData = new ExtendMessageData<Report>()
                        {
                            UserInfo = this._userManager?.CurrentUser,
                            MessgaeData = report,
                            ExtendAdditional = new ExtendProperty()
                            {
                                User = this._userManager?.CurrentUser,
                                Institution = institution
                            }
                        };

                        // The result pairs the report path (Key) with the new exam timestamp
                        // (Value).
                        var result = await this._examService.PublishReport(extendMessageData);

                        string reportUrl = result.Key;

                        // The server timestamp is pushed back to the selected exam so it matches
                        // the published record.
                        this.updateSelectExamTS(result.Value.ToDateTime(), exam.ExamUID);

                        // The path is appended as is to the configured endpoint, then "&language="
                        // and the current culture; with culture en-US the tail is
                        // "&language=en-US".
                        reportUrl = this._configuration.GetStringValue("Server.EndPoint") + reportUrl + "&language=" + CultureInfo.CurrentCulture.Name;

                        ExecuteOnUIThread(ReadUrl, reportUrl, DispatcherPriority.ApplicationIdle);

                        // A render error does not block publishing; it is shown after the report
                        // has already been sent.
                        if (!string.IsNullOrEmpty(publishErrorInfo))
                        {
                            ShowMessage($"报告发布中出现错误:{publishErrorInfo}");
                        }

                        await this._userManager.CreateAuditLog(new AuditLog()
                        {
                            Place = "检查报告管理",
                            Operate = $"发布一条报告信息,报告URL:{reportUrl},报告ID:{examViewModel.UID},报告名称:{examViewModel.Name}",
                            Result = "成功"
                        });

                        exam = null;
                        institution = null;
                    }
                    else
                    {
                        _log.Error($"报告图像文件未找到,暂不能发布。");
                        ShowMessage($"报告图像文件未找到,暂不能发布。");
                    }

                    // The error text is cleared so it cannot leak into a later publish.
                    publishErrorInfo = null;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                this.ExecuteOnUIThread(() =>
                {
                    // This one exception message is mapped to the localized service-disconnected
                    // text; any other message is shown as it is.
                    if (Equals(ex.Message, "Not Is Disconnected"))
                    {
                        this.ShowMessage(J.Resources.Message_Service_Disconnected);
                    }
                    else
                    {
                        this.ShowMessage(ex.Message);
                    }
                }, DispatcherPriority.ApplicationIdle);


                // Failures are audited with the exception message, just as successes are audited
                // with the report URL.
                await this._userManager.CreateAuditLog(new AuditLog()
                {
                    Place = "检查报告管理",
                    Operate = $"发布一条报告信息失败,报告ID:{examViewModel.UID},报告名称:{examViewModel.Name},失败信息:{ex.Message}",
                    Result = "失败"
                });
            }
            finally
            {
                report = null;
                content = null;
                this.ExecuteOnUIThread(this.QRCodeClose, DispatcherPriority.ApplicationIdle);
                this.ExecuteOnUIThread(this.CloseEValueAlarm, DispatcherPriority.ApplicationIdle);
                // The report byte arrays have just been released, and a full collection is forced
                // here after each publish.
                GC.Collect();
            }
        }

        private async Task LoadDictItemsAsync()
        {
            // Existing items are kept unless a matching dictionary with items is found, which
            // replaces them with distinct display values.
            PersonDictItems = PersonDictItems ?? new ObservableCollection<string>();
            // SingleOrDefault throws if more than one dictionary has this name.
            var dict = (await _dictService.Query(d => d.Name == PersonDictionaryName)).SingleOrDefault();
            if (dict != null)
            {
                if (dict.Items?.Any() == true)
                {
                    PersonDictItems = new ObservableCollection<string>(dict.Items.Select(p => p.DisplayValue).Distinct());
                }
            }
            OperatorItems = new ObservableCollection<string>();
            // Operators are listed only when the current user has a Name; then UserName comes
            // first, followed by every person entry, otherwise the list stays empty.
            if (_userManager?.CurrentUser?.Name != null)
            {
                OperatorItems.Add(_userManager?.CurrentUser?.UserName);
                foreach (var item in PersonDictItems)
                {
                    OperatorItems.Add(item);
                }
            }

        }

        private async Task OpenQCAlarmView(Action continueCall)
        {
            var reviewState = "QCFirst";
            // reviewState becomes "QCSecond" only when the patient has at least two exams in Exams
            // and the selected one is not the earliest; it is used as the window title.
            var patientExams = Exams.Where(e => e.PatientId == SelectedExam.PatientId);
            var count = patientExams.Count();
            if (count >= 2)
            {
                var earliestExam = patientExams.OrderBy(e => e.ExamTime).First();
                if (SelectedExam.ExamTime != earliestExam.ExamTime)
                {
                    reviewState = "QCSecond";
                }
            }
            _alertMessageCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
            {
                View = "EValueAlarmView",
                Size = EValueViewSize,
                Title = reviewState,
                OpenModal = true,
                HiddenHeader = true,
                CanClose = true,
                CanExecute = () => true,
                Callback = null
            }));
            var validValue = SelectedExam.CAP;

            int xqValue = 0;
            // xqValue is -1 for a non-enhanced exam with no progress, the progress value when
            // present, and 0 otherwise, including when _exam is null.
            if (SelectedExam._exam?.IsEnhancedAlgorithm == false && SelectedExam._exam?.EnhancedCapProgress == null)
            {
                xqValue = -1;
            }
            else if (SelectedExam._exam?.EnhancedCapProgress != null)
            {
                xqValue = SelectedExam._exam.EnhancedCapProgress.Value;
            }
            // A missing exam or valid measurement count is passed on as 0.
            int valid = SelectedExam._exam?.NumberOfMeasureValid ?? 0;
            var iqr = SelectedExam.StiffnessIQR;
            var eValue = SelectedExam.Stiffness;
            var realValidValue = 0;
            // Failed parses leave 0: the CAP string fills realValidValue, and IQR and stiffness
            // are parsed from their strings.
            _ = int.TryParse(validValue, out realValidValue);

            double iqrValue = 0;
            _ = double.TryParse(iqr, out iqrValue);

            double eValueVal = 0;
            _ = double.TryParse(eValue, out eValueVal);

            // int.MaxValue marks a ratio that could not be computed.
            var ceValue = int.MaxValue;

            // The iqr null check keeps a missing IQR from giving a ratio of 0. Example: IQR 1.5
            // and stiffness 6.0 give (1.5 / 6.0) * 100 = 25.
            if (eValueVal > 0 && iqrValue >= 0 && iqr != null)
            {
                ceValue = (int)((iqrValue / eValueVal) * 100);
            }

            // A stiffness of empty or "-" means the exam has no result.
            int hasResult = (string.IsNullOrEmpty(eValue) || eValue.Equals("-")) ? 0 : 1;

            List<object> commandParms = new List<object>();
            commandParms.Add(continueCall);
            Action cancelCall = () =>
            {
                UpdateOrCreateWorklist(SelectedExam._exam);
            };
            commandParms.Add(cancelCall);

            // Outside ObbeVik mode the alarm receives forced values: CAP is clamped to 1..399, a
            // result is always reported and stiffness is fixed at 1, which is passed on as 10.
            if (!FSCache.Get<bool>("IsObbeVik"))
            {
                if (realValidValue >= 400)
                {
                    realValidValue = 399;
                }
                realValidValue = Math.Max(realValidValue, 1);
                hasResult = 1;
                eValueVal = 1;
            }
            // Stiffness is scaled by 10 and truncated, so 7.46 becomes 74; count is the number of
            // the patient's exams.
            commandParms.Add(new int[] { xqValue, valid, ceValue, realValidValue, (int)(eValueVal * 10), hasResult, count });

            _alertMessageCommand?.Execute(commandParms);
        }

        private async Task RaiseShowPublishedReport()
        {
            // The flag is reset first, so an exam that is not published leaves it false and
            // CanPublish and CanRecall unchanged.
            CanShowPublishedReport = false;
            if (SelectedExam?.ReportStatus == ReportStatus.Published)
            {
                var report = await GetPublishedReport();
                if (report != null)
                {
                    CanShowPublishedReport = true;
                    PdfReport = report;
                }
                else
                {
                    // A published status without a stored report lets the exam be published again
                    // and blocks recall.
                    this.CanPublish = true;
                    this.CanRecall = false;
                }
            }
        }

        private async Task AutoPublish()
        {
            // The loop never returns; each pass waits one second and handles at most one queued
            // exam.
            while (true)
            {
                await Task.Delay(1000);

                if (AutoPublishBool)
                {
#pragma warning disable
                    if (cqExamViewModel.TryDequeue(out var examViewModel))
                    {
                        // An exam dequeued after cancellation is dropped without publishing.
                        if (!_consumerToken.Token.IsCancellationRequested)
                        {
                            ShowNotification(NotificationType.Message, Telvevan.FSConnect.Localization.Resources.Exam_Message_AutoPublish);
                            //检查
                            if (examViewModel != null)
                            {
                                RaisePropertyChanged("CanRecall");
                                RaisePropertyChanged("CanPublish");
                                RaisePropertyChanged("SelectedExam");
                                RaisePropertyChanged("HandledExam");

                                // Comments are generated only when auto-creation is on and the
                                // exam has none yet.
                                if (this.EnableAutoCreatComment && examViewModel != null && string.IsNullOrEmpty(examViewModel.Comments))
                                {
                                    await this.CreateComments(examViewModel);
                                }

                                // EValue风险
                                if (this.EValueWarnEnable && double.TryParse(examViewModel.Stiffness, out var eValue))
                                {
                                    // Exams at or above EValueMax are skipped, not published; with
                                    // EValueMax 12 a stiffness of "15.3" is skipped, and the loop
                                    // goes on to the next pass.
                                    if (eValue >= this.EValueMax)
                                    {
                                        examViewModel = null;
                                        continue;
                                    }
                                }
                                
                                await Task.Delay(1000);

                                _log.Info($"开始自动发布");

                                // isBatchPublish stays false here, so unsaved auto-published exams
                                // are saved before rendering.
                                await PublishInternal(examViewModel);
                                await RaiseShowPublishedReport();

                                examViewModel = null;
                            }
                        }
                    }
#pragma warning restore
                }
                else if (cqExamViewModel.Count > 0)
                {
                    // While auto-publish is off, the queue is drained one exam per second without
                    // publishing anything.
                    if (cqExamViewModel.TryDequeue(out var examViewModel))
                    {
                        examViewModel = null;
                    }
                }
            }
        }
    }
}
