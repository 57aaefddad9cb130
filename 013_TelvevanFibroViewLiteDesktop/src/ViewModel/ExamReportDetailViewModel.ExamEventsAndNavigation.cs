/*
 * Keeps the exam report list in step with exam events and drives the report screen's startup and
 * navigation. Event handlers for new, updated, assigned and published exams resolve missing
 * patient and exam data through the services, then change Exams, HandledExam and their
 * notifications through ExecuteOnUIThread at idle priority. Login runs the startup chain in a
 * fixed order: activation info, template sync and loading, device caching, the first page of
 * exams, then the unpublished-exam notice. The HasPrev and HasNext getters also set PrevExamTime
 * and NextExamTime, which the navigation commands read when they step through the selected exam's
 * historical exams.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.Core.SystemInfo;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop;
using Telvevan.FibroViewLite.Desktop.Model;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// Handles a report-published event by marking the matching list row as published and, for
        /// a background exam only, showing a clickable notice with the remote report link.
        /// </summary>
        private void ExamReportPublished(ExamChange change)
        {
            #region
            // lastModel is shared with ExamAssigned, so with Plugin.AutoPublish on, an assignment
            // followed by a publish of the same ExamUID shows the publish notice only if another
            // exam came in between.
            if (lastModel == change.ExamUID && _copy.GetValue<bool>("Plugin.AutoPublish")) //保证是同一份报告
            {
                return;
            }
            lastModel = change.ExamUID;

            #region 更改列表指示
            // The row is found by the payload's own ExamUID, so when change.Exam is null the list
            // indicator stays as it was.
            if (change.Exam != null)
            {
                var item = Exams.FirstOrDefault(e => e.UID == change.Exam.ExamUID);
                if (item != null)
                {
                    item.ReportStatus = ReportStatus.HasBeenPublished;
                }
            }
            #endregion

            // A notice is shown only when the published exam is not the one currently selected;
            // OpenReport receives remoteReportUrl as its argument when the message is clicked.
            if (change.ExamUID != SelectedExam?.UID)
            {
                var remoteReportUrl = change.ReportUrl;
                var msg = Telvevan.FSConnect.Localization.Resources.Message_Publish_Report + Environment.NewLine + remoteReportUrl;
                ExecuteOnUIThread(() =>
                {
                    _messageService.ShowMessage(msg, OpenReport, 2000, 80, remoteReportUrl);
                }, DispatcherPriority.ApplicationIdle);
            }
            #endregion
        }
        /// <summary>
        /// Handles an exam assignment for an exam already in the list: it fills in the exam and
        /// patient where the event lacks them, updates the row's view model and makes it the
        /// handled exam.
        /// </summary>
        private async Task ExamAssigned(ExamChange change)
        {
            if (lastModel == change.ExamUID && _copy.GetValue<bool>("Plugin.AutoPublish")) //保证是同一份报告
            {
                return;
            }

            lastModel = change.ExamUID; // 更新GUID实体

            // 获取本地实体
            var examVm = Exams?.FirstOrDefault(ee => ee.UID == change.ExamUID);
            if (examVm == null)
            {
                return;
            }
            // The event can carry the exam itself or only its UID, and only in the second case is
            // the exam service queried.
            var exam = change.Exam;
            if (change.Exam == null)
            {
                exam = await _examService.GetById(change.ExamUID);
            }
            var patient = exam?.Patient;
            // The patient service is queried only when the event names a patient and the resolved
            // exam has no Patient attached.
            if (change.PatientId != null)
            {
                if (exam?.Patient == null)
                {
                    patient = await _patientService.GetById(change.PatientId.ToString());
                }
            }
            // 事件
            ExecuteOnUIThread((Exam e, Patient p) =>
            {
                examVm.Update(e, p);
            }, exam, patient, DispatcherPriority.ApplicationIdle);
            // This is queued after the row update at the same priority, so HandledExam points at
            // the already updated view model.
            ExecuteOnUIThread(() =>
            {
                HandledExam = Exams?.Where(e => e.UID == change.ExamUID).FirstOrDefault();
                RaisePropertyChanged("HandledExam");
            }, DispatcherPriority.ApplicationIdle);
            // Without a resolved patient, the name is LastName and FirstName joined with no
            // separator, e.g. "Doe" and "Jane" give "DoeJane".
            ShowNotification(NotificationType.Information, string.Format(Telvevan.FSConnect.Localization.Resources.Label_ExamAssigned, patient?.FullName ?? exam.LastName + exam.FirstName));
        }
        /// <summary>
        /// Applies an updated exam to its existing list row; exams not already in Exams are ignored
        /// and never added here.
        /// </summary>
        private async Task ExamUpdateArrived(Exam item)
        {
            // 取源出检查实体
            var examVm = Exams?.FirstOrDefault(ee => ee.UID == item.ExamUID);
            if (examVm == null)
            {
                return;
            }

            var patient = item.Patient;
            // The patient and its worklist link are fetched only when the update names a patient
            // but carries no Patient object.
            if (!string.IsNullOrEmpty(item.PatientId) && item.Patient == null)
            {
                patient = await _patientService.GetById(item.PatientId);

                //补全WorklistUid
                if (patient != null && item != null)
                {
                    // The worklist lookup keeps only active entries whose IsDeleted is null or
                    // false and that match both patient and exam; WorklistUid becomes null when
                    // none match.
                    var queryResult = await _worklistSvc.Query(w => w.PatientId == patient.ID && w.ExamUid == examVm.UID && w.Active == true && (w.IsDeleted == null || w.IsDeleted == false), withDetails: false);
                    item.WorklistUid = queryResult.FirstOrDefault()?.Uid;
                }
            }

            ExecuteOnUIThread((Exam exam, Patient p) =>
            {
                examVm.Update(exam, p);
                var i = Exams.IndexOf(examVm);
                // HandledExam is reassigned only when the row is below the top of the list (index
                // above zero). Clearing it first makes the reassignment a change, even when that
                // row was already handled, for a setter that skips equal values.
                if (i > 0)
                {
                    HandledExam = null;
                    HandledExam = Exams[i];
                }
            }, item, patient, DispatcherPriority.ApplicationIdle);
            ShowNotification(NotificationType.Information, string.Format(Telvevan.FSConnect.Localization.Resources.Label_ExamUpdate, patient?.FullName ?? item.LastName + item.FirstName));
        }
        /// <summary>
        /// Adds a newly arrived exam to the top of the list unless its UID is already present or
        /// its device serial number fails the license check.
        /// </summary>
        private async Task NewExamArrived(Exam item)
        {
            // 检查视图模型是否已存在.
            var examVm = Exams?.FirstOrDefault(ee => ee.UID == item.ExamUID);
            if (examVm != null)
            {
                return;
            }
            #region
            // An unlicensed or missing serial number drops the exam, and the reason from
            // CheckIfDeviceIsLicensed is shown as a message.
            if (!CheckIfDeviceIsLicensed(item.DeviceSerialNumber, _activationInfo, out string msg))
            {
                #region
                ExecuteOnUIThread((m) =>
                {
                    _messageService.ShowMessage(m, 2000, 80);
                }, msg, DispatcherPriority.ApplicationIdle);
                return;
                #endregion
            }
            #endregion
            // 关联源出检查记录.
            var patient = item.Patient;
            if (!string.IsNullOrEmpty(item.PatientId) && item.Patient == null)
            {
                // 关联Patient
                var p = await _patientService.GetById(item.PatientId);
                patient = p;
            }
          
            // All list changes run in one queued UI action, so Exams is created, inserted into and
            // announced together.
            ExecuteOnUIThread((Exam exam, Patient p) =>
            {
                if (Exams == null)
                {
                    Exams = new ObservableCollection<ExamViewModel>();
                }
                // Inserting at index 0 keeps the newest arrival first, whatever order OrderByExams
                // last applied.
                Exams.Insert(0, new ExamViewModel(_container, exam, p, false));
                base.RaisePropertyChanged("Exams");
                // These checks read the exam's own Patient and PatientId, not the patient fetched
                // above, so an exam whose patient had to be looked up is not made the handled exam
                // here.
                if (exam.Patient!=null && exam.PatientId!=null)
                {
                    HandledExam = Exams?.Where(e => e.UID == item.ExamUID).FirstOrDefault();
                }

                if (exam.Patient!=null && exam.PatientId!=null)
                {
                    // A fresh indication collection is created for the newly handled exam, and the
                    // handler is attached so later edits reach
                    // SelectedIndications_CollectionChanged.
                    SelectedIndications = new ObservableCollection<DictionaryItem>();
                    SelectedIndications.CollectionChanged -= SelectedIndications_CollectionChanged;
                    SelectedIndications.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(SelectedIndications_CollectionChanged);
                }

                // Clinical study exams are announced by study and subject, e.g. StudyCode "S01"
                // and SubjectId "007" give "[S01]-007", rather than by patient name.
                if (exam.IsClinicalStudy)
                {
                    ShowMessage(String.Format(Telvevan.FSConnect.Localization.Resources.Label_NewExamArrived, "[" + exam.StudyCode + "]-" + exam.SubjectId));
                }
                else
                {
                    ShowMessage(string.Format(Telvevan.FSConnect.Localization.Resources.Label_NewExamArrived, p?.FullName ?? exam.LastName + exam.FirstName));
                }
            }, item, patient, DispatcherPriority.ApplicationIdle);
        }
        /// <summary>
        /// Returns true only for a non-empty serial number that the activation info accepts; msg
        /// stays empty on success and holds the localized reason on failure.
        /// </summary>
        private bool CheckIfDeviceIsLicensed(string sn, ActivationInfo license, out string msg)
        {
            msg = string.Empty;

            if (string.IsNullOrEmpty(sn))
            {
                msg = Telvevan.FSConnect.Localization.Resources.Error_DeviceSNEmpty;
                return false;
            }

            // A null license counts as not licensed, so every device is rejected until activation
            // info has loaded.
            var pass = license?.IsDeviceLicensed(sn) ?? false;
            if (!pass)
            {
                msg = Telvevan.FSConnect.Localization.Resources.Error_LicenseInfoNotMatchDevice;
            }
            return pass;
        }
        /// <summary>
        /// Reading this property also sets PrevExamTime to the local time of the exam before the
        /// selected one, or null when there is none, so the view gets the tooltip value as a side
        /// effect.
        /// </summary>
        public bool HasPrev
        {
            get
            {
                #region
                if (SelectedExam == null
                || SelectedExam.ChartViewModel == null
                || SelectedExam.ChartViewModel.HistoricalExams == null)
                {
                    return false;
                }
                var hisExams = SelectedExam.ChartViewModel.HistoricalExams;
                var hExam = hisExams.FirstOrDefault(x => x.ExamUID == SelectedExam.UID);
                var index = hisExams.IndexOf(hExam);
                // The historical list is walked by position, so "previous" means the entry at
                // index - 1 in whatever order HistoricalExams holds, e.g. at index 2 the entry at
                // index 1.
                if (index > 0)
                {
                    var prevExam = hisExams.ElementAt(index - 1);
                    PrevExamTime = prevExam.Date?.ToLocalTime();
                }
                else
                {
                    PrevExamTime = null;
                }

                return index > 0;
                #endregion
            }
        }
        /// <summary>
        /// Mirrors HasPrev for the following entry and sets NextExamTime as a side effect; for the
        /// last entry of a three-item list (index 2), 2 &lt; 2 fails and the result is false.
        /// </summary>
        public bool HasNext
        {
            get
            {
                #region
                if (SelectedExam == null
                    || SelectedExam.ChartViewModel == null
                    || SelectedExam.ChartViewModel.HistoricalExams == null)
                {
                    return false;
                }
                var hisExams = SelectedExam.ChartViewModel.HistoricalExams;
                var hExam = hisExams.FirstOrDefault(x => x.ExamUID == SelectedExam.UID);
                var index = hisExams.IndexOf(hExam);
                if (index < hisExams.Count - 1)
                {
                    var nextExam = hisExams.ElementAt(index + 1);
                    NextExamTime = nextExam.Date?.ToLocalTime();
                }
                else
                {
                    NextExamTime = null;
                }
                return index < hisExams.Count - 1;
                #endregion
            }
        }
        /// <summary>
        /// Returns false whenever the selected exam or its chart view model is missing, and never
        /// null.
        /// </summary>
        public bool IsHistoricalExamChartVisable
        {
            get
            {
                return SelectedExam?.ChartViewModel?.IsHistoricalExamChartVisable == true;
            }
        }
        /// <summary>
        /// Set from the HasPrev getter rather than by navigation, so its value reflects the last
        /// time HasPrev was read.
        /// </summary>
        public DateTimeOffset? PrevExamTime
        {
            get { return _prevExamTime; }
            set
            {
                _prevExamTime = value;
                this.OnPropertyChanged("PrevExamTime");
            }
        }
        public DateTimeOffset? NextExamTime
        {
            get { return _nextExamTime; }
            set
            {
                _nextExamTime = value;
                this.OnPropertyChanged("NextExamTime");
            }
        }
        public RelayCommand<PatientScoreTempViewModel> SelectedSelectedPatientScoreCommand { get; set; }
        public RelayCommand AddScoreCommand { get; set; }
        public RelayCommand<ScoreMedicalValueModel> UnSelectedScoreCommand { get; set; }
        public RelayCommand<ScoreMedicalValueModel> SelectScoreCommand { get; set; }

        /// <summary>
        /// 上一次检查
        /// </summary>
        public RelayCommand NavigateToPrevExamCommand { get; }
        /// <summary>
        /// 下一次检查
        /// </summary>
        public RelayCommand NavigateToNextExamCommand { get; }
        public RelayCommand<ExamViewModel> AutoCreateCommentsCommand { get; set; }
        public RelayCommand<ExamViewModel> SelectExamCommand { get; set; }
        public RelayCommand<object> MultiPublishCommand { get; set; }
        public RelayCommand<object> BatchPrintCommand { get; set; }
        public RelayCommand BatchProcessCommand { get; set; }
        public RelayCommand OpenEValueAlarmViewCommand { get; private set; }
        public RelayCommand ScorePublishCommand { get; set; }
        public RelayCommand ScoreDeleteCommand { get; set; }
        public RelayCommand FSScorePublishCommand { get; set; }
        public RelayCommand RecallScoreCommand { get; set; }
        /// <summary>
        /// Manual comment creation is offered only while automatic comment creation is off.
        /// </summary>
        public bool CanCreat
        {
            get
            {
                return !EnableAutoCreatComment;
            }
        }
        /// <summary>
        /// 导航到上一次检查.
        /// </summary>
        private async void NavigateToPrevExam()
        {
            // Loads the earlier historical exam fresh from the services, rather than reusing a row
            // in Exams, and makes it the selected exam.
            if (SelectedExam == null
                || SelectedExam.ChartViewModel == null
                || SelectedExam.ChartViewModel.HistoricalExams == null)
            {
                return;
            }
            var hisExams = SelectedExam.ChartViewModel.HistoricalExams;
            var hExam = hisExams.FirstOrDefault(x => x.ExamUID == SelectedExam.UID);
            var index = hisExams.IndexOf(hExam);

            if (index > 0)
            {
                var prevExam = hisExams.ElementAt(index - 1);

                // The handled exam is cleared through its field and announced by hand, so the list
                // no longer shows a handled row after navigating in history.
                SetSelectedExam(await GetExamById(prevExam.ExamUID, prevExam.PatientID));
                _handledExam = null;
                this.OnPropertyChanged("HandledExam");
            }
        }
        /// <summary>
        /// 导航到下一次检查.
        /// </summary>
        private async void NavigateToNextExam()
        {
            // Same walk as NavigateToPrevExam one step forward; the bounds test matches HasNext,
            // so the command and the property agree on whether a step exists.
            if (SelectedExam == null
                || SelectedExam.ChartViewModel == null
                || SelectedExam.ChartViewModel.HistoricalExams == null)
            {
                return;
            }
            var hisExams = SelectedExam.ChartViewModel.HistoricalExams;
            var hExam = hisExams.FirstOrDefault(x => x.ExamUID == SelectedExam.UID);
            var index = hisExams.IndexOf(hExam);

            if (index < hisExams.Count - 1)
            {
                var nextExam = hisExams.ElementAt(index + 1);
                SetSelectedExam(await GetExamById(nextExam.ExamUID, nextExam.PatientID));
                _handledExam = null;
                this.OnPropertyChanged("HandledExam");
            }
        }

        /// <summary>
        /// Reorders the list by exam time or code, ascending or descending, and replaces Exams with
        /// a new collection instead of sorting the existing one in place.
        /// </summary>
        public void OrderByExams(OrderByExamsEnum orderByExamsEnum, bool Descending)
        {
            try
            {
                switch (orderByExamsEnum)
                {
                    case OrderByExamsEnum.Date:
                        if (Descending)
                        {
                            // Views bound to the old collection instance only see the new order if
                            // the Exams setter raises a change notification.
                            Exams = new ObservableCollection<ExamViewModel>(Exams?.OrderByDescending(e => e.ExamTime));
                        }
                        else
                        {
                            Exams = new ObservableCollection<ExamViewModel>(Exams?.OrderBy(e => e.ExamTime));
                        }
                        break;
                    case OrderByExamsEnum.Code:
                        if (Descending)
                        {
                            Exams = new ObservableCollection<ExamViewModel>(Exams?.OrderByDescending(e => e.Code));
                        }
                        else
                        {
                            Exams = new ObservableCollection<ExamViewModel>(Exams?.OrderBy(e => e.Code));
                        }
                        break;
                }
            }
            catch (Exception)
            {

                throw;
            }
        }
        /// <summary>
        /// Get an exam by id.
        /// </summary>
        private async Task<ExamViewModel> GetExamById(string examId, string patientId)
        {
            // The patient is fetched only when an ID is given; the exam is always fetched, and the
            // two calls run one after the other.
            Patient patient = null;
            if (patientId != null)
            {
                patient = await _patientService.GetById(patientId);
            }
            var exam = await _examService.GetById(examId); 
            return new ExamViewModel(_container, exam, patient);
        }

        /// <summary>
        /// Returns true only when connected and the configured Reporting.Standard.LicenseModel is
        /// PaidExam. Any failure is shown, logged and rethrown to the caller.
        /// </summary>
        private bool GetLicenseModel()
        {
            try
            {
                if (!IsConnected)
                {
                    return false;
                }
                Telvevan.Core.LicenseModeEnum licModel = Telvevan.Core.LicenseModeEnum.Unknown;
                // The async configuration read runs on the thread pool and this method waits for
                // it, so it returns a plain bool to a synchronous caller.
                Task.Run(async () =>
                {
                    licModel = await _configurationService.Get<Telvevan.Core.LicenseModeEnum>("Reporting.Standard.LicenseModel");
                }).GetAwaiter().GetResult();
                return Telvevan.Core.LicenseModeEnum.PaidExam.Equals(licModel);
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
                _log.Error(ex);
                throw;
            }
        }
        /// <summary>
        /// 加载数据
        /// </summary>
        private async void Login()
        {
            // Login first waits for the login view to close by polling the isLoginView cache flag
            // every 200 ms. After 5 seconds, or on any other error, it logs and continues with
            // loading anyway.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                try
                {
                    // 等待登录视图关闭成功
                    while (true)
                    {
                        cts.Token.ThrowIfCancellationRequested(); // 显式检查取消请求
                        if (FSCache.Get<bool>("isLoginView"))
                        {
                            await Task.Delay(200, cts.Token);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _log.Info($"等待登录视图关闭超时 5 second");
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
            }

            // 加载授权信息
            await LoadActivationInfo();

            // 触发模板同步
            _isTemplateSync = _copy.GetStringValue("ReportTemplateSetting.IsSyncButtonChecked")?.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase) ?? false;
            // Activation info is loaded before this, because the device caching and the license
            // checks on new exams read _activationInfo. The sync flag is true only for the exact
            // text "True" in any casing.
            await _reportTemplateManager.Reload(_isTemplateSync);

            // 等待同步结束
            if (_isTemplateSync)
            {
                var butTime = DateTime.Now;
                // Polls every 200 ms while the manager reports IsSynchronized and gives up after
                // about 10 seconds; the templates load afterwards either way.
                while (_reportTemplateManager.IsSynchronized)
                {
                    await Task.Delay(200);
                    if ((DateTime.Now - butTime).TotalSeconds > 10)
                    {
                        _log.Info($"等待模板同步超时 10 second");
                        break; // 设置超时时间
                    }
                }
            }
            // 加载本机模板
            if (GetLicenseModel())
            {
                //按检查付费模式
                 LoadReportTemplate(Usage.Standard, Telvevan.Core.LicenseModeEnum.PaidExam);
            }
            else
            {
                // When GetLicenseModel returns false, templates load with the defaults, Standard
                // usage and an Unknown license mode. An exception from GetLicenseModel ends Login
                // before any of the steps below.
                LoadReportTemplate();
            }
           
            // iLivTouch评分预览,按设备类型筛选
            LoadScoreReportTemple(Telvevan.Core.Data.Usage.FibroPortable);

            //是否重阅用户
            if (_userManager.CurrentUser != null && _userManager.CurrentUser.RoleCode == "CollectionDoctor")
            {
                IsCollectionDoctor = true;
            }
            else
            {
                IsCollectionDoctor = false;
            }
            _log.Info("用户登录Name:" + _userManager?.CurrentUser?.UserName + ";" + _userManager?.CurrentUser?.RoleCode + ",机构ID:" + _userManager?.CurrentUser?.InstitutionId);
            // The list is cleared before devices are loaded and the first page of 30 exams (page
            // index 0) is requested, so stale rows from a previous session are gone.
            ClearExamList();
            //加载有效设备

            await LoadDevices();
            // Passing true rebuilds the CurrentUserActivatesDevice cache even when an entry
            // already exists.
            await LoadValidDeviceAsync(true);
            //绑定远程设备，设备授权到期，移除远程登录的设备
            await BindClientDevice(_userManager.CurrentUser); 
            // 第一页数据
            await LoadExamWithPage(30, 0);
            // The unpublished-exam notice and the refresh run last, after the first page has been
            // requested.
            await NotifyNotPublishedExam();
            await OnRefresh();
        }
        /// <summary>
        /// 通知未发布检查
        /// </summary>
        /// <returns></returns>
        private async Task NotifyNotPublishedExam()
        {
            // Result.Key is the total of unpublished exams and Result.Value the scoring reports
            // among them. Nothing is shown for null or a zero total, and clicking the notice opens
            // the batch processing view.
            var result = await _examService.GetNotPublishedCount(SelectedFilter);
            if (result != null && result.Key > 0)
            {
                ExecuteOnUIThread(() =>
                {
                    var msg = String.Format("未发布提醒：共{0}条，其中评分报告（{1}条）。点击我批量发布。", result.Key, result.Value);
                    _messageService.ShowMessage(msg, () =>
                    {
                        OpenBatchProcessView();
                    }, 15000, 80);
                }, DispatcherPriority.ApplicationIdle);
            }
        }
        /// <summary>
        /// 根据管理属性指定设备并设置本地缓存
        /// </summary>
        /// <returns></returns>
        private async Task LoadValidDeviceAsync(bool isReload = false)
        {
            try
            {
                if (_userManager.CurrentUser == null)
                {
                    return;
                }
                 
                // The cache is rebuilt only when absent or on reload; if any input below is empty,
                // the earlier cached value, if any, stays in place.
                if (!FSCache.Contains("CurrentUserActivatesDevice") || isReload)
                {
                    var devices = await _devicePropertyService.GetDevicesByValue("BindInstitutionID", _userManager.CurrentUser.InstitutionId);
                    var ds = await _deviceService.GetActivated();
                    var licensedDevices = _activationInfo?.License?.VelmeTecDevices;
                    // All three inputs are required: devices bound to the user's institution,
                    // activated devices, and a non-empty licensed device string.
                    if (devices?.Any() == true && ds != null && ds.Any() && !string.IsNullOrEmpty(licensedDevices))
                    {
                        // Matching is by text containment. For licensed "A1,B2" and bound devices
                        // "A1" and "C3", sns is "A1", and an activated device is kept when its
                        // serial number occurs anywhere in the joined string.
                        var sns = devices.Where((x) => licensedDevices.Contains(x));
                        var sn = string.Join(",", sns);
                        var d = ds?.Where((p) => sn.Contains(p.SerialNumber));
                        FSCache.Set("CurrentUserActivatesDevice", d);
                    }
                     
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Raises a change only through SetProperty, which receives the backing field by reference.
        /// </summary>
        public int CurrentPage
        {
            get { return currentPage; }
            set
            {
                SetProperty(ref currentPage, value);
            }
        }
        public bool IsCollectionDoctor { get; set; }
        /// <summary>
        /// Fills Templates on a thread-pool work item and returns at once. Only templates whose
        /// Usage equals the requested usage and whose trimmed name matches a known ReportTemplates
        /// key are added.
        /// </summary>
        private void LoadReportTemplate(Usage usage = Usage.Standard, LicenseModeEnum licenseModelEnum = LicenseModeEnum.Unknown)
        {
            _log.Info($"设置模板");
            // The isTemplateSync cache flag is set before GetAll is called, so the template
            // manager can see whether this load follows a sync.
            ThreadPool.QueueUserWorkItem(async (s) =>
               {
                   // 通知缓存 IReportTemplateManager.GetAll()
                   FSCache.Set("isTemplateSync", _isTemplateSync);
                   var data = await _reportTemplateManager.GetAll();


                   // For each matched template, Switcher is reset and refilled from
                   // SelectedFilter's unbound and manual-order flags and its report status (None
                   // when unset), then the key is added to Templates on the UI thread.
                   async Task AddDataByLicenseModel(string key, LicenseModeEnum licenseModeEnum)
                   {
                       Switcher.Reset();
                       bool hasReportUnboundFilter = false;
                       bool hasReportManualOrderFilter = false;
                       ReportStatus reportStatus = ReportStatus.None;
                       hasReportUnboundFilter = SelectedFilter.hasReportUnboundFilter;
                       hasReportManualOrderFilter = SelectedFilter.hasReportManualOrderFilter;
                       reportStatus = SelectedFilter.ReportStatus ?? ReportStatus.None;
                       Switcher.ReportUnboundFilter = hasReportUnboundFilter;
                       Switcher.ReportManualFilter = hasReportManualOrderFilter;
                       Switcher.ReportStatus = reportStatus;
                       ExecuteOnUIThread((x) =>
                       {
                           Templates.Add(x);
                       }, key);
                   }

                   // Templates are added in the order GetAll returns them, one UI call per match.
                   foreach (var dataTmp in data)
                   {
                       // Usage is compared as its integer value, so a template stored with another
                       // usage is skipped before its name is looked at.
                       if (dataTmp.Value.Usage != (int)usage)
                           continue;

                       if (!string.IsNullOrEmpty(dataTmp.Value.Name))
                       {
                           // Names are trimmed before matching, so surrounding spaces in stored
                           // names do not stop a match.
                           switch (dataTmp.Value.Name.Trim())
                           {
                               case ViewModel.ReportTemplates.D0CT01EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0CT01EN, LicenseModeEnum.PaidExam);
                                   break;
                               case ViewModel.ReportTemplates.D0CT011EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0CT011EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0ST0131EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0ST0131EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0CT02EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0CT02EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0ST011EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0ST011EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0ST022EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0ST022EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0ST031EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0ST031EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0CT031EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0CT031EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0ST041EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0ST041EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0CT041EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0CT041EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0CT051EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0CT051EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0BT011EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0BT011EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.D0CT06EN:  //AP
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0CT06EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               // Templates with this name match but are never added to Templates.
                               case ViewModel.ReportTemplates.D0ST02EN2: //FP legacy
                                   break;
                               case ViewModel.ReportTemplates.F0ST101CN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.F0ST101CN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.F0CT101CN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.F0CT101CN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.F0CT102CN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.F0CT102CN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.F0CT103CN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.F0CT103CN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.F0BT101EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.F0BT101EN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.F0CT104CN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.F0CT104CN, LicenseModeEnum.PaidCapacity);
                                   break;
                               case ViewModel.ReportTemplates.F0CT105CN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.F0CT105CN, LicenseModeEnum.Unmetered);
                                   break;
                               case ViewModel.ReportTemplates.D0ST051EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0ST051EN, LicenseModeEnum.Unmetered);
                                   break;
                               case ViewModel.ReportTemplates.D0ST061EN:
                                   await AddDataByLicenseModel(ViewModel.ReportTemplates.D0ST061EN, LicenseModeEnum.Unmetered);
                                   break;
                           }
                       }
                   }
               });
        }

        /// <summary>
        /// Queries one page of exams for the selected devices with the current filter, sort and
        /// publish state. It returns null when no device is selected, the filter is null, the page
        /// is empty or the query throws.
        /// </summary>
        public async Task<IEnumerable<ExamViewModel>> LoadExamWithPage(int pageSize, int pageIndex)
        {
            try
            {
                // IsBusy stays true for the whole query and is reset in finally on every exit
                // path, including the early returns.
                IsBusy = true;
                string ds = String.Empty;
                RaisePropertyChanged("SelectedDevices");
                IEnumerable<string> devices = SelectedDevices.Select(d =>
                 {
                     return d;
                 });
                await Task.Delay(10);
                StringBuilder builder = new StringBuilder();
                if (devices.Any())
                {
                    // Null device entries are skipped, so a selection of only nulls yields an
                    // empty string and the query is not run.
                    foreach (var i in devices.Where(i => i != null))
                    {
                        // Each entry is cut at its first '(' and trimmed, e.g. "SN123 (Room 2)"
                        // becomes "SN123".
                        builder.Append(i.Split('(')[0]?.Trim());
                        builder.Append(",");
                    }
                    // Removes the trailing comma, so "SN1,SN2," becomes "SN1,SN2".
                    if (builder.Length > 1)
                    {
                        builder.Remove(builder.Length - 1, 1);
                    }
                }

                ds = builder.ToString();

                // The device string is passed to the exam query as a comma-separated list of
                // serial numbers.
                if (!string.IsNullOrEmpty(ds))
                {
                    if (SelectedFilter == null)
                    {
                        return null;
                    }
                    // The list's UI state is copied onto SelectedFilter before each query;
                    // OrderField gets the enum member's name, e.g. Date gives "Date".
                    SelectedFilter.PublishStatus = PublishStatus;
                    SelectedFilter.OrderField = Enum.GetName(typeof(OrderByExamsEnum), selectedOrderExamEnum);
                    SelectedFilter.IsDesc = IsDesc;
                    SelectedFilter.hasReportManualOrderFilter = hasReportManualOrderFilter;
                    SelectedFilter.hasReportUnboundFilter = hasReportUnboundFilter;
 
                    // The fourth argument is passed as false, and pageSize and pageIndex are
                    // forwarded unchanged, e.g. 30 and 0 from Login for the first page.
                    var result = await _examService.QueryExamWithScollerValueV2(SelectedFilter, pageSize, pageIndex, false, ds);
                    if (result?.ItemsCount > 0)
                    {
                        // The projection is deferred, so each enumeration of the result creates
                        // new ExamViewModel instances. Callers that keep the rows should
                        // materialize it once.
                        return result.Data.Select(e => new ExamViewModel(_container, e, e.Patient));
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowMessage(ex.Message);
                return null;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Read-only view of the isLoading field; it raises no change notification of its own.
        /// </summary>
        public bool IsLoading => this.isLoading;
    }
}
