/*
 * Backs the modal window that creates or edits a scheduled task. When the payload arrives it loads
 * report templates, activated device names and activated channels, then either keeps a blank
 * TaskEditInfo or copies an existing task's fields into the selection properties. Save asks the
 * service whether the task ID already exists to choose between update and add. It writes the
 * selections back onto TaskEditInfo, converts StartTime to UTC, and copies the chosen template
 * into the workspace template folder unless templates are synchronized, then closes the window on
 * success. Changing the action data type refilters the offered templates by usage.
 */
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Windows.Data;
using System;
using System.Windows;
using System.Net.Http;
using System.IO;
using Telvevan.Core;
using System.Windows.Threading;
using Jint;
using Telvevan.FibroViewLite.Connectivity.View;
using Telerik.Windows.Controls;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class TaskEditViewModel : PopupViewModel
    {
        private readonly IReportTemplateApiClient _reportTemplateService;
        /// <summary>
        /// True when templates come from the report template API instead of configuration;
        /// CopyReportTemplate then only combines the stored path with the template root.
        /// </summary>
        private bool isTemplateSynchronization;
        private TaskEditInfo _taskEditInfo;
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// Full template list from GetTemplates; ReportTemplateModels holds the subset that
        /// FilterTemplates keeps for the current action type.
        /// </summary>
        private IList<ReportTemplateModel> _templates;

        /// <summary>
        /// Configuration key whose value is read as the local list of report templates when
        /// synchronization is off.
        /// </summary>
        private const string ConfigKey = "ReportTemplatesSource";
        private ObservableCollection<string> devices;
        /// <summary>
        /// Starts non-null so the SelectedDevices setter always has a collection to clear when
        /// given null.
        /// </summary>
        private ObservableCollection<string> selectedDevices = new ObservableCollection<string>();
        private IEnumerable<EnumMemberViewModel> _availablePublishStatus;
        private ObservableCollection<ReportTemplateModel> reportTemplateModels;
        private ReportTemplateModel selectedTemplateModel;
        private IEnumerable<EnumMemberViewModel> _actionDataType;
        private ActionDataType selectedActionDataType;
        public PublishStatusEnums _selectPublishStatus;
        private readonly IConnectivityService _connectivityService;
        private ObservableCollection<ChannelInstance> _channels;
        private ChannelInstance _selectedChannel;
        private readonly ITaskWizardServiceProxy _taskWizardService;
        private readonly IConfiguration _configService;
        private readonly IClientWorkspace _workSpaceService;
        public TaskEditViewModel(IServiceContainer scope) : base(scope)
        {
            _deviceService = scope.Resolve<IDeviceService>();
            _connectivityService = scope.Resolve<IConnectivityService>();
            _taskWizardService = scope.Resolve<ITaskWizardServiceProxy>();
            _configService = scope.Resolve<IConfiguration>();
            _workSpaceService = scope.Resolve<IClientWorkspace>();
            _reportTemplateService = scope.Resolve<IReportTemplateApiClient>();

            Devices = new ObservableCollection<string>();
            SelectedDevices = new ObservableCollection<string>();
            SaveCommand = new RelayCommand(Save);
        }



        /// <summary>
        /// Only calls the base; loading happens in OnSetpayload once the window's payload is known.
        /// </summary>
        protected override async void OnViewLoaded()
        {
            base.OnViewLoaded();
        }

        /// <summary>
        /// 获取基础数据
        /// </summary>
        private async Task<bool> InitSetting()
        {
            // Loads templates, devices, then channels in that order. GetDevices and GetChannels
            // catch and log their own errors, so a false return here comes from GetTemplates or
            // its configuration and API calls.
            try
            {
                await GetTemplates();

                await GetDevices();

                await GetChannels();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowMessage(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the path the task should store. In sync mode the stored relative path is
        /// combined with the template root; a null path makes Path.Combine throw, which the catch
        /// turns into an empty string. Otherwise the source must exist: it is copied by file name
        /// into the template root, created if missing, and the target path is returned, so a source
        /// ending in "a.docx" yields root\a.docx. A missing source or any error yields an empty
        /// string.
        /// </summary>
        private string CopyReportTemplate(string path)
        {
            try
            {
                //如果是同步模式则不复制了
                if (isTemplateSynchronization)
                {
                    return Path.Combine(_workSpaceService.TemplateRoot.FullName, path);
                }
                if (File.Exists(path))
                {
                    DirectoryInfo instance = _workSpaceService.TemplateRoot;
                    if (!Directory.Exists(instance.FullName))
                    {
                        Directory.CreateDirectory(instance.FullName);
                    }
                    string targetPath = Path.Combine(instance.FullName, Path.GetFileName(path));
                    // A file already in the root with the same name is kept, so a changed source
                    // with an existing name is not copied again.
                    if (!File.Exists(targetPath))
                    {
                        File.Copy(path, targetPath, overwrite: true);
                    }
                    return targetPath;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return string.Empty;
            }
        }

        private async void Save()
        {
            try
            {
                // Key true means a task with this ID is already stored, so the update branch is
                // taken; otherwise the task is added.
                var resultQuery = await _taskWizardService.GetTaskByID(TaskEditInfo.ID);
                if (resultQuery.Key)//修改计划任务
                {
                    TaskEditInfo.ChannelID = SelectedChannel?.ID;
                    TaskEditInfo.ActionDataType = SelectedActionDataType;
                    TaskEditInfo.PublishStatus = SelectPublishStatus;
                    // Selected device names are joined with commas, so "A" and "B" are stored as
                    // "A,B"; OnSetpayload splits on the same separator.
                    TaskEditInfo.DeviceFilter = SelectedDevices == null ? null : string.Join(",", SelectedDevices);
                    TaskEditInfo.ReportTemplate = CopyReportTemplate(SelectedTemplateModel?.File);
                    // StartTime is sent in UTC; OnSetpayload converts it back to local time when a
                    // task is loaded.
                    TaskEditInfo.StartTime = TaskEditInfo.StartTime.ToUniversalTime();
                    if (TaskEditInfo == null || SelectedChannel == null)
                    {
                        ShowMessage("保存失败，请确认条件是否填写完成");
                        return;
                    }
                    // Report and AiReport tasks need a template path, and CopyReportTemplate
                    // returns an empty one when the source is missing or the copy fails.
                    if ((selectedActionDataType == Core.Data.ActionDataType.Report || selectedActionDataType == Core.Data.ActionDataType.AiReport))
                    {
                        if (string.IsNullOrEmpty(TaskEditInfo.ReportTemplate))
                        {
                            ShowMessage("保存失败，未选择报告模板！");
                            return;
                        }
                    }
                    // The reply's Key is the success flag and its Value the message, which is
                    // shown either way.
                    var rs = await _taskWizardService.UpdateTaskWizar(TaskEditInfo);
                    if (rs.Key)
                    {
                        ShowMessage(rs.Value);
                        ExecuteOnUIThread(() =>
                        {
                            ViewContainer.Close(true);
                        }, DispatcherPriority.ApplicationIdle);
                    }
                    else
                    {
                        ShowMessage(rs.Value);
                    }
                }
                else
                {
                    TaskEditInfo.ChannelID = SelectedChannel?.ID;
                    TaskEditInfo.DeviceFilter = string.Join(",", selectedDevices);
                    TaskEditInfo.StartTime = TaskEditInfo.StartTime.ToUniversalTime();
                    TaskEditInfo.ReportTemplate = CopyReportTemplate(SelectedTemplateModel?.File);
                    if (TaskEditInfo == null || SelectedChannel == null)
                    {
                        ShowMessage("保存失败，请确认条件是否填写完成");
                        return;
                    }
                    var added = await _taskWizardService.AddTaskWizTask(TaskEditInfo);
                    // The add reply nests its message in Value.Key; the message is shown before
                    // the success flag is checked.
                    ShowMessage(added.Value.Key ?? "");
                    if (added.Key)
                    {
                        // The window closes on the UI thread only when the add succeeded, so a
                        // failed add leaves the form open for correction.
                        ExecuteOnUIThread(() =>
                        {
                            ViewContainer.Close(true);
                        }, DispatcherPriority.ApplicationIdle);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowMessage(ex.Message);
            }
        }

        protected override async void OnSetpayload(object payload)
        {
            // Lookup data is loaded first so the template and channel lookups below have lists to
            // search; the boolean result is not checked.
            await InitSetting();
            TaskEditInfo = new TaskEditInfo();
            if (payload != null)
            {
                if (payload is TaskEditInfo task)
                {
                    TaskEditInfo = task;
                    TaskEditInfo.StartTime = task.StartTime.ToLocalTime();
                    SelectPublishStatus = task.PublishStatus;
                    // The setter refilters ReportTemplateModels, so the template lookup on the
                    // next lines searches only templates that fit this action type.
                    SelectedActionDataType = task.ActionDataType;
                    // Stored paths may be absolute copies in the template root, so a second
                    // candidate "Reports/" plus the file name is built. For example a stored path
                    // ending in "a.frx" gives "Reports/a.frx", which matches a model whose File
                    // equals it or ends that text.
                    var fileName = !string.IsNullOrEmpty(task.ReportTemplate) ? "Reports/" + Path.GetFileName(task.ReportTemplate) : string.Empty;
                    SelectedTemplateModel = ReportTemplateModels?.FirstOrDefault(r => r.File == task.ReportTemplate || r.File == fileName || fileName.EndsWith(r.File));
                    SelectedChannel = Channels?.FirstOrDefault(c => c.ID == task.ChannelID);
                    ExecuteOnUIThread(() =>
                    {
                        // The device selection is applied at ApplicationIdle priority; an empty
                        // filter passes null, which the setter turns into clearing the current
                        // selection.
                        SelectedDevices = string.IsNullOrEmpty(task.DeviceFilter) ? null : new ObservableCollection<string>(task.DeviceFilter.Split(','));
                        RaisePropertyChanged(nameof(SelectedDevices));
                    }, DispatcherPriority.ApplicationIdle);
                    RaisePropertyChanged(nameof(SelectedTemplateModel));
                    RaisePropertyChanged(nameof(SelectedChannel));
                    RaisePropertyChanged(nameof(SelectPublishStatus));
                    RaisePropertyChanged(nameof(SelectedActionDataType));
                }
            }
        }

        private async Task GetDevices()
        {
            try
            {
                // Only display names of activated devices are offered; on an error the list keeps
                // its previous contents and the error is only logged.
                var rs = await _deviceService.GetActivated();
                if (rs != null)
                {
                    Devices = new ObservableCollection<string>(rs.Select(a => a.DisplayName));
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private void GetSelectionData()
        {
        }

        private void GetExpression()
        {
        }


        private async Task GetChannels()
        {
            try
            {
                // Channels are fetched once per view model, and only those with Activated status
                // are kept.
                if (Channels == null || !Channels.Any())
                {
                    var channels = await _connectivityService.GetAllChannels();
                    var actChans = channels.Where(c => c.Status == Core.Connectivity.ChannelStatus.Activated);
                    Channels = new ObservableCollection<ChannelInstance>(actChans);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        public RelayCommand SaveCommand { get; set; }

        public TaskEditInfo TaskEditInfo
        {
            get
            {
                return this._taskEditInfo;
            }

            set
            {
                this.SetProperty(ref this._taskEditInfo, value, () => this.TaskEditInfo);
            }
        }
        public ObservableCollection<string> Devices
        {
            get
            {
                return this.devices;
            }

            set
            {
                this.SetProperty(ref this.devices, value, () => this.Devices);
            }
        }
        public ObservableCollection<string> SelectedDevices
        {
            get
            {
                return this.selectedDevices;
            }

            set
            {
                // Null clears the existing collection instead of being stored, so the getter never
                // returns null; a different instance replaces the field, and a change is raised in
                // every case.
                if (value == null) { this.selectedDevices.Clear(); return; }
                if (this.selectedDevices != value)
                {
                    this.selectedDevices = value;
                }
                this.RaisePropertyChanged(nameof(SelectedDevices));
            }
        }
        public IEnumerable<EnumMemberViewModel> AvailablePublishStatus
        {
            get
            {
                // The enum-backed item list is built on first read and cached.
                return this._availablePublishStatus ?? (this._availablePublishStatus = Telerik.Windows.Data.EnumDataSource.FromType<PublishStatusEnums>());
            }
        }

        /// <summary>
        /// 根据报告类型筛选模板
        /// </summary>
        private void FilterTemplates()
        {
            // _templates must be loaded first; until GetTemplates has filled them, nothing is
            // filtered.
            if (_templates == null || ReportTemplateModels == null) return;
            // Refills the same collection in place. Report maps to Usage.Clinical and AiReport to
            // Usage.AiDiagnosis; any other action type keeps the default value 0. Templates whose
            // Usage equals the mapped value or Usage.All are kept, in their original order.
            ReportTemplateModels.Clear();
            Usage userRole = 0;
            switch (SelectedActionDataType)
            {
                case Core.Data.ActionDataType.Report:
                    userRole = Usage.Clinical;
                    break;
                case Core.Data.ActionDataType.AiReport:
                    userRole = Usage.AiDiagnosis;
                    break;
            }
            for (int i = 0; i < _templates.Count; i++)
            {
                if (_templates[i].Usage == userRole || _templates[i].Usage == Usage.All)
                {
                    ReportTemplateModels.Add(_templates[i]);
                }
            }
            // Raised so a bound selector re-reads its selection after the items change; the
            // selected model itself is not cleared.
            RaisePropertyChanged(nameof(SelectedTemplateModel));
        }
        /// <summary>
        /// 获取模板
        /// </summary>
        private async Task GetTemplates()
        {
            // The flag is compared to "true" ignoring case; any other value, including a missing
            // one, reads the template list from configuration.
            if (!string.Equals(_configService.GetStringValue("ReportTemplateSetting.IsSyncButtonChecked"), "true",
            StringComparison.OrdinalIgnoreCase))
            {
                _templates = _configService.GetValue<IList<ReportTemplateModel>>(ConfigKey);
                isTemplateSynchronization = false;
            }
            else
            {
                isTemplateSynchronization = true;
                var data = await _reportTemplateService.GetAllAsync();
                // Only activated API templates are kept, each converted with an empty string
                // argument.
                _templates = data.Where(x => x.IsActivate).Select(x => x.ConverToReportTemplateModel(string.Empty)).ToList();
            }

            // Created from the full list and then narrowed in place by FilterTemplates.
            ReportTemplateModels = new ObservableCollection<ReportTemplateModel>(_templates);
            FilterTemplates();
        }

        public ObservableCollection<ReportTemplateModel> ReportTemplateModels
        {
            get
            {
                return this.reportTemplateModels;
            }

            set
            {
                this.SetProperty(ref this.reportTemplateModels, value, () => this.ReportTemplateModels);
            }
        }
        public ReportTemplateModel SelectedTemplateModel
        {
            get
            {
                return this.selectedTemplateModel;
            }

            set
            {
                this.SetProperty(ref this.selectedTemplateModel, value, () => this.SelectedTemplateModel);
            }
        }
        public IEnumerable<EnumMemberViewModel> ActionDataType
        {
            get
            {
                return this._actionDataType ?? (this._actionDataType = Telerik.Windows.Data.EnumDataSource.FromType<ActionDataType>());
            }
        }
        public ActionDataType SelectedActionDataType
        {
            get
            {
                return this.selectedActionDataType;
            }

            set
            {
                // Templates are refiltered on every assignment, even when the value does not
                // change.
                this.SetProperty(ref this.selectedActionDataType, value, () => this.SelectedActionDataType);
                //根据报告类型显示模板
                FilterTemplates();
            }
        }
        public PublishStatusEnums SelectPublishStatus
        {
            get => _selectPublishStatus;
            set
            {
                _selectPublishStatus = value;
                // Raises the change directly, without an equality check, so every assignment
                // notifies.
                OnPropertyChanged(nameof(SelectPublishStatus));
            }
        }
        public ObservableCollection<ChannelInstance> Channels
        {
            get
            {
                return this._channels;
            }

            set
            {
                this.SetProperty(ref this._channels, value, () => this.Channels);
            }
        }
        public ChannelInstance SelectedChannel
        {
            get
            {
                return this._selectedChannel;
            }

            set
            {
                this.SetProperty(ref this._selectedChannel, value, () => this.SelectedChannel);
            }
        }
    }
}
