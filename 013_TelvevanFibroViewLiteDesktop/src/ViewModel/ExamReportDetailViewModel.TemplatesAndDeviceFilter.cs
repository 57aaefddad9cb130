/*
 * Part of the exam report detail view model that chooses report and score report templates and
 * filters the exam list by device and publish status. Template lists are built on a thread pool
 * thread from the template manager, narrowed by usage, license mode and the two indication
 * settings, and the chosen file name is stored under a configuration key picked by the same
 * checks. Devices come either from devices bound to the user's institution or from all devices.
 * Later changes to the selected devices are saved as user settings and trigger a reload of the
 * first page of exams. The filter conditions map a picked item onto PublishStatus and onto two
 * flags for unbound and manual order reports.
 */
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.Core.MessageEvent;
using Telvevan.Core.Presentation;
using Telvevan.Core.SystemInfo;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop;
using Telvevan.FibroViewLite.Desktop.Model;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FSConnect.Localization;
using log4net;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Text;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using Telvevan.FibroViewLite.Connectivity;
using Telerik.Windows.Data;
using Telerik.Windows.Controls.GridView;
using IdentityModel.Client;
using System.Net.Http;
using System.Runtime.ExceptionServices;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        public RelayCommand<ScoreIllustrateViewModel> SelectedScoreIllustrateCommand { get; set; }
        public RelayCommand<ScoreIllustrateViewModel> UnSelectedScoreIllustrateCommand { get; set; }

        public ObservableCollection<PatientScoreTempViewModel> PatientScores
        {
            get
            {
                return patientScores;
            }
            set
            {
                SetProperty(ref patientScores, value);
            }
        }

        /// <summary>
        /// Visible as soon as any one of Age, DM or Gender is set on the selected score; with no
        /// selection the null-conditional checks all yield null, so the border collapses.
        /// </summary>
        public Visibility BorderVisibility
        {
            get
            {
                if (SelectedPatientScorce?.Age != null || SelectedPatientScorce?.DM != null || SelectedPatientScorce?.Gender != null)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public PatientScoreTempViewModel SelectedPatientScorce
        {
            get { return selectedPatientScorce; }
            set
            {
                RaisePropertyChanged("BorderVisibility");

                SetProperty(ref selectedPatientScorce, value);

                // The score report source is rebuilt only for a non-null selection whose
                // ReportStatus is not Received; received scores keep their current source.
                if (SelectedPatientScorce != null)
                {
                    if (SelectedPatientScorce?.ReportStatus != ReportStatus.Received)
                    {
                        SetScoreReportSource(SelectedPatientScorce);
                    }
                }
                // Runs on every assignment, null included, with the default ScoreReport usage; the
                // list itself is filled later on a thread pool thread.
                LoadScoreReportTemple();
               
                // Depends only on the selected exam, so the message appears whenever that exam has
                // no WorklistUid, whichever score was picked; 2000 and 80 go straight to the
                // message service.
                if (string.IsNullOrEmpty(SelectedExam?.WorklistUid))
                {
                    _messageService.ShowMessage("此报告未绑定检查预约申请单", 2000, 80);
                }
                // Only non-null selections are remembered, so clearing the selection leaves
                // lastSelectedPatientScorce on the previous score.
                if (value != null)
                {
                    lastSelectedPatientScorce = value;
                }
            }
        }

        public SelectedMedic SelectedMedic
        {
            get { return selectedMedic; }
            set
            {
                SetProperty(ref selectedMedic, value);
            }
        }

        public ScoreMedicalModel SelectedScoreMedical
        {
            get { return selectedScoreMedical; }
            set
            {
                SetProperty(ref selectedScoreMedical, value);
            }
        }
        public ObservableCollection<ScoreMedicalModel> ScoreMedicalIndexIllustrates
        {
            get { return scoreMedicalIndexIllustrates; }
            set
            {
                SetProperty(ref scoreMedicalIndexIllustrates, value);
            }
        }

        public List<ScoreMedicalModel> TempScores
        {
            get { return tempScores; }
            set
            {
                SetProperty(ref tempScores, value);
            }
        }

        public bool IsAnonymous
        {
            get { return _isAnonymous; }
            set
            {
                // OnRefresh runs only on a real change; assigning the current value again does
                // nothing.
                if (_isAnonymous != value)
                {
                    _isAnonymous = value;
                    OnRefresh();
                }
            }
        }

        /// <summary>
        /// Settings-backed flag read and written by key through GetValue and SetValue; together
        /// with IsEnableIndicationReport it decides which template keys and which template type are
        /// used below.
        /// </summary>
        public bool IsEnableNewIndicationValue
        {
            get { return GetValue<bool>("OtherSetting.IsEnableNewIndicationValue"); }
            set
            {
                SetValue("OtherSetting.IsEnableNewIndicationValue", value);
                this.RaisePropertyChanged(nameof(IsEnableNewIndicationValue));
            }
        }

        public bool IsEnableIndicationReport
        {
            get { return GetValue<bool>("Plugin.IsEnableIndicationReport"); }
            set
            {
                SetValue("Plugin.IsEnableIndicationReport", value);
                this.RaisePropertyChanged(nameof(IsEnableIndicationReport));
            }
        }
        public bool EnableQuickBOXWorklist
        {
            get { return GetValue<bool>("OtherSetting.EnableQuickBOXWorklist"); }
            set
            {
                SetValue("OtherSetting.EnableQuickBOXWorklist", value);
                this.RaisePropertyChanged(nameof(EnableQuickBOXWorklist));
            }
        }

        /// <summary>
        /// Stored under its settings key like the flags above, but notifies through
        /// OnPropertyChanged rather than RaisePropertyChanged.
        /// </summary>
        public string BatchExamFileName
        {
            get { return GetValue<string>("OtherSetting.BatchExamFileName"); }
            set
            {
                SetValue("OtherSetting.BatchExamFileName", value);
                OnPropertyChanged("BatchExamFileName");
            }
        }

        public bool EnableAutoCreatComment
        {
            get { return GetValue<bool>("EnableAutoCreatComment"); }
            set
            {
                SetValue("EnableAutoCreatComment", value);
                OnPropertyChanged("EnableAutoCreatComment");
            }
        }

        /// <summary>
        /// Builds ScoreReportTemples on a thread pool thread, so the collection is assigned off the
        /// UI thread and callers return before it is filled.
        /// </summary>
        public void LoadScoreReportTemple(Usage usage = Usage.ScoreReport)
        {
            _log.Info("设置模板");
            ThreadPool.QueueUserWorkItem(o =>
            {
                // Templates are sorted by language with the settings comparer and then by display
                // name, and kept only if Usage has the requested flag. SelectionName is written
                // onto each template itself; a template with a language gets the language
                // description in brackets before its display name, e.g. "[ desc ] A", otherwise
                // just the display name. The query is deferred, so these writes happen when the
                // collection below enumerates it.
                var scoreReports = _reportTemplateManager
                    .GetReportTemplates()
                    .OrderBy(x => x.Language, new SettingViewModel.TemplateLanguageComparer()) // 先按语言排序
                    .ThenBy(x => x.DisplayName) // 再按显示名排序
                    .Where(x => x.Usage != null && ((Usage)x.Usage).HasFlag(usage))
                    .Select(x =>
                    {
                        if (!string.IsNullOrEmpty(x.Language))
                        {
                            string langDes = _enumHelper.GetEnumDescription(_langManager.GetLanguage(x.Language));
                            x.SelectionName = "[ " + langDes + " ] " + x.DisplayName;
                        }
                        else
                        {
                            x.SelectionName = x.DisplayName;
                        }
                        return x;
                    });
                // In local license mode only templates whose LicenseModel includes Local are kept;
                // otherwise those are dropped. A template flagged Local plus another mode is
                // therefore shown only in local mode.
                if (GetLicenseModel())
                {
                    scoreReports = scoreReports.Where(x => x.LicenseModel.HasFlag(LicenseModeEnum.Local));
                }
                else
                {
                    scoreReports = scoreReports.Where(x => !x.LicenseModel.HasFlag(LicenseModeEnum.Local));
                }

                // With both indication settings on, only ST templates are listed; otherwise every
                // type except ST, so the two lists never share a template.
                if (IsEnableIndicationReport && IsEnableNewIndicationValue)
                {
                    ScoreReportTemples = new ObservableCollection<ReportTemplateModel>(scoreReports.Where(t => t.ReportOtherType == ReportOtherType.ST));
                }
                else
                {
                    ScoreReportTemples = new ObservableCollection<ReportTemplateModel>(scoreReports.Where(t => t.ReportOtherType != ReportOtherType.ST));
                }

                // If the stored template file is not among the listed files, the first listed one
                // is chosen and the setter persists it; an empty list leaves the stored value
                // untouched.
                if (ScoreReportTemples?.Any() == true)
                {
                    if (!ScoreReportTemples.Any(x => x.File == ScoreReportTemple))
                    {
                        ScoreReportTemple = ScoreReportTemples.First().File;
                    }
                }

                // Notifies even when nothing was assigned, so bindings re-read the getter, which
                // loads the value from configuration.
                RaisePropertyChanged(nameof(ScoreReportTemple));
            });
        }
        /// <summary>
        /// Reloads both template lists when the template manager changes; usage is Spleen only for
        /// a selected spleen exam, Liver otherwise or with no exam, and the license mode is Local
        /// or Self by GetLicenseModel.
        /// </summary>
        private void ReportTemplateManager_Changed(object sender, EventArgs e)
        {
            if (GetLicenseModel())
            {
                LoadReportTemplate(SelectedExam?.IsSpleenExam ?? false ? Usage.Spleen : Usage.Liver, LicenseModeEnum.Local);
            }
            else
            {
                LoadReportTemplate(SelectedExam?.IsSpleenExam ?? false ? Usage.Spleen : Usage.Liver, LicenseModeEnum.Self);
            }
            LoadScoreReportTemple();
        }

        public ObservableCollection<ReportTemplateModel> ReportTemplates
        {
            get { return _reportTemplates; }
            set
            {
                if (_reportTemplates != value)
                {
                    _reportTemplates = value;
                    OnPropertyChanged("ReportTemplates");
                }
            }
        }
        /// <summary>
        /// 获取报告模板
        /// </summary>
        private string GetReportTemplate()
        {
            // Key precedence: a spleen exam comes first and falls back to the ReportTemplate key
            // when the spleen key is null; then license mode selects PublicWelfareReportTemplate;
            // then both indication settings select NewIndicationReport; otherwise ReportTemplate.
            // With no exam the spleen check is skipped, and a spleen exam ignores license mode and
            // indication settings.
            return SelectedExam != null
                ? (SelectedExam.IsSpleenExam // 是脾脏检查
                    ? _configuration.GetValue<string>("ReportTemplateSpleen") ?? _configuration.GetValue<string>("ReportTemplate")
                    : GetLicenseModel()
                        ? _configuration.GetValue<string>("PublicWelfareReportTemplate")
                        : (IsEnableNewIndicationValue && IsEnableIndicationReport)
                            ? _configuration.GetValue<string>("NewIndicationReport")
                            : _configuration.GetValue<string>("ReportTemplate")
                ) : (GetLicenseModel()
                    ? _configuration.GetValue<string>("PublicWelfareReportTemplate")
                    : (IsEnableNewIndicationValue && IsEnableIndicationReport)
                        ? _configuration.GetValue<string>("NewIndicationReport")
                        : _configuration.GetValue<string>("ReportTemplate"));
        }

        /// <summary>
        /// Writes to the key GetReportTemplate would read, but without the spleen fallback, and
        /// through _copy, which is then applied to the configuration and saved.
        /// </summary>
        private void SetReportTemplate(string value)
        {
            if (SelectedExam?.IsSpleenExam ?? false)
            {
                _copy.SetValue("ReportTemplateSpleen", value);
            }
            else
            {
                if (GetLicenseModel())
                {
                    _copy.SetValue("PublicWelfareReportTemplate", value);
                }
                else if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                {
                    _copy.SetValue("NewIndicationReport", value);
                }
                else
                {
                    _copy.SetValue("ReportTemplate", value);
                }
            }
            _configuration.ApplyChanges(_copy);
            _configuration.Save();
            if (SelectedExam != null)
            {
                // The report source is rebuilt only when an exam is selected, so the new template
                // shows at once.
                SetReportSource(SelectedExam);
            }
        }

        public void OnSelectedSource(Object sender, SelectionChangedEventArgs e)
        {
            // Reading ScoreReportTemple also refreshes its backing field from configuration before
            // the source is rebuilt for the current selection.
            var src = ScoreReportTemple;
            SetScoreReportSource(SelectedPatientScorce);
        }

        public string ScoreReportTemple
        {
            // Each read reloads the backing field from configuration, so the field holds what the
            // stored key says, not simply the last value assigned. Key order is license mode, then
            // both indication settings, then the default score template key.
            get
            {
                if (GetLicenseModel())
                {
                    scoreReportTemple = _configuration.GetValue<string>("ScorePublicWelfareReportTemplate");
                }
                else if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                {
                    scoreReportTemple = _configuration.GetValue<string>("NewIndicationScoreReport");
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
                // With a score selected, the key order matches the getter; with no selection the
                // license mode check is skipped, so the value goes to the indication key or the
                // default key. A null value writes no key.
                if (SelectedPatientScorce != null && value != null)
                {
                    if (GetLicenseModel())
                    {
                        _configuration.SetValue("ScorePublicWelfareReportTemplate", value);
                    }
                    else if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                    {
                        _configuration.SetValue("NewIndicationScoreReport", value);
                    }
                    else
                    {
                        _configuration.SetValue("ScoreReportTemplate", value);
                    }

                }
                else
                {
                    if (value != null)
                    {
                        if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                        {
                            _configuration.SetValue("NewIndicationScoreReport", value);
                        }
                        else
                        {
                            _configuration.SetValue("ScoreReportTemplate", value);
                        }
                    }
                }

                // Saving and rebuilding happen even when nothing was written, and the rebuild may
                // receive a null selection.
                _configuration.Save();
                SetScoreReportSource(SelectedPatientScorce);
            }
        }

        #region 筛选
        public ObservableCollection<ReportTemplateModel> ScoreReportTemples
        {
            get
            {
                return scoreReportTemples;
            }
            set
            {
                SetProperty(ref scoreReportTemples, value);
            }
        }

        public bool IsDeviceFilterVisible
        {
            // Shown only for more than one device; a null list gives null, which compares as
            // false.
            get { return Devices?.Count > 1; }
        }
        public ObservableCollection<string> SelectedDevices
        {
            get { return selectedDevices; }
            set
            {
                // A new collection is taken only while the current one is null or empty; otherwise
                // the assignment is ignored, though the change is still announced. Later loads
                // therefore keep an already populated selection.
                if (selectedDevices == null || !selectedDevices.Any())
                {
                    selectedDevices = value;
                }
                RaisePropertyChanged(nameof(SelectedDevices));
            }
        }

        public ObservableCollection<string> Devices
        {
            get { return devices; }
            set
            {
                devices = value;
                RaisePropertyChanged(nameof(Devices));
                // IsDeviceFilterVisible is derived from Devices, so it is notified with it.
                RaisePropertyChanged(nameof(IsDeviceFilterVisible));
            }
        }

        /// <summary>
        /// A new list is built on every read, so items from an earlier read are separate objects.
        /// </summary>
        public IEnumerable<SelectItemBase> ReportFilterConditions => InitialReportFilterConditions();
        private IEnumerable<SelectItemBase> InitialReportFilterConditions()
        {
            // IDs are positions in the enum list, not enum values; e.g. three members get IDs 0, 1
            // and 2, and the two extra entries added next get 3 and 4.
            var results = Telerik.Windows.Data.EnumDataSource
            .FromType<PublishStatusEnums>()
            .ToList()
            .Select((x, index) => new SelectItemBase { ID = index, DisplayName = x.DisplayName, IsSelected = false })
            .ToList();

            results.Add(new SelectItemBase { ID = results.Count, DisplayName = "全部(未绑定)", IsSelected = false });
            results.Add(new SelectItemBase { ID = results.Count, DisplayName = "全部(手工单)", IsSelected = false });
            return results;
        }
        public SelectItemBase SelectedReportFilterCondition
        {
            get
            {
                return selectedReportFilterCondition;
            }
            set
            {
                // A null value changes nothing and keeps both flags. Otherwise both flags are
                // cleared, then the two extra entries, matched by their display text, set
                // PublishStatus to 0 and raise one flag each. Any other item sets PublishStatus to
                // its ID only when that ID is a defined enum value, and leaves it unchanged if
                // not.
                SetProperty(ref selectedReportFilterCondition, value);
                if (value != null)
                {
                    if (value.ID >= 0)
                    {
                        hasReportUnboundFilter = false;
                        hasReportManualOrderFilter = false;
                        if (value.DisplayName == "全部(未绑定)")
                        {
                            this.PublishStatus = 0;
                            hasReportUnboundFilter = true;
                        }
                        else if (value.DisplayName == "全部(手工单)")
                        {
                            this.PublishStatus = 0;
                            hasReportManualOrderFilter = true;
                        }
                        else if (Enum.IsDefined(typeof(PublishStatusEnums), value.ID))
                        {
                            this.PublishStatus = value.ID;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Built on the first read and reused afterwards.
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailablePublishStatus => _availablePublishStatus ?? (_availablePublishStatus = EnumDataSource.FromType<PublishStatusEnums>());

        public PublishStatusEnums SelectPublishStatus
        {
            get
            {
                return _selectPublishStatus;
            }
            set
            {
                _selectPublishStatus = value;
                // PublishStatus follows this setter as an int; setting PublishStatus directly does
                // not update SelectPublishStatus.
                PublishStatus = (int)_selectPublishStatus;
                OnPropertyChanged("SelectPublishStatus");
            }
        }

        public int PublishStatus
        {
            get
            {
                return _publishStatus;
            }
            set
            {
                _publishStatus = value;
                // Notifies on every assignment, even when the value is unchanged.
                RaisePropertyChanged(nameof(PublishStatus));
            }
        }
        public bool IsDesc
        {
            get { return _isDesc; }
            set
            {
                _isDesc = value;
                OnPropertyChanged("IsDesc");
            }
        }

        public string FilterDevices
        {
            get
            {
                return _filterDevices;
            }
            set
            {
                // Holds the comma-joined selected devices; notifies only on a real change.
                if (value != _filterDevices)
                {
                    _filterDevices = value;
                    RaisePropertyChanged(nameof(FilterDevices));
                }
            }
        }
        #endregion

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // The filter list is built synchronously, while comments and then dictionary items
            // load one after the other in a task that is not awaited, so isLoading is set before
            // they finish.
            BuildFilterList();
            Task.Run(async () =>
            {
                await LoadCommentsAsync();
                await LoadDictItemsAsync();
            });
            isLoading = true;
        }
        protected override void OnActiveChanged(bool isActive)
        {
            base.OnActiveChanged(isActive);
        }     
        private void SetFilterDevices(IEnumerable<string> devices)
        {
            try
            {
                // Null or empty input clears the filter; otherwise names are joined with commas
                // and the trailing comma is trimmed, e.g. A and B give "A,B".
                if (devices == null || (devices != null && devices.Count() == 0))
                {
                    FilterDevices = null;
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (string device in devices)
                    {
                        sb.Append(device);
                        sb.Append(",");
                    }
                    FilterDevices = sb.ToString().TrimEnd(',');
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // Failures are logged and shown on the UI thread at ApplicationIdle priority
                // rather than rethrown.
                ExecuteOnUIThread(() =>
                {
                    _messageService.ShowMessage(ex.Message, 2000, 80);
                }, DispatcherPriority.ApplicationIdle);
            }
        }
        /// <summary>
        /// Returns quietly when there is no device service or no current user.
        /// </summary>
        private async Task LoadDevices()
        {
            if (_deviceService == null)
            {
                return;
            }
            var currentUser =  _userManager.CurrentUser;
            if (currentUser is null)
            {
                return;
            }
            if (!String.IsNullOrEmpty(currentUser.InstitutionId))
            {
                // For a user with an institution, devices bound through the BindInstitutionID
                // property are narrowed to those found in the TargetDevices setting, a substring
                // match on that string; e.g. "SN1,SN2" keeps SN1. If none match, all bound devices
                // are used.
                var allDevices = await _devicePropertyService.GetDevicesByValue("BindInstitutionID", currentUser.InstitutionId);
                if (allDevices != null && allDevices.Any())
                {
                    string targetDevices = _copy.GetStringValue("TargetDevices");
                    var filteredDevices = allDevices.Where(p => targetDevices.Contains(p));
                    if (filteredDevices != null && filteredDevices.Any())
                    {
                        Devices = new ObservableCollection<string>(filteredDevices);
                    }
                    else
                    {
                        Devices = new ObservableCollection<string>(allDevices);
                    }
                    SelectedDevices = new ObservableCollection<string>(Devices);
                }
            }
            else
            {
                // Without an institution, every device's serial number is listed.
                var allDevice = await _deviceService.GetAll();
                if (allDevice != null && allDevice.Any())
                {
                    Devices = new ObservableCollection<string>(allDevice.Select(d => d.SerialNumber));
                    SelectedDevices = new ObservableCollection<string>(Devices);
                }
            }
            if (SelectedDevices != null)
            {
                // Removing before adding keeps the handler from being attached twice when devices
                // are loaded again.
                SelectedDevices.CollectionChanged -= this.SelectedDevices_CollectionChanged;
                SelectedDevices.CollectionChanged += this.SelectedDevices_CollectionChanged;
            }
            // Computed from whatever SelectedDevices now holds, which may be null or an earlier
            // selection kept by its setter.
            SetFilterDevices(SelectedDevices);
        }

        /// <summary>
        /// Differing counts, including one list null and the other not, mean a change; both null
        /// means none. Otherwise every entry of the first list needs an entry with the same
        /// UserSelectedDevices in the second; e.g. [A, B] against [B, C] reports a change because A
        /// is missing.
        /// </summary>
        bool HasChangedDeviceSelection(List<UserSetting> tempSetting, List<UserSetting> userSettings)
        {
            if (tempSetting?.Count != userSettings?.Count)
                return true;

            if (tempSetting == null)
                return false;

            foreach (var t in tempSetting)
            {
                if (!userSettings.Any(u => u.UserSelectedDevices == t.UserSelectedDevices))
                    return true;
            }

            return false;
        }

        public List<UserSetting> UserSettings
        {
            // Kept in settings under the UserSetting key.
            get { return GetValue<List<UserSetting>>("UserSetting"); }
            set
            {
                SetValue("UserSetting", value);
                RaisePropertyChanged(nameof(UserSettings));
            }
        }

        private void SelectedDevices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // IsBusy is cleared in finally right after the reload is scheduled, not after it
                // completes.
                IsBusy = true;
                RaisePropertyChanged(nameof(SelectedDevices));
                SetFilterDevices(this.SelectedDevices);
                // Save
                var us = new List<UserSetting>();

                // One setting per non-empty device, each tagged with the current user, replaces
                // the stored list; the copy is applied and saved only when the sender is a string
                // sequence.
                if (sender is IEnumerable<string> devices)
                {
                    foreach (var d in devices)
                    {
                        if (!String.IsNullOrEmpty(d))
                            us.Add(new UserSetting { User = _userManager.CurrentUser, UserSelectedDevices = d });
                    }

                    UserSettings = new List<UserSetting>(us);
                    _configuration.ApplyChanges(_copy);
                    _configuration.Save();
                }


                // Add and Remove reload the first page, 30 exams from offset 0, on a thread pool
                // thread and replace Exams on the UI thread; Reset only clears Exams. Move and
                // Replace neither reload nor clear.
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add ||
                    e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                {
                    Task.Run(async () =>
                    {
                        IEnumerable<ExamViewModel> evm = await this.LoadExamWithPage(30, 0);
                        ExecuteOnUIThread(() =>
                        {
                            if (evm != null)
                            {
                                Exams = new ObservableCollection<ExamViewModel>(evm);
                                if (Exams.Count > 0)
                                {
                                    ShowMessage($"加载{Exams.Count}个报告");
                                }
                            }
                        }, DispatcherPriority.ApplicationIdle);
                    });
                }
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                {
                    Exams?.Clear();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and not rethrown.
                this.ShowMessage(ex.Message);
            }
            finally
            {
                this.IsBusy = false;
            }
        }
        /// <summary>
        /// 加载服务器激活信息
        /// </summary>
        private async Task LoadActivationInfo()
        {
            // Fetches the activation info from the server again on every call and stores it in
            // _activationInfo.
            _activationInfo = await _serviceManager.GetActivationInfoAsync();
        }
    
        private void SetMainViewActive()
        {
            // Sends the SetActive message through the message event.
            _messageEvent.Send(new MessageEventModel() { Data = "SetActive" });
        }

        /// <summary>
        /// 自动生成报告
        /// </summary>
        private void ExecuteScoreReport()
        {
            // Only adds a score when EnableAutoCreateScoreReport is on.
            if (EnableAutoCreateScoreReport)
            {
                AddScore();
            }
        }
        private void CanPublshReport(Exam exam)
        {
            // Null exams are ignored; others are wrapped in a new ExamViewModel and queued on
            // cqExamViewModel.
            if (exam == null) return;
            var vm = new ExamViewModel(_container, exam);
            cqExamViewModel.Enqueue(vm);
        }
    }
}
