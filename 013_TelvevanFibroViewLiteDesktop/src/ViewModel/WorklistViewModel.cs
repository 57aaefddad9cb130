/*
 * Drives a WPF worklist screen. It pulls paged worklist records from a worklist service, filtered
 * by time range, status, institution and fuzzy text, and holds them in Worklists. For the visible
 * calendar range it builds ExamAppointment items in Appointments. Server push events create,
 * refresh or remove single items. User commands for arrival, cancel, recheck, edit, new
 * appointment, HIS lookup and calling go through service calls and child windows. Live settings
 * come from a resolved IConfiguration, and some are read and written through a clone, _copy.
 * Background work hands collection and busy-flag changes back to the UI thread through
 * ExecuteOnUIThread at ApplicationIdle priority. OnViewLoaded must run before the calendar can
 * fill, because RefreshScheduleViewRange awaits the device task it starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.Core.Helper;
using Telvevan.Core.Messaging;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Command;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.Localization;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;
using Telerik.Windows.Data;
using System.IO;
using Telvevan.FibroViewLite.Plugin;
using System.Net.Http;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// View model behind the worklist and schedule views. One instance keeps the loaded list, the
    /// selection, paging state and device filters, and shares them across every command and push
    /// handler below.
    /// </summary>
    public class WorklistViewModel : ViewModelBase
    {
        /// <summary>
        /// Live configuration. The Show* properties, FilterDevices and the fast-creation and
        /// calling code read it directly. It is swapped for a newly resolved instance whenever it
        /// raises Changed.
        /// </summary>
        private IConfiguration _configuration;
        /// <summary>
        /// Editable clone of _configuration. GetValue/SetValue read and write here, so
        /// EnableQuickBOXWorklist, TargetDevices and EPOSWarnEnable see edits made through SetValue
        /// before anything else does. It is re-cloned on every configuration change, and earlier
        /// edits held in the old clone are dropped.
        /// </summary>
        private IConfiguration _copy;

        private IWorklistService _worklistService;
        private IDeviceService _deviceService;
        private INotificationService _notificationService;
        private IHISCallingService _hisCallingService;
        private readonly IUserManager _UserManager;
        private readonly IExamService _examService;
        private readonly IInstitutionUserServiceProxy _institutionUserService;
        private readonly IInstitutionService _institutionService;
        private readonly IServiceContainer container;
        /// <summary>
        /// Maps the calling property name (captured by SetValue through CallerMemberName) to true
        /// once that property has written into _copy. Entries are only ever set to true in the code
        /// shown.
        /// </summary>
        private IDictionary<string, bool> _dirtyCheck;
        /// <summary>
        /// Trend window command. CheckOutExamTrend builds it once, then reuses it for every later
        /// trend request.
        /// </summary>
        private ChildWindowCommand _openExamTrendView;
        /// <summary>
        /// Activation info fetched in the background by LoadIsNotLicDevice when the view loads.
        /// </summary>
        private ActivationInfo _ai;

        /// <summary>
        /// Resolves every service from the container and hooks the worklist and server-event
        /// notifications before any command exists. A push that arrives early can therefore reach
        /// handlers that touch commands. Defaults set here: 10 rows per page, statuses Arrived and
        /// Waiting, and the HIS lookup mode taken from saved user settings.
        /// </summary>
        public WorklistViewModel(IServiceContainer container):base(container)
        {
            _configuration = container.Resolve<IConfiguration>();
            _copy = _configuration.Clone();
            _dirtyCheck = new Dictionary<string, bool>();
            _worklistService = container.Resolve<IWorklistService>();
            _deviceService = container.Resolve<IDeviceService>();
            _notificationService = container.Resolve<INotificationService>();
            _hisCallingService = container.Resolve<IHISCallingService>();
            _UserManager = container.Resolve<IUserManager>();
            _examService = container.Resolve<IExamService>();
            _institutionUserService = container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService = container.Resolve<IInstitutionService>();
            // Every worklist push from the server comes in here. The handler patches, adds or
            // removes a single row instead of reloading the page.
            _notificationService.OnWorklistChanged += NotificationService_OnWorklistChanged;
            _notificationService.OnServerEventArrived += _notificationService_OnServerEventArrived;
            this.PatientArriveCommand = new RelayCommand(() => PatientArrive(true), CanPatientArrive);
            this.CancelAppointmentCommand = new RelayCommand(CancelAppointment, CanCancelAppointment);
            VisibleRangeChangedCommand= new RelayCommand<object>(RefreshScheduleViewRange);

            Exams = new ObservableCollection<ExamViewModel>();
            this.RefreshWorkListsCommand = new RelayCommand(RefreshWorkLists);
            this.EditWorklistCommand = new RelayCommand(EditWorklist);
            this.CheckOutExamCommand = new RelayCommand(CheckOutExam);
            this.CheckOutExamTrendCommand = new RelayCommand(CheckOutExamTrend);
            this.ReportExcelTemplateCommand = new RelayCommand(ReportExcelTemplate);
            this.SendWorklistToBOXCommand = new RelayCommand(SendWorklistToBOX, CanSendBox);
            this.QueryHisCommand = new RelayCommand(QueryHis, CanSearch);
            this.PageIndexChangedCommand = new RelayCommand<PageIndexChangedEventArgs>(this.PageIndexChanged);
            Worklists = new ObservableCollection<WorklistItemViewModel>();
            // Default status filter. GetData sends these statuses to the server, and the push
            // handlers use the same set to decide whether a new or refreshed item belongs in the
            // visible list.
            SelectedWorkListStatus = new ObservableCollection<WorklistStatus>()
            {
                WorklistStatus.Arrived,
                WorklistStatus.Waiting
            };
            // Assigning the enum also sets PageSize to its numeric value, here 10.
            SelectedPageSize = PageSizeEnums.PageSize1;
            // A stored value of 0 or less falls back to 1 (HisValues1). A stored 4 gives
            // HisValues4. The setter writes the value back and saves settings, so constructing the
            // view model always saves user settings once.
            SelectedHisValues = (HisValuesEnums)((Properties.Settings.Default.SettingSelectHisValue > 0 ? Properties.Settings.Default.SettingSelectHisValue : 1));
            // Subscribed after _copy exists, so the handler can re-clone. It uses the container
            // field assigned on the next line to re-resolve configuration.
            _configuration.Changed += _configuration_Changed;
            this.container = container;
        }

        /// <summary>
        /// Enables sending to the box only when the selected row's Active text equals the localized
        /// "active" label. A null selection yields null, which never equals the label.
        /// </summary>
        private bool CanSendBox()
        {
            // This compares display text, not a boolean flag, so it follows the current UI
            // language of the Active column.
            return SelectedWorklist?.Active == Telvevan.FSConnect.Localization.Resources.Label_Active;
        }

        /// <summary>
        /// Handles the box command. It launches the box process only for rows whose target device
        /// qualifies, and OpenBoxProcess still needs EnableQuickBOXWorklist to be on.
        /// </summary>
        private void SendWorklistToBOX()
        {
            if (SelectedWorklist != null)
            {
                // A device qualifies when its Model is "X" or its serial contains "F8". With no
                // TargetDevice both ?. chains yield null, and Equals with null is false, so
                // nothing launches.
                if (Equals("X", SelectedWorklist.TargetDevice?.Model) || Equals(true, SelectedWorklist.TargetDevice?.SerialNumber.Contains("F8")))
                {
                    OpenBoxProcess(this.SelectedWorklist.Uid, this.SelectedWorklist.TargetDevice.SerialNumber);
                }
            }
        }

        /// <summary>
        /// Copies a bundled Excel template to a location the user picks. The dialog helper gets an
        /// xlsx-only filter, a suggested file name, the relative source path
        /// TemplateContent/Worklist.xlsx and C:\ as the starting folder. The helper's result string
        /// is shown to the user, and any exception is logged and its message shown.
        /// </summary>
        private void ReportExcelTemplate()
        {
            try
            {
                var filter = "Excel Files (*.xlsx)|*.xlsx";
                var fileName = "预约登记表模板.xlsx";
                var excelPath = "TemplateContent/Worklist.xlsx";
                var result = Command.ExportFileDialogHelper.ExportFile(filter, fileName, excelPath, "C:\\");
                base.ShowMessage(result);
            }
            catch (Exception e)
            {
                _log.Error(e);
                base.ShowMessage(e.Message);
            }
        }

        /// <summary>
        /// Opens the modal trend window for the first entry of Exams. CheckOutExam orders Exams
        /// newest first, so after it has run this is the most recent exam. When Exams is empty
        /// nothing opens.
        /// </summary>
        private void CheckOutExamTrend()
        {
            if (Exams != null)
            {
                if (Exams.Any())
                {
                    if (_openExamTrendView == null)
                    {
                        // Built lazily and cached in _openExamTrendView, so every later call
                        // reuses the same window command and its options.
                        _openExamTrendView =
                            _container.Resolve<ChildWindowCommand>(
                                new NamedParameter("options", new OpenWindowOptions()
                                {
                                    View = "ExamTrendView",
                                    Size = new Size(624d, 268d),
                                    Title = "查看最新检查趋势",
                                    OpenModal = true,
                                    CanClose = true,
                                }));
                    }
                    _openExamTrendView.Execute(Exams.First());
                }
            }
        }

        /// <summary>
        /// async void command handler: an error is shown to the user and not rethrown.
        /// </summary>
        private async  void CheckOutExam()
        {
            try
            {
                // Busy is switched on through the dispatcher at idle priority, then the method
                // waits 300 ms before querying. The flag is therefore already queued before the
                // service call starts.
                base.ExecuteOnUIThread(() =>
                {
                    base.IsBusy = true;
                }, DispatcherPriority.ApplicationIdle);

                await Task.Delay(300);

                // Nothing is queried without a selected worklist with a patient. Busy is still
                // cleared in the finally block.
                Patient patient = SelectedWorklist?.Patient;
                if (patient != null)
                {
                    var finds = await this.FindExams(patient);
                    if (finds != null)
                    {
                        // Select is deferred. The ExamViewModel objects are built only when the
                        // ordered sequence is enumerated inside the UI-thread lambda below, so
                        // they are created on the UI thread.
                        var vms = finds.Select(e => new ExamViewModel(this._container,e,e.Patient));

                        base.ExecuteOnUIThread(() =>
                        {
                            var tmps = vms.OrderByDescending(e => e.ExamTime);
                            // The whole collection is replaced, not filled in place, so bindings
                            // pick up the new, newest-first list in one change.
                            Exams = new ObservableCollection<ExamViewModel>(tmps);
                            this.RaisePropertyChanged("Exams");
                        }, DispatcherPriority.ApplicationIdle);
                    }
                }
            }
            catch (Exception e)
            {
                // FindExams shows its own error before rethrowing, so a service failure reaches
                // this handler after that first message.
                this.ShowErrorMessage(e);
            }
            finally
            {
                base.ExecuteOnUIThread(() =>
                {
                    base.IsBusy = false;
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private ObservableCollection<ExamViewModel> exams;

        public ObservableCollection<ExamViewModel> Exams
        {
            get
            {
                return exams;
            }
            set
            {
                this.SetProperty(ref exams, value, "Exams");
            }
        }

        /// <summary>
        /// Gets every exam for the patient's database ID. It shows the error and then rethrows with
        /// the stack intact, so callers still see the failure.
        /// </summary>
        private async Task<IEnumerable<Exam>> FindExams(Patient patient)
        {
            try
            {
                return await _examService.GetByPatient(patient.ID);
            }
            catch (Exception e)
            {
                this.ShowErrorMessage(e);
                throw;
            }
        }

        /// <summary>
        /// Fetches the patient's most recent exam(s). PatientCreated uses it to decide whether the
        /// EPOS warning window opens before a new worklist is created.
        /// </summary>
        private async Task<IEnumerable<Exam>> FindLastExam(Patient patient)
        {
            try
            {
                return await _examService.GetLastByPatientInfo(patient.ID);
            }
            catch (Exception e)
            {
                this.ShowErrorMessage(e);
                throw;
            }
        }

        private string fuzzySearch;

        public string FuzzySearch
        {
            get { return fuzzySearch; }
            set { SetProperty(ref fuzzySearch, value); }
        }

       public PageSizeEnums _selectedPageSize;

        /// <summary>
        /// The setter copies the enum's numeric value into PageSize. For example PageSize3 becomes
        /// 30 rows per page. It raises a change on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public PageSizeEnums SelectedPageSize
        {
            get { return _selectedPageSize; }
            set
            {
                this._selectedPageSize = value;
                this.PageSize = (int)SelectedPageSize;
                this.OnPropertyChanged("SelectedPageSize");
            }
        }

        private HisValuesEnums _selectedHistValues;
        /// <summary>
        /// Every assignment writes the numeric value into user settings and saves them at once, so
        /// the chosen HIS lookup mode survives restarts. Search reads this value to pick which
        /// identifier field the typed text goes into.
        /// </summary>
        public HisValuesEnums SelectedHisValues
        {
            get { return _selectedHistValues; }
            set
            {
                this._selectedHistValues = value;
                Properties.Settings.Default.SettingSelectHisValue = (int)value;
                Properties.Settings.Default.Save();
                this.OnPropertyChanged("SelectedHisValues");
            }
        }

        /// <summary>
        /// The numeric value of each member is the page size itself. SelectedPageSize casts it
        /// straight into PageSize.
        /// </summary>
        public enum PageSizeEnums
        {
            [LocalizedDescription("PageSizeEnums_Size10", typeof(Telvevan.FSConnect.Localization.Resources))] PageSize1 = 10,

            [LocalizedDescription("PageSizeEnums_Size20", typeof(Telvevan.FSConnect.Localization.Resources))] PageSize2 = 20,

            [LocalizedDescription("PageSizeEnums_Size30", typeof(Telvevan.FSConnect.Localization.Resources))] PageSize3 = 30,

            [LocalizedDescription("PageSizeEnums_Size40", typeof(Telvevan.FSConnect.Localization.Resources))] PageSize4 = 40,

            [LocalizedDescription("PageSizeEnums_Size50", typeof(Telvevan.FSConnect.Localization.Resources))] PageSize5 = 50,
        };

        /// <summary>
        /// Lookup modes for Search. Values 1 to 5 each route the input into one identifier field of
        /// QueryHISNew, and 6 uses the older QueryHIS call with the input as patient id.
        /// </summary>
        public enum HisValuesEnums
        {
            [LocalizedDescription("HisValuesEnums_1", typeof(Telvevan.FSConnect.Localization.Resources))] HisValues1 = 1,

            [LocalizedDescription("HisValuesEnums_2", typeof(Telvevan.FSConnect.Localization.Resources))] HisValues2 = 2,

            [LocalizedDescription("HisValuesEnums_3", typeof(Telvevan.FSConnect.Localization.Resources))] HisValues3 = 3,

            [LocalizedDescription("HisValuesEnums_4", typeof(Telvevan.FSConnect.Localization.Resources))] HisValues4 = 4,

            [LocalizedDescription("HisValuesEnums_5", typeof(Telvevan.FSConnect.Localization.Resources))] HisValues5 = 5,

            [LocalizedDescription("HisValuesEnums_6", typeof(Telvevan.FSConnect.Localization.Resources))] HisValues6 = 6,
        };

        private IEnumerable<EnumMemberViewModel> _availablePageSizes;
        private IEnumerable<EnumMemberViewModel> _availableHisValues;
        /// <summary>
        /// Paging state. GetData fills PageCount, PageIndex and ItemsCount from each server page on
        /// the UI thread.
        /// </summary>
        private PaginationResponse<WorklistItemViewModel> _paginationResponse;
        private int pageSize;
        private int _pageCount;
        private int _pageIndex;
        private int _itemsCount;

        public IEnumerable<EnumMemberViewModel> AvailablePageSizes
        {
            get
            {
                // Built once from the enum's localized descriptions on first access, then cached.
                return _availablePageSizes ?? (_availablePageSizes = EnumDataSource.FromType<PageSizeEnums>());
            }
        }

        public IEnumerable<EnumMemberViewModel> AvailableHisValues
        {
            get
            {
                // Same lazy cache as AvailablePageSizes, for the HIS lookup modes.
                return _availableHisValues ?? (_availableHisValues = EnumDataSource.FromType<HisValuesEnums>());
            }
        }
        public PaginationResponse<WorklistItemViewModel> PaginationResponse
        {
            get
            {
                return _paginationResponse;
            }
            set
            {
                this._paginationResponse = value;
                this.OnPropertyChanged("PaginationResponse");
            }
        }

        public int PageSize
        {
            get
            {
                return pageSize;
            }
            set
            {
                pageSize = value;
                this.RaisePropertyChanged("PageSize");

            }
        }

        public int PageCount
        {
            get
            {
                return _pageCount;
            }
            set
            {
                this._pageCount = value;
                this.OnPropertyChanged("PageCount");
            }
        }
        public int PageIndex
        {
            get
            {
                return _pageIndex;
            }
            set
            {
                this._pageIndex = value;
                this.OnPropertyChanged("PageIndex");
            }
        }
        public int ItemsCount
        {
            get
            {
                return _itemsCount;
            }
            set
            {
                this._itemsCount = value;
                this.OnPropertyChanged("ItemsCount");
            }
        }

        public RelayCommand<PageIndexChangedEventArgs> PageIndexChangedCommand
        {
            get; set;
        }

        /// <summary>
        /// Pager callback. The new index is wrapped in a one-element array because GetData reads
        /// the page number from ints[0]. Unlike Load, this path does not fetch exam counts, so rows
        /// shown after a page change keep their default HasExamCount.
        /// </summary>
        private async void PageIndexChanged(PageIndexChangedEventArgs args)
        {
            await GetData(new[] { args.NewPageIndex });
        }

        /// <summary>
        /// Server events are ignored while the view is inactive or disconnected. Only the three
        /// device-activation event types act here.
        /// </summary>
        private void _notificationService_OnServerEventArrived(object sender, ServerEventArgs e)
        {
            if (IsActive == false || IsConnected == false)
                return;
            if (e.EventType == ServerEventType.Device_Activation_Changed || e.EventType == ServerEventType.Device_Activation_Removed 
                || e.EventType== ServerEventType.Device_Activation_Updated)
            {
                // LoadDevices reads the device list from the cache, not from the server. The
                // reload reflects whatever the cache holds when this task runs.
                Task.Run(async () => { await LoadDevices(); }); 
            }
        }

        /// <summary>
        /// Reacts to a configuration change. When the sender is a configuration object, the live
        /// configuration is re-resolved and re-cloned. Change notices are then raised for the
        /// settings-bound properties, and SelectedDevices is rebuilt from the possibly new
        /// TargetDevices value.
        /// </summary>
        private void _configuration_Changed(object sender, ConfigurationChangedEventArgs e)
        {
            if (sender is IConfiguration)
            {
                _configuration= container.Resolve<IConfiguration>();
                _copy = _configuration.Clone();
            }
            RaisePropertyChanged(nameof(this.ShowFastCreate));
            RaisePropertyChanged(nameof(this.ShowNewAppointment));
            RaisePropertyChanged(nameof(this.ShowHISCalling));
            RaisePropertyChanged(nameof(this.ShowSearchFromHIS));
            RaisePropertyChanged(nameof(this.EnableQuickBOXWorklist));
            RaisePropertyChanged(nameof(this.TargetDevices));
            RaisePropertyChanged(nameof(this.FilterDevices));
            RefreshSelectedDevices();
        }

        internal void ShowNotification(NotificationType notifyType, string msg)
        {
            base.ShowNotification(notifyType, msg, null);
        }

        /// <summary>
        /// async void push handler. It first stamps the current ExamUID on any matching row (empty
        /// when the push has none), then applies the change by type. It shows one notification per
        /// distinct code and change pair and finally reloads the calendar range. Exceptions inside
        /// the helper calls are caught there and turned into error notifications.
        /// </summary>
        private async void NotificationService_OnWorklistChanged(object sender, WorklistEventArgs e)
        {
            WorklistItemViewModel refWorklist = null;
             refWorklist = this.Worklists?.FirstOrDefault(w => w.Uid == e.Change.UID);
            if (refWorklist != null)
            {
                refWorklist.ExamUid = string.IsNullOrEmpty(e.Change.ExamUID) ? string.Empty : e.Change.ExamUID;
            }
            switch (e.Change.Type)
            {
                case WorklistChange.WorklistChangedType.Create:
                    // A Create for a Uid already in the list does not add a second row. The
                    // existing row is reused for the notification.
                    refWorklist = refWorklist ?? await AddToWorklists(e.Change.UID);
                    break;
                case WorklistChange.WorklistChangedType.Renew:
                case WorklistChange.WorklistChangedType.PatientArrival:
                case WorklistChange.WorklistChangedType.Cancel:
                case WorklistChange.WorklistChangedType.CheckFinished:
                case WorklistChange.WorklistChangedType.ReportReleased:
                case WorklistChange.WorklistChangedType.ReportRecalled:
                    // Every state change goes through the same update path. It refreshes a row
                    // already in the list, or fetches and possibly inserts an unknown one.
                    refWorklist = await UpdateItemInWorklists(e.Change.UID);
                    break;
                case WorklistChange.WorklistChangedType.Delete:
                    refWorklist = await RemoveFromWorklists(e.Change.UID);
                    break;
            }

            // A null result means the item was unknown, outside the filter or failed to load. No
            // notification is shown then, but the calendar is still refreshed.
            if (refWorklist != null)
            {
                // The check drops a repeat of the last notification. If the same code arrives
                // again with the same change type, the handler returns here and skips the command
                // updates and the calendar refresh.
                if (LastExamCode == refWorklist.Code && LastExamState == e.Change.Type.ToString())
                {
                    return;
                }
                // The notification title is the row code, or empty when the code is null. The body
                // comes from GetMessage.
                base.ShowNotification(NotificationType.Information, refWorklist.Code??"", this.GetMessage(refWorklist.FullName, e.Change.Type));
                LastExamCode = refWorklist.Code;
                LastExamState = e.Change.Type.ToString();
                // Arrival, cancel, appointment and recheck availability depend on the row's new
                // state, so their CanExecute is re-evaluated on the UI thread.
                base.ExecuteOnUIThread(() =>
                {
                    this.PatientArriveCommand.RaiseCanExecuteChanged();
                    this.MakeAppointmentCommand.RaiseCanExecuteChanged();
                    this.CancelAppointmentCommand.RaiseCanExecuteChanged();
                    this.RecheckCommand.RaiseCanExecuteChanged();

                }, DispatcherPriority.ApplicationIdle);
            }
            RefreshScheduleViewRange(_range);
        }
        /// <summary>
        /// The code and change-type text of the last notification shown. OnWorklistChanged compares
        /// against them to drop repeats.
        /// </summary>
        string LastExamCode = string.Empty;
        string LastExamState = string.Empty;
        /// <summary>
        /// Builds the notification text: the patient name in square brackets followed by a
        /// localized phrase for the change type. For example a Delete for a patient named Ana gives
        /// "[Ana]" followed by the "waiting record removed" text. Types not listed fall back to the
        /// enum name.
        /// </summary>
        private string GetMessage(string name,WorklistChange.WorklistChangedType type)
        {
            switch (type)
            {
                case WorklistChange.WorklistChangedType.Create:
                    return "[" + name + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_AddWaitingRecord;
                case WorklistChange.WorklistChangedType.PatientArrival:
                    return "[" + name + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_PatientArrived;
                case WorklistChange.WorklistChangedType.Cancel:
                    return "[" + name + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_AppointmentCancelledSuccessfully;
                case WorklistChange.WorklistChangedType.Renew:
                    return "[" + name + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_AppointmentSuccess;
                case WorklistChange.WorklistChangedType.Delete:
                    return "[" + name + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_WaitingRecordsRemoved;
                case WorklistChange.WorklistChangedType.ReportReleased:
                    return "[" + name + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_InspectionReportReleased;
                case WorklistChange.WorklistChangedType.CheckFinished:
                    return "[" + name + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_CheckCompleted;
                case WorklistChange.WorklistChangedType.ReportRecalled:
                    return "[" + name + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_InspectionReportRecalled;
                default:
                    return "[" + name + "]" + type.ToString();
            }
        }

        /// <summary>
        /// Removes the row with this Uid, if present, and returns it so the caller can notify.
        /// Returns null when it is not in the list or Worklists is null. There is no await, so the
        /// removal runs synchronously on the caller's thread.
        /// </summary>
        private async Task<WorklistItemViewModel> RemoveFromWorklists(string uID)
        {
            try
            {
                var toRemove = this.Worklists?.FirstOrDefault(w => w.Uid == uID);
                if (toRemove != null)
                {
                    this.Worklists.Remove(toRemove);
                }
                return toRemove;
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }

            return null;
        }

        /// <summary>
        /// For a row already in the list, it starts a refresh without awaiting it and returns the
        /// row at once. Otherwise it loads the worklist by id and builds a row only if the record's
        /// timestamp falls inside the current filter. The row is inserted only if its status is in
        /// SelectedWorkListStatus, but it is returned either way so a notification can be shown.
        /// </summary>
        private async Task<WorklistItemViewModel> UpdateItemInWorklists(string uID)
        {
            try
            {
                var refWorklist = this.Worklists?.FirstOrDefault(w => w.Uid == uID);
                if (refWorklist != null)
                {
                    //将该更新的记录更新到前台显示
                    this.RefreshWorkList(refWorklist);
                    return refWorklist;
                }
                else
                {
                    var pushedWorklist = await _worklistService.GetById(uID);
                    var timeStamp = pushedWorklist?.Ts?.ToLocalTime();
                    // A lifted comparison with a null side is false. Under the "All" filter (From
                    // is null), or when the record has no Ts, an unknown item is never added here,
                    // and the method returns null. With the 7-day filter, a record stamped 3 days
                    // ago passes.
                    if (timeStamp >= this.SelectedFilter?.TimeRange?.From)
                    {
                        WorklistItemViewModel vm = this.ToWorklistViewModel(pushedWorklist);

                        if (pushedWorklist.Status.HasValue && SelectedWorkListStatus.Contains((WorklistStatus)pushedWorklist.Status))
                        {
                            vm.HasExamCount = await _worklistService.GetExamCount(vm.Uid);
                            base.ExecuteOnUIThread(
                                (WorklistItemViewModel w) =>
                                {
                                    // The Uid check runs again on the UI thread, so two pushes for
                                    // the same new item cannot both insert it.
                                    if (Worklists != null && !Worklists.Any(c => c.Uid == w.Uid))
                                    {
                                        Worklists.Insert(0, w);
                                        this.RaisePropertyChanged("Worklists");
                                    }
                                }, vm, DispatcherPriority.ApplicationIdle);
                        }
                        return vm;
                    }
                }
            }
            catch (Exception e)
            {
                this.ShowErrorNotification(e);
            }

            return null;
        }

        /// <summary>
        /// Reloads the row from the server. It then takes the row out of the visible list when its
        /// new status is no longer one of the selected statuses. With the default Arrived/Waiting
        /// filter, a row that becomes cancelled or finished drops out. The method is async void, so
        /// callers continue before this finishes.
        /// </summary>
        private async void RefreshWorkList(WorklistItemViewModel wl)
        {
            if (wl != null)
            {
                var worklist = await wl.Refresh();
                if (worklist != null)
                {
                    if (worklist.Status.HasValue)
                    {
                        if (!SelectedWorkListStatus.Contains(worklist.Status.Value) && Worklists != null && Worklists.Contains(wl))
                        {
                            Worklists.Remove(wl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a newly created worklist pushed by the server. The current user's institution key
        /// is resolved to a database ID, and the worklist is accepted only when its InstitutionId
        /// matches. With no institution on the user, institutionid stays null and nothing is added.
        /// Returns the row whenever it matched, even when its status kept it out of the visible
        /// list.
        /// </summary>
        private async Task<WorklistItemViewModel> AddToWorklists(string uID)
        {
            try
            {
                int? institutionid = null;
                if (_UserManager?.CurrentUser?.InstitutionId!=null)
                {
                    var institution= await _institutionService.QueryByInstitutionIdAsync(
                        _UserManager?.CurrentUser?.InstitutionId, null);
                    institutionid = institution?.ID;
                }
                // Looks up by Uid. SingleOrDefault returns null for no match, and throws when the
                // query yields more than one record, which the catch turns into a notification.
                var worklist = (await this._worklistService.Query(w => w.Uid == uID, true))?.SingleOrDefault();
                if (worklist != null && institutionid!=null && worklist.InstitutionId== institutionid)
                {
                    var vm = ToWorklistViewModel(worklist);
                    if (worklist.Status.HasValue)
                    {
                        if (SelectedWorkListStatus.Contains((WorklistStatus)worklist.Status))
                        {
                            vm.HasExamCount = await _worklistService.GetExamCount(vm.Uid);
                            //避免当检查没完成前对象中没有哈希值故不会进去插入
                            RaisePropertyChanged("Worklists");
                            // Insertion happens on the UI thread at the top of the list, and only
                            // when no row with the same Uid is already present.
                            base.ExecuteOnUIThread(
                                (WorklistItemViewModel w) =>
                                {
                                    if (Worklists != null && !Worklists.Any(c => c.Uid == w.Uid))
                                    {
                                        Worklists.Insert(0, w);
                                        this.RaisePropertyChanged("Worklists");
                                    }
                                },
                                vm,
                                DispatcherPriority.ApplicationIdle);
                        }
                    }

                    return vm;
                }
            }
            catch (Exception e)
            {
                this.ShowErrorNotification(e);
            }

            return null;
        }

        /// <summary>
        /// Cancel is allowed only when a row is selected and the row itself reports it can be
        /// cancelled.
        /// </summary>
        private bool CanCancelAppointment()
        {
            return SelectedWorklist?.CanCancel() ?? false;
        }

        /// <summary>
        /// Cancels the selected appointment for the current user. On success it refreshes the row,
        /// which may then drop out of the list, and reloads the calendar range. On failure it shows
        /// a notification. An audit entry is written in both cases with the outcome text. Busy is
        /// set and cleared directly on the calling thread.
        /// </summary>
        private async void CancelAppointment()
        {
            try
            {
                IsBusy = true;
                bool success = await _worklistService.Cancel(SelectedWorklist?.Uid, _UserManager?.CurrentUser);
                if (success)
                {
                    RefreshWorkList(SelectedWorklist);

                    RefreshScheduleViewRange(_range);
                }
                else
                {
                    base.ShowNotification(NotificationType.Error, SelectedWorklist?.Code??"", "["+ SelectedWorklist?.FullName + "]预约取消失败。");
                }
                // The audit entry is built from SelectedWorklist at this moment. If the selection
                // changed while the cancel call was awaited, it records the newly selected row.
                await _UserManager.CreateAuditLog(new AuditLog()
                {
                    Place = "检查预约管理",
                    Operate = $"取消预约信息,预约ID:{SelectedWorklist?.Uid},患者ID:{SelectedWorklist?.Patient?.ID},患者姓名:{SelectedWorklist?.Patient?.FullName}",
                    Result = success ? "成功" : "失败"
                });
                this.ExecuteOnUIThread(() =>
                {
                    this.PatientArriveCommand.RaiseCanExecuteChanged();
                    this.MakeAppointmentCommand.RaiseCanExecuteChanged();
                    this.CancelAppointmentCommand.RaiseCanExecuteChanged();
                }, DispatcherPriority.ApplicationIdle);
            }
            catch (Exception e)
            {
                this.ShowErrorNotification(e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs once the view is loaded. It builds the filters (which can start the first Load) and
        /// fetches activation info in the background. It also stores getDevices, a task that loads
        /// devices and then returns the cached device list. RefreshScheduleViewRange awaits this
        /// task, so the calendar stays empty until it exists.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            this.BuildFilters();
            Task.Run(async () => { await this.LoadIsNotLicDevice(); });
            this.getDevices = Task.Run(async () => { await this.LoadDevices(); return FSCache.Get<IEnumerable<Device>>("CurrentUserActivatesDevice"); });
        }

        /// <summary>
        /// Creates the five time filters only once. Later calls from OnActiveChanged return early,
        /// so the user's chosen filter survives reactivation.
        /// </summary>
        private void BuildFilters()
        {
            if (_filters != null)
            {
                return;
            }
            // From is local midnight minus 0, 7 or 30 days. The one-year filter uses UtcNow
            // instead, and "All" has no bounds, so GetData sends null From/To for it.
            Filters = new ObservableCollection<WorklistFilter>()
            {
                new WorklistFilter()
                {
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_Today,
                    TimeRange = new TimeRange
                    {
                        From = DateTime.Today
                    }
                },

                new WorklistFilter()
                {
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastSevenDays,
                    TimeRange = new TimeRange
                    {
                        From = DateTime.Today.AddDays(-7)
                    }
                },

                new WorklistFilter()
                {
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastThirtyDays,
                    TimeRange = new TimeRange
                    {
                        From = DateTime.Today.AddDays(-30)
                    }
                },

                new WorklistFilter()
                {
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastOneYear,
                    TimeRange = new TimeRange
                    {
                        From = DateTime.UtcNow.AddYears(-1)
                    }
                },

                new WorklistFilter()
                {
                    Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_All,
                    TimeRange = new TimeRange
                    {
                    }
                }
            };
            // Selecting the first filter (today) goes through the setter. That clears the list and
            // starts a Load, but only while IsSearchEnabled is true.
            this.SelectedFilter = Filters[0];
        }

        public RelayCommand CheckOutExamCommand { get; set; }

        public RelayCommand CheckOutExamTrendCommand { get; set; }

        public RelayCommand ReportExcelTemplateCommand { get; set; }

        public RelayCommand SendWorklistToBOXCommand { get; set; }

        private ObservableCollection<WorklistFilter> _filters;
        public ObservableCollection<WorklistFilter> Filters
        {
            get
            {
                return _filters;
            }
            set
            {
                this._filters = value;
                this.OnPropertyChanged("Filters");
            }
        }

        private WorklistFilter _selectedFilter;

        /// <summary>
        /// A new filter reloads the list only when IsSearchEnabled is true, that is, when no HIS
        /// identifier field holds text. Search leaves InpatientNo, CardID and GreenCard filled
        /// after a lookup by one of them. Filter changes then only update the selection until those
        /// fields are emptied.
        /// </summary>
        public WorklistFilter SelectedFilter
        {
            get
            {
                return _selectedFilter;
            }
            set
            {
                if (_selectedFilter != value)
                {
                    _selectedFilter = value;
                    if (IsSearchEnabled)
                    {
                        // The old rows are cleared first. The reload runs on a background task, so
                        // the list stays empty until Load replaces it.
                        this.ClearWorklist();
                        Task.Run(async () => { await this.Load(); });
                    }
                    this.OnPropertyChanged("SelectedFilter");
                }
            }
        }

        private void ClearWorklist()
        {
            Worklists?.Clear();
        }

        private ResourceTypeCollection _resourceTypes;
        public ResourceTypeCollection ResourceTypes
        {
            get
            {
                return _resourceTypes;
            }
            set
            {
                if (_resourceTypes != value)
                {
                    _resourceTypes = value;
                    RaisePropertyChanged("ResourceTypes");
                }
            }
        }

        /// <summary>
        /// Read from and written to the _copy clone, not the live configuration. OpenBoxProcess
        /// checks this before launching anything.
        /// </summary>
        public bool EnableQuickBOXWorklist
        {
            get { return GetValue<bool>("OtherSetting.EnableQuickBOXWorklist"); }
            set
            {
                SetValue("OtherSetting.EnableQuickBOXWorklist", value);
                this.RaisePropertyChanged("EnableQuickBOXWorklist");
            }
        }

        public bool EnableScanKeyBoardModelPatientArriver
        {
            get { return GetValue<bool>("OtherSetting.EnableScanKeyBoardModelPatientArriver"); }
        }

        /// <summary>
        /// The comma-separated device serials from the live configuration. It sets which devices
        /// start out selected and, when non-empty, which serial list PatientArrive sends.
        /// </summary>
        public string FilterDevices
        {
            get { return _configuration.GetValue<string>("TargetDevices"); }
            set
            {
                
            }
        }

        /// <summary>
        /// The same TargetDevices key as FilterDevices, read from and written to the _copy clone.
        /// QueryHis checks how many serials it holds.
        /// </summary>
        public string TargetDevices
        {
            get { return GetValue<string>("TargetDevices"); }
            set
            {
                SetValue("TargetDevices", value);
                this.RaisePropertyChanged("TargetDevices");
            }
        }

        /// <summary>
        /// Every settings read through this helper goes to the clone, so values written through
        /// SetValue are visible immediately.
        /// </summary>
        private T GetValue<T>(string key)
        {
            return _copy.GetValue<T>(key);
        }

        /// <summary>
        /// Writes into the clone and marks the calling property as dirty. CallerMemberName supplies
        /// the property name, for example "TargetDevices" when called from that setter. Both
        /// branches end with the entry set to true.
        /// </summary>
        private void SetValue<T>(string key, T value, [CallerMemberName] string caller = "")
        {
            _copy.SetValue(key, value);
            bool isDirty = false;
            if (!_dirtyCheck.TryGetValue(caller, out isDirty))
            {
                _dirtyCheck.Add(caller, true);
            }
            else
            {
                _dirtyCheck[caller] = true;
            }
        }

        private ObservableCollection<Device> selectedDevices;
        /// <summary>
        /// Rebuilt as a new collection by RefreshSelectedDevices. GetData fills the list only when
        /// this holds at least one device, and clears it otherwise.
        /// </summary>
        public ObservableCollection<Device> SelectedDevices
        {
            get
            {
                return selectedDevices;
            }
            set
            {
                selectedDevices = value;
                RaisePropertyChanged("SelectedDevices");
            }
        }

        private ObservableCollection<Device> _devices;

        /// <summary>
        /// The activated devices from the cache. Row and appointment building use them to resolve
        /// serial numbers into device objects.
        /// </summary>
        public ObservableCollection<Device> Devices
        {
            get
            {
                return _devices;
            }
            set
            {
                if (_devices != value)
                {
                    _devices = value;
                    RaisePropertyChanged("Devices");
                }
            }
        }
        private ObservableCollection<WorklistItemViewModel> _worklists;

        public ObservableCollection<WorklistItemViewModel> Worklists
        {
            get
            {
                return _worklists;
            }
            set
            {
                if (_worklists != value)
                {
                    _worklists = value;
                    RaisePropertyChanged("Worklists");
                }
            }
        }

        private WorklistItemViewModel _selectedWorklist;

        /// <summary>
        /// A new selection re-evaluates arrival, appointment, calling and ultrasound CanExecute.
        /// Reading MakeAppointmentCommand here also builds that child window command the first
        /// time.
        /// </summary>
        public WorklistItemViewModel SelectedWorklist
        {
            get
            {
                return _selectedWorklist;
            }
            set
            {
                if (_selectedWorklist != value)
                {
                    _selectedWorklist = value;
                    RaisePropertyChanged("SelectedWorklist");
                    this.MakeAppointmentCommand.RaiseCanExecuteChanged();
                    this.PatientArriveCommand.RaiseCanExecuteChanged();
                    this.CallingCommand.RaiseCanExecuteChanged();
                    this.USViewCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private ObservableCollection<ExamAppointment> appointments = new ObservableCollection<ExamAppointment>();
        /// <summary>
        /// The calendar range last passed to RefreshScheduleViewRange. Actions that change a
        /// worklist reuse it to reload the same range.
        /// </summary>
        private DateSpan _range;
        private string _inputHisTxt = string.Empty;
        private string _patientID = string.Empty;
        private string _cardID = string.Empty;
        private string _inpatientNo = string.Empty;
        private string _greenCard = string.Empty;
        private string _worklistUid = string.Empty;

        /// <summary>
        /// Selecting a calendar appointment selects a new row object built from its Worklist, not
        /// the matching instance in Worklists. A null appointment clears the selection, and other
        /// appointment types leave the selection as it was.
        /// </summary>
        public Appointment SelectedAppointment
        {
            get
            {
                return _selectedAppointment;
            }
            set
            {
                if (_selectedAppointment != value)
                {
                    _selectedAppointment = value;
                    RaisePropertyChanged("SelectedAppointment");
                    if (_selectedAppointment is ExamAppointment appointment)
                    {
                        this.SelectedWorklist = this.ToWorklistViewModel(appointment.Worklist);
                    }
                    else if(_selectedAppointment == null)
                    {
                        this.SelectedWorklist = null;
                    }
                }
            }
        }

        private ObservableCollection<WorklistStatus> _selectedWorkListStatus;
        public ObservableCollection<WorklistStatus> SelectedWorkListStatus
        {
            get
            {
                return _selectedWorkListStatus;
            }
            set
            {
                if (_selectedWorkListStatus != value)
                {
                    _selectedWorkListStatus = value;
                    RaisePropertyChanged("SelectedWorkListStatus");
                }
            }
        }

        private IEnumerable<EnumMemberViewModel> _availableWorklistStatus;

        public IEnumerable<EnumMemberViewModel> AvailableWorklistStatus
        {
            get
            {
                return _availableWorklistStatus ?? (_availableWorklistStatus = EnumDataSource.FromType<WorklistStatus>());
            }
        }

        public RelayCommand SelectedWorkListStatusChangedCommand
        {
            get; private set;
        }

        public RelayCommand RefreshWorkListsCommand
        {
            get; private set;
        }

        private bool _showScheduleView;
        private Appointment _selectedAppointment;

        /// <summary>
        /// Switching to the calendar clears SelectedWorklist. Row-level commands then lose their
        /// target until a calendar appointment is picked.
        /// </summary>
        public bool ShowScheduleView
        {
            get
            {
                return this._showScheduleView;
            }
            set
            {
                if (_showScheduleView != value)
                {
                    _showScheduleView = value;
                    RaisePropertyChanged("ShowScheduleView");
                    if (_showScheduleView)
                    {
                        this.SelectedWorklist = null;
                    }

                }
            }
        }

        /// <summary>
        /// Starts a full reload on a background task. Load is called without a page, so the first
        /// page is fetched.
        /// </summary>
        private void RefreshWorkLists()
        {
            Task.Run(async () => { await this.Load(); });
        }

        private int[] worklistStatusItems;

        /// <summary>
        /// Combo box selection handler. It converts the selected status entries to their integer
        /// values and stores them in worklistStatusItems. GetData builds its filter from
        /// SelectedWorkListStatus instead.
        /// </summary>
        public void RefreshWorllist(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as RadComboBox;
            var items = cb.SelectedItems != null ? cb.SelectedItems.Cast<EnumMemberViewModel>() : null;
            worklistStatusItems = items.Select(x => (int)x.Value).ToArray();
        }

        private Task<IEnumerable<Device>> getDevices;
        /// <summary>
        /// On every activation the filters are built if they do not exist yet. This is a no-op once
        /// OnViewLoaded or an earlier activation has built them.
        /// </summary>
        protected override void OnActiveChanged(bool isActive)
        {
            base.OnActiveChanged(isActive);
            if (isActive)
            {
                this.BuildFilters();
            }
        }

        /// <summary>
        /// Full reload. GetData fetches the current page, a row is built for every record, and the
        /// exam counts are fetched in parallel. The list is then replaced on the UI thread. If
        /// GetData returns null (disconnected or failed) the list is cleared. Errors are shown and
        /// logged, and busy is cleared in the finally block.
        /// </summary>
        private async Task Load(int[] items = null)
        {
            try
            {
                this.ExecuteOnUIThread(() => { this.IsBusy = true; }, DispatcherPriority.ApplicationIdle);
                var worklists = await GetData(items);
                if (worklists != null)
                {
                    IEnumerable<WorklistItemViewModel> workListItems = null;
                    workListItems = this.ToWorklistViewModel(worklists);
                    // The lazy iterator is materialized here. The exam counts below are then
                    // written to the same row instances that end up in the list; re-enumerating
                    // ToWorklistViewModel would build fresh rows without counts.
                    var wl = new ObservableCollection<WorklistItemViewModel>(workListItems);

                    // The tasks array keeps wl's order, and Task.WhenAll returns results in task
                    // order, so hasExamCounts[i] belongs to wl[i].
                    var tasks = wl.Select(w => _worklistService.GetExamCount(w.Uid)).ToArray();

                    var hasExamCounts = await Task.WhenAll(tasks);
                    for (int i = 0; i < wl.Count; i++)
                    {
                        wl[i].HasExamCount = hasExamCounts[i];
                    }

                    this.ExecuteOnUIThread(() =>
                    {
                        // This replacement is queued after the one GetData queued, so the rows
                        // that end up displayed are these rows with exam counts. They are shown
                        // even when GetData cleared the list for lack of selected devices.
                        this.Worklists = new ObservableCollection<WorklistItemViewModel>(wl);
                    }, DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    this.ExecuteOnUIThread(() => { this.Worklists?.Clear(); }, DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception e)
            {
                ShowMessage(e.Message);
                _log.Error(e);
            }
            finally
            {
                this.ExecuteOnUIThread(() => { this.IsBusy = false; }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Fetches one page from the server with the current filter and converts its times to UTC.
        /// It updates the paging properties and, when devices are selected, shows the rows without
        /// exam counts. It returns the raw records, or null when disconnected, when the page has no
        /// data or when an error occurred. The page index comes from ints[0], or 0 when ints is
        /// null.
        /// </summary>
        private async Task<IEnumerable<Worklist>> GetData(int[] ints = null)
        {
            try
            {
                this.ExecuteOnUIThread(() => { this.IsBusy = true; }, DispatcherPriority.ApplicationIdle);
                int pIndex = 0;
                if (ints != null)
                {
                    pIndex = ints[0];
                }

                if (IsConnected)
                {
                    // The selected statuses are sent as their integer values.
                    int[] target = SelectedWorkListStatus.Select(x => (int)x).ToArray();
                    // SelectedFilter must already be set, because Label is read without a null
                    // check. BuildFilters ensures this before any Load runs.
                    WorklistFilter worklistFilter = new WorklistFilter
                    {
                        TimeRange = new TimeRange
                        {
                            From = this.SelectedFilter?.TimeRange?.From?.ToUniversalTime(),
                            To = this.SelectedFilter?.TimeRange?.To?.ToUniversalTime()
                        },
                        WorkListStatusArray = target,
                        Label = this.SelectedFilter.Label,
                        PageIndex = pIndex,
                        PageSize = this.PageSize,
                        FuzzySearch = this.FuzzySearch
                    };
                    // 选择用户、 仅获取该用户激活的设备下、该用户医院下的的预约检查
                    if (_UserManager?.CurrentUser?.InstitutionId != null)
                    {
                        var institution= await _institutionService.QueryByInstitutionIdAsync(
                            _UserManager?.CurrentUser?.InstitutionId, null);
                        worklistFilter.InstitutionId= institution?.ID;
                    }
                    PaginationResponse<Worklist> pageWorkList = await _worklistService.GetWorkListPage(worklistFilter);
                    this.ExecuteOnUIThread(() =>
                    {
                        this.PageCount = pageWorkList.PageCount;
                        this.PageIndex = pageWorkList.PageIndex;
                        this.ItemsCount = pageWorkList.ItemsCount;
                    }, DispatcherPriority.ApplicationIdle);
                    var worklists = pageWorkList.Data;
                    if (worklists != null)
                    {
                        await Task.Run(() =>
                        {
                            // With no selected devices the list is cleared instead of filled. The
                            // records are still returned, and Load shows them anyway.
                            if (this.SelectedDevices != null && this.SelectedDevices.Count > 0)
                            {
                                IEnumerable<WorklistItemViewModel> workListItems = null;
                                workListItems = this.ToWorklistViewModel(worklists);
                                this.ExecuteOnUIThread(() =>
                                {
                                    this.Worklists = new ObservableCollection<WorklistItemViewModel>(workListItems);
                                }, DispatcherPriority.ApplicationIdle);
                            }
                            else
                            {
                                // This Clear is marshalled to the UI thread through
                                // ExecuteOnUIThread.
                                this.ExecuteOnUIThread(() => { this.Worklists?.Clear(); }, DispatcherPriority.ApplicationIdle);
                            }
                        });
                        return worklists;
                    }
                    else
                    {
                        // When the page has no data, the list is cleared directly on the current
                        // thread, not through the dispatcher.
                        this.Worklists?.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                this.ShowErrorMessage(e);
            }
            finally
            {
                this.ExecuteOnUIThread(() => { this.IsBusy = false; }, DispatcherPriority.ApplicationIdle);
            }
            return null;
        }

        /// <summary>
        /// Stores activation info for the current service session in _ai. It runs once per view
        /// load on a background task.
        /// </summary>
        private async Task LoadIsNotLicDevice()
        {
            _ai = await this._serviceManager.GetActivationInfoAsync();
        }
        /// <summary>
        /// Copies the cached activated devices into Devices and recomputes the selected devices,
        /// both on the UI thread. A null or empty cache leaves Devices untouched.
        /// </summary>
        private async Task LoadDevices()
        {
            var activatedDevices = FSCache.Get<IEnumerable<Device>>("CurrentUserActivatesDevice");
            if (activatedDevices?.Any() ==true)
            {
                ExecuteOnUIThread(() =>
                {
                    Devices = new ObservableCollection<Device>(activatedDevices);
                    RefreshSelectedDevices();
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Picks the selected devices out of Devices. An empty filter string selects all devices.
        /// Otherwise a device is kept when its serial appears anywhere in the comma-separated text.
        /// Because this is a substring test, serial "A1" also matches inside "A12,B3". Each rebuilt
        /// collection gets the change handler attached.
        /// </summary>
        private void RefreshSelectedDevices()
        {

            if (Devices != null)
            {
                if (!String.IsNullOrWhiteSpace(FilterDevices))
                {
                    SelectedDevices = new ObservableCollection<Device>(Devices.Where(d => FilterDevices.Contains(d.SerialNumber)));
                }
                else
                {
                    SelectedDevices =new ObservableCollection<Device>(Devices);
                }
                SelectedDevices.CollectionChanged += SelectedDevices_CollectionChanged;
            }
        }

        /// <summary>
        /// Adding, removing or clearing devices rewrites the filter string and reloads the list.
        /// Replace and Move actions are ignored.
        /// </summary>
        private void SelectedDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset)
            {
                SetFilterDevices(SelectedDevices);
                this.RefreshWorkLists();
            }
        }

        /// <summary>
        /// Joins the device serials with commas. For example A1 and B2 give "A1,B2", because the
        /// trailing comma is trimmed. A null or empty sequence gives null. Errors are logged and
        /// shown through the message service on the UI thread.
        /// </summary>
        private void SetFilterDevices(IEnumerable<Device> devices)
        {
            try
            {
                if (devices == null || (devices != null && devices.Count() == 0))
                {
                    FilterDevices = null;
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var device in devices)
                    {
                        sb.Append(device.SerialNumber);
                        sb.Append(",");
                    }
                    FilterDevices = sb.ToString().TrimEnd(',');
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ExecuteOnUIThread(() =>
                {
                    _messageService.ShowMessage(ex.Message);
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Wraps a record in a row view model and hands it the current device list, which is null
        /// before devices load.
        /// </summary>
        private WorklistItemViewModel ToWorklistViewModel(Worklist w)
        {
            if (Devices == null)
            {
                return new WorklistItemViewModel(_container, w, null);
            }
            else
            {
                return new WorklistItemViewModel(_container, w, Devices);
            }
        }

        /// <summary>
        /// Lazy iterator. Each enumeration builds new row instances, so callers that need stable
        /// rows materialize it first.
        /// </summary>
        private IEnumerable<WorklistItemViewModel> ToWorklistViewModel(IEnumerable<Worklist> worklists)
        {
            foreach (var worklist in worklists)
            {
                yield return ToWorklistViewModel(worklist);
            }
        }

        /// <summary>
        /// Turns calendar records into 15-minute appointments. A record starting at 09:00 local
        /// time runs to 09:15. TimeBegin must have a value; RefreshScheduleViewRange only passes
        /// records that ShowInScheduleView accepted, and that check requires it.
        /// </summary>
        private IEnumerable<ExamAppointment> ToAppointment(IEnumerable<Worklist> worklists)
        {
            foreach (var worklist in worklists)
            {
                var begin = worklist.TimeBegin.Value.ToLocalTime();
                var appointment = new ExamAppointment
                {
                    Subject = $"{worklist.Patient?.FullName}({worklist.Patient?.DisplayGender})",
                    Start = begin,
                    End = begin.AddMinutes(15),
                    Worklist = worklist
                };
                if (Devices != null && !string.IsNullOrEmpty(worklist.TargetDevice))
                {
                    // The target device text may list several serials separated by comma, bar or
                    // semicolon. "A1|B2" adds two resources when both serials are among the loaded
                    // devices, and unknown serials are skipped.
                    var deviceSns = worklist.TargetDevice.Split(new char[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < deviceSns.Length; i++)
                    {
                        var deviceSN = deviceSns[i];
                        var dev = Devices.FirstOrDefault(dv => dv.SerialNumber == deviceSN);
                        if (dev != null)
                        {
                            var resource = FsDeviceToAppointmentResource(dev);
                            appointment.Resources.Add(resource);
                        }
                    }
                }
                yield return appointment;
            }
        }

        /// <summary>
        /// Maps a device to a calendar resource. ResourceName is the serial, and the display name
        /// falls back to the serial when the device has none.
        /// </summary>
        private static Resource FsDeviceToAppointmentResource(Device device)
        {
            return new Resource(device.DisplayName, "Device")
            {
                DisplayName=device.DisplayName??device.SerialNumber,
                ResourceName = device.SerialNumber
            };
        }

        public ObservableCollection<ExamAppointment> Appointments
        {
            get { return appointments; }
            set
            {
                if (appointments != value)
                {
                    appointments = value;
                    RaisePropertyChanged("Appointments");
                }
            }
        }

        public RelayCommand PatientArriveCommand
        {
            get; private set;
        }

        public RelayCommand CancelAppointmentCommand
        {
            get; private set;
        }

        /// <summary>
        /// Opens the box through a custom-scheme URI handed to the shell, only when
        /// EnableQuickBOXWorklist is on in the clone. Both values are URI-escaped, and null becomes
        /// an empty string. It waits 100 ms before launching. Failures are only logged and never
        /// reach the caller, since the method is async void.
        /// </summary>
        private async void OpenBoxProcess(string worklistuid, string deviceSerial)
        {
            try
            {
                if (EnableQuickBOXWorklist)
                {
                    _log.Info("OpenBoxProcess - worklistuid:" + worklistuid + ",deviceSerial:" + deviceSerial);
                    await Task.Delay(100);
                    Process.Start(new ProcessStartInfo(
                            $"velmetec-box://box.example/exam/start/v1?worklistId={Uri.EscapeDataString(worklistuid ?? string.Empty)}&deviceSerial={Uri.EscapeDataString(deviceSerial ?? string.Empty)}")
                    { UseShellExecute = true });
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        /// <summary>
        /// Marks the selected patient as arrived. It needs a selected row, which CanPatientArrive
        /// checks; a null selection throws and ends in an error notification. Without a target
        /// device, the edit window opens with mode 3 and nothing is sent. An audit entry is written
        /// for both outcomes.
        /// </summary>
        private async void PatientArrive(bool isRetry = false)
        {
            try
            {
                if (SelectedWorklist.TargetDevice == null)
                {
                    this.EditAppointmentCommand?.Execute(Tuple.Create(SelectedWorklist, 3));
                    return;
                }
                IsBusy = true;
                string deviceSN = SelectedWorklist.TargetDevice?.SerialNumber;
                // When the configuration holds any serial list, the whole list replaces the row's
                // own device serial. With "A1,B2" configured, the string "A1,B2" is sent, not one
                // serial.
                if (!string.IsNullOrEmpty(FilterDevices))
                {
                    deviceSN = FilterDevices;
                }
                bool success = await _worklistService.PatientArrived(
                    SelectedWorklist.Uid,
                    _UserManager?.CurrentUser,
                    DateTimeOffset.Now, true, deviceSN);

                if (success)
                {
                    RefreshWorkList(SelectedWorklist);

                    RefreshScheduleViewRange(_range);
                    // OpenBoxProcess is async void, so this task completes as soon as the launch
                    // method reaches its first await. It does not wait for the launch.
                    await Task.Run(()=> {
                        if (SelectedWorklist != null)
                        {
                            if (Equals("X", SelectedWorklist.TargetDevice?.Model)  || Equals(true, SelectedWorklist.TargetDevice?.SerialNumber.Contains("F8")))
                            {
                                OpenBoxProcess(SelectedWorklist.Uid, SelectedWorklist.TargetDevice.SerialNumber);
                            }
                            
                        }
                    });      
                }
                else
                {
                    base.ShowNotification(NotificationType.Information, SelectedWorklist.Code??"", "[" + SelectedWorklist.FullName + "]激活到诊失败。");

                }
                await _UserManager.CreateAuditLog(new AuditLog()
                {
                    Place = "检查预约管理",
                    Operate = $"激活到诊预约,预约ID:{SelectedWorklist?.Uid},患者ID:{SelectedWorklist?.Patient?.ID},患者姓名:{SelectedWorklist?.Patient?.FullName}",
                    Result = success ? "成功" : "失败"
                });
                this.ExecuteOnUIThread(() =>
                {
                    // Raising SelectedWorklist makes bindings re-read the row after its state
                    // changed, even though the reference is the same.
                    this.RaisePropertyChanged("SelectedWorklist");
                    this.PatientArriveCommand.RaiseCanExecuteChanged();
                    this.MakeAppointmentCommand.RaiseCanExecuteChanged();
                    this.CancelAppointmentCommand.RaiseCanExecuteChanged();
                }, DispatcherPriority.ApplicationIdle);
            }
            catch (Exception e)
            {
                this.ShowErrorNotification(e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Arrival is allowed only for a selected row that reports it can fire the arrival event.
        /// </summary>
        private bool CanPatientArrive()
        {
            return SelectedWorklist?.CanFirePatientArrived() ?? false;
        }

        /// <summary>
        /// Each read of this property builds a new RelayCommand. The command asks the server
        /// whether a recheck is allowed for the selected row. If so, it reloads the row and opens
        /// the new-appointment window with the record and mode 1. If not, it shows a warning.
        /// </summary>
        public RelayCommand RecheckCommand
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    if (SelectedWorklist != null)
                    {
                        if (await _worklistService.RecheckVerify(SelectedWorklist.Uid))
                        {
                            var worklist = await this.SelectedWorklist.Refresh();
                            if (worklist != null)
                            {
                                this.NewAppointmentCommand?.Execute(new Tuple<Worklist, int>(worklist, 1));
                            }
                        }
                        else
                        {

                            base.ShowNotification(NotificationType.Warning, Telvevan.FSConnect.Localization.Resources.Worklist_Message_MakeAnotherAppointmentToConfirm, Telvevan.FSConnect.Localization.Resources.Worklist_Message_DontRepeatAppointment);

                        }
                    }
                }, CanRecheck);
            }
        }

        private bool CanRecheck()
        {
            return SelectedWorklist?.CanRecheck() ?? false;
        }

        /// <summary>
        /// Built once on first access. The modal date-picker window can open only when
        /// CanOpenAppointment allows it, and its result goes to MakeAppointmentCallback.
        /// </summary>
        public RelayCommand MakeAppointmentCommand
        {
            get
            {
                if (_openAppointment == null)
                {
                    _openAppointment =
                        this._container.Resolve<ChildWindowCommand>(
                            new NamedParameter("options", new OpenWindowOptions()
                            {
                                View = "MakeAppointmentView",
                                Size = new Size(624d, 468d),
                                Title = Telvevan.FSConnect.Localization.Resources.Label_SelectAppointmentDate,
                                OpenModal = true,
                                CanClose = true,
                                CanExecute = CanOpenAppointment,
                                Callback = this.MakeAppointmentCallback
                            }));
                }
                return _openAppointment;
            }
        }

        /// <summary>
        /// Acts only when the window returned true with a row as payload. It refreshes that row and
        /// the calendar range, then re-evaluates the row commands on the UI thread. Cancel or other
        /// payloads do nothing.
        /// </summary>
        private async void MakeAppointmentCallback(ChildWindowResult result)
        {
            if (result.Result.HasValue && result.Result.Value && result.Payload is WorklistItemViewModel)
            {
                try
                {
                    IsBusy = true;
                    WorklistItemViewModel wl = (WorklistItemViewModel)result.Payload;
                    RefreshWorkList(wl);

                    RefreshScheduleViewRange(_range);

                    this.ExecuteOnUIThread(() =>
                    {
                        RaisePropertyChanged("SelectedWorklist");
                        this.PatientArriveCommand.RaiseCanExecuteChanged();
                        this.MakeAppointmentCommand.RaiseCanExecuteChanged();
                        this.CancelAppointmentCommand.RaiseCanExecuteChanged();
                    }, DispatcherPriority.ApplicationIdle);
                }
                catch (Exception e)
                {
                    this.ShowErrorNotification(e);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }
        private ChildWindowCommand _newPatient;
        /// <summary>
        /// Built once on first access. The quick patient window can open only while
        /// EnableWorklistFastCreation is on in the live configuration. Its result goes to
        /// PatientCreated with isRetry true, so the EPOS warning check applies.
        /// </summary>
        public RelayCommand FastCreateCommand
        {
            get
            {
                if (this._newPatient == null)
                {
                    this._newPatient =
                        this._container.Resolve<ChildWindowCommand>(
                            new NamedParameter("options", new OpenWindowOptions()
                            {
                                View = "QuickCreatPatientView",
                                Size = new Size(800d, 660d),
                                Title = Telvevan.FSConnect.Localization.Resources.Title_ChildWindow_Create_Paitent,
                                Callback = obj =>this.PatientCreated(obj,true),
                                CanExecute = ()=> {
                                    return _configuration.GetValue<bool>("EnableWorklistFastCreation");
                                }
                            }));
                }
                return this._newPatient;
            }
        }

        /// <summary>
        /// Settings-bound visibility flag. It reads the live configuration, and
        /// _configuration_Changed raises a change for it.
        /// </summary>
        public bool ShowFastCreate
        {
            get
            {
                return _configuration.GetValue<bool>("EnableWorklistFastCreation");
            }
        }

        public bool ShowNewAppointment
        {
            get
            {
                return _configuration.GetValue<bool>("EnableNewAppointment");
            }
        }

        public bool ShowHISCalling
        {
            get
            {
                return _configuration.GetValue<bool>("EnableCalling");
            }
        }

        public bool ShowSearchFromHIS
        {
            get
            {
                return _configuration.GetValue<bool>("EnableSearchHIS");
            }
        }

        /// <summary>
        /// Not among the properties _configuration_Changed re-raises, so its binding keeps the
        /// value read when it was first bound.
        /// </summary>
        public bool ShowUSView
        {
            get
            {
                return _configuration.GetValue<bool>("EnableUSView");
            }
        }

        /// <summary>
        /// Read from the clone. It turns on the last-exam warning shown before a new patient's
        /// worklist is created.
        /// </summary>
        public bool EPOSWarnEnable
        {
            get
            {
                return _copy.GetValue<bool>("OtherSetting.EPOSWarnEnable");
            }
        }

        private Size EValueViewSize { get; set; } = new Size(560d, 340d);
        private ChildWindowCommand _alertMessageCommand;

        /// <summary>
        /// Opens a modal alarm window for the patient's last exam, on the UI thread, with a fresh
        /// window command each time. The payload list holds the continue action first and then four
        /// strings: exam date, CAP with dB/m, stiffness with kPa and the intercostal space
        /// description (empty when unset). A CAP median of 250 gives "250dB/m".
        /// </summary>
        private void OpenQCAlarmView(Exam exam, Action continueCall)
        {
            this.ExecuteOnUIThread(() => {

                this._alertMessageCommand =
                  this._container.Resolve<ChildWindowCommand>(
                      new NamedParameter("options",
                          new OpenWindowOptions()
                          {
                              View = "EValueAlarmView",
                              Size = EValueViewSize,
                              Title = "QCThird",
                              OpenModal = true,
                              HiddenHeader = true,
                              CanClose = true,
                              CanExecute = () => { return true; },
                              Callback = null
                          }));

                List<object> list = new List<object>();
                list.Add(continueCall);
                string sp = string.Empty;
                if (exam.IntercostaleSpace.HasValue)
                {
                    sp = new EnumHelper().GetEnumDescription(exam.IntercostaleSpace);
                }
                string cap = exam.CAPMedian.ToString();
                // When IsEnhancedAlgorithm is true, the enhanced CAP mean replaces the CAP median.
                if (exam.IsEnhancedAlgorithm == true)
                {
                    cap = exam.EnhancedCapMean.ToString();
                }
                list.Add(new string[] {
                    exam.Date.ToString(),
                    $"{cap}dB/m",
                    $"{exam.StiffnessMedian.ToString()}kPa",
                    sp
                });
                _alertMessageCommand?.Execute(list);

            }, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Handles the result of the new-patient and new-appointment windows. Dialogs call it with
        /// isRetry true. The local invokeAction calls it again with isRetry false, so continuing
        /// from the alarm window skips the warning check and goes on to create the worklist. The
        /// real work runs in CreateWorklist on a background task, and the list reloads afterwards
        /// whether it succeeded or failed.
        /// </summary>
        private void PatientCreated(ChildWindowResult obj, bool isRetry = false)
        {
            try
            {
                void invokeAction()
                {
                    PatientCreated(obj, false);
                }

                async Task CreateWorklist()
                {
                    // A Patient payload comes from quick creation. A worklist is built here for
                    // that patient, unless the warning applies: isRetry is true, EPOSWarnEnable is
                    // on and the patient has at least one earlier exam. In that case only the
                    // alarm window opens.
                    if (obj.Result == true && obj.Payload is Patient p)
                    {
                        var lastResults = await FindLastExam(p);
                        if (isRetry && this.EPOSWarnEnable && lastResults != null && lastResults.Count() > 0)
                        {
                            OpenQCAlarmView(lastResults.First(), invokeAction);
                        }
                        else
                        {
                            // The new worklist starts as already arrived and active, with arrival
                            // and begin time both set to the current UTC time.
                            Worklist worklist = new Worklist();

                            worklist.PatientId = p.ID; // save db patient id

                            var now = DateTime.UtcNow;
                            worklist.TimeArrival = now;
                            worklist.TimeBegin = now;
                            worklist.IsArrived = true;
                            worklist.Active = true;

                            // The target device comes from the configured serial when set.
                            // Otherwise it is the comma-joined serials of all active loaded
                            // devices, for example "A1,B2". This branch needs Devices to be
                            // loaded; a null Devices throws and is reported by the continuation
                            // below.
                            string TargetDevice = _configuration.GetValue<string>("WorklistFastCreation.TargetDevice");
                            if (!string.IsNullOrEmpty(TargetDevice))
                            {
                                //快速登记，不支持连续激活,  选择方案1 
                                worklist.TargetDevice = TargetDevice;
                            }
                            else if (this.Devices.Any(d => d.Active == true))
                            {
                                //快速登记，不支持连续激活,  选择方案2 
                                var sbTargetDevice = new StringBuilder();
                                foreach (var dev in this.Devices.Where(d => d.Active == true))
                                {
                                    sbTargetDevice.Append(dev.SerialNumber);
                                    sbTargetDevice.Append(',');
                                }
                                worklist.TargetDevice= sbTargetDevice.ToString().TrimEnd(',');
                            }
                            if (!string.IsNullOrEmpty(_UserManager?.CurrentUser?.InstitutionId))
                            {
                                var institution = await _institutionService.QueryByInstitutionIdAsync(
                                    _UserManager?.CurrentUser?.InstitutionId, null);
                                worklist.InstitutionId = institution?.ID;
                            }
                            // The continuation reports failure or success itself. The awaited task
                            // therefore does not throw when Create fails, and the ultrasound
                            // prompt below still appears.
                            await _worklistService.Create(worklist)
                                .ContinueWith(t =>
                                {
                                    if (t.IsFaulted)
                                    {
                                        this.ShowErrorNotification(t.Exception);
                                    }
                                    else
                                    {
                                        this.ShowNotification(NotificationType.Information, $"[{p.LastName}]预约创建成功！");
                                    }
                                });

                            var openEnabled = _configuration.GetValue<bool>("EnableUSView");

                            if (p != null && openEnabled)
                            {
                                this.ExecuteOnUIThread(() =>
                                {
                                    var result = Utils.ShowQuestionMessage("选择确认开起超声引导。", "是否开起超声引导");
                                    if (result == MessageBoxResult.OK)
                                    {
                                        this.StartUSView(p);
                                    }
                                }, DispatcherPriority.ApplicationIdle);
                            }
                        }
                        return;
                    }
                    else if (obj.Result == true && obj.Payload is Worklist w)
                    {
                        if (Worklists == null)
                        {
                            Worklists = new ObservableCollection<WorklistItemViewModel>();
                        }
                        var wlvm = this.ToWorklistViewModel(w);
                        if (wlvm != null)
                        {
                            wlvm.HasExamCount = await this._worklistService.GetExamCount(wlvm.Uid);

                            this.ExecuteOnUIThread(() =>
                            {
                                if (!Worklists.Any(c => c.Uid == w.Uid))
                                {
                                    this.Worklists.Insert(0, wlvm);
                                }
                                this.RaisePropertyChanged("Worklists");
                            }, DispatcherPriority.ApplicationIdle);
                        }

                        await Task.Run(() =>
                        {
                            if (object.Equals(true, w.Active))
                            {
                                if (Equals("X", wlvm.TargetDevice?.Model) || Equals(true, wlvm.TargetDevice?.SerialNumber.Contains("F8")))
                                {
                                    this.OpenBoxProcess(wlvm.Uid, wlvm.TargetDevice.SerialNumber);
                                }
                            }
                        });

                        var openEnabled = _configuration.GetValue<bool>("EnableUSView");


                        if (w.Patient != null && openEnabled)
                        {
                            this.ExecuteOnUIThread(() =>
                            {
                                var result = Utils.ShowQuestionMessage("选择确认开起超声引导。", "是否开起超声引导");
                                if (result == MessageBoxResult.OK)
                                {
                                    this.StartUSView(w.Patient);
                                }
                            }, DispatcherPriority.ApplicationIdle);
                        }
                    }
                }

                // The continuation shows a faulted task's exception and always reloads the list.
                // Errors inside CreateWorklist never reach the catch below, which covers only the
                // synchronous setup.
                Task.Run(CreateWorklist).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        this.ShowErrorNotification(t.Exception);
                    }
                    this.RefreshWorkLists();
                });
            }
            catch (Exception e)
            {
                this.ShowMessage(e.Message);
                _log.Error(e);
            }
        }

        /// <summary>
        /// Launches the ultrasound program for a patient. Any running process with that program's
        /// name is ended first, and the executable starts from its folder under Program Files
        /// (x86). The single argument string is name|gender|birth date as yyyy-MM-dd|patient id|new
        /// image folder. For a male patient with Code P001 and no DICOM uid, the second field is 1
        /// and the fourth is P001. Errors are shown to the user.
        /// </summary>
        private void StartUSView(Patient p)
        {
            try
            {
                Process[] ps = Process.GetProcesses();
                foreach (var process in ps.Where(pr => pr.ProcessName == "USG"))
                {
                    process.Kill();
                }

                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Sonohealth", "USG");
                this._log.Info($"Starting USG from {folder}");
                var args = p.FullName?.Trim(' ') + "|" + ParseGender(p.Gender) + "|" + p.DateOfBirth?.ToString("yyyy-MM-dd") + "|" + ParsePid(p) + "|" + ParseFolder(p);
                Process.Start(new ProcessStartInfo()
                {
                    WorkingDirectory = folder,
                    FileName = folder + @"\USG.exe",
                    Arguments = args
                });
                _log.Info("USG started with args:" + args);
            }
            catch (Exception e)
            {
                this.ShowErrorMessage(e);
            }
        }
        /// <summary>
        /// Patient id for the launch arguments: the DICOM uid when set, otherwise Code, otherwise
        /// an empty string.
        /// </summary>
        private string ParsePid(Patient p)
        {
            return !string.IsNullOrEmpty(p.DicomPatientUid) ? (p.DicomPatientUid) : !string.IsNullOrEmpty(p.Code) ? (p.Code) : "";
        }
        /// <summary>
        /// Creates a folder for the patient's database ID inside the workspace "us" folder, with a
        /// subfolder named after the current local time as yyyyMMdd_HHmmss. It returns the full
        /// path of that subfolder; existing folders are reused.
        /// </summary>
        private string ParseFolder(Patient p)
        {
            var dir = this._container.Resolve<IWorkspace>().GetFolder("us");

            string foldername = $"{p.ID}";
            if (!string.IsNullOrEmpty(foldername))
            {
                return dir.CreateSubdirectory(foldername).CreateSubdirectory(DateTime.Now.ToString("yyyyMMdd_HHmmss")).FullName;    //如果文件夹不存在，就新建
            }
            return null;
        }
        /// <summary>
        /// Gender code for the launch arguments: M gives "1", F gives "0", and null or any other
        /// value gives an empty string.
        /// </summary>
        private string ParseGender(Gender? gender)
        {
            switch (gender ?? Gender.NA)
            {
                case Gender.M:
                    return "1";

                case Gender.F:
                    return "0";

                default:
                    return "";
            }
        }

        /// <summary>
        /// Making an appointment is allowed only for a selected row that reports it can make one.
        /// </summary>
        private bool CanOpenAppointment()
        {
            return SelectedWorklist?.CanMakeAppointment() ?? false;
        }

        private ChildWindowCommand _openAppointment;
        private ChildWindowCommand _newAppointment;

        /// <summary>
        /// Built once on first access. The modal appointment window can open only while
        /// EnableNewAppointment is on. Its result goes to PatientCreated with isRetry true.
        /// RecheckCommand opens it with mode 1.
        /// </summary>
        public RelayCommand NewAppointmentCommand
        {
            get
            {
                if (this._newAppointment == null)
                {
                    this._newAppointment =
                        this._container.Resolve<ChildWindowCommand>(
                            new NamedParameter("options", new OpenWindowOptions()
                            {
                                View = "NewAppointmentView",
                                Size = new Size(800d, 630d),
                                Title = Telvevan.FSConnect.Localization.Resources.Worklist_Action_NewAppointment,
                                OpenModal = true,
                                CanClose = true,
                                CanExecute = () =>
                                {
                                    return _configuration.GetValue<bool>("EnableNewAppointment");
                                },
                                Callback = (obj) => this.PatientCreated(obj, true)
                            }));
                }
                return this._newAppointment;
            }
        }

        private ChildWindowCommand _editAppointment;

        /// <summary>
        /// Built once on first access. It shares the appointment view with NewAppointmentCommand
        /// but sets no CanExecute in its options. EditWorklist passes mode 2, and PatientArrive
        /// passes the row with mode 3 when it has no target device.
        /// </summary>
        public RelayCommand EditAppointmentCommand
        {
            get
            {
                if (this._editAppointment == null)
                {
                    this._editAppointment =
                        this._container.Resolve<ChildWindowCommand>(
                            new NamedParameter("options", new OpenWindowOptions()
                            {
                                View = "NewAppointmentView",
                                Size = new Size(800d, 630d),
                                Title = Telvevan.FSConnect.Localization.Resources.Worklist_Action_EditAppointment,
                                OpenModal = true,
                                CanClose = true,
                                Callback = (result) => this.ProcessWorklist(result),
                            }));
                }
                return this._editAppointment;
            }
        }

        /// <summary>
        /// A confirmed edit reloads the whole list. A cancelled or null result does nothing.
        /// </summary>
        private void ProcessWorklist(ChildWindowResult result)
        {
            if (result.Result.HasValue && result.Result.Value == true)
            {
                this.RefreshWorkLists();
            }
        }

        public RelayCommand<object> VisibleRangeChangedCommand
        {
            get; set;
        }

        /// <summary>
        /// Reloads the calendar for the given range. The range is stored first, even when nothing
        /// loads, so later refreshes use it. Until OnViewLoaded sets getDevices nothing happens;
        /// otherwise it waits for devices, then returns if the parameter was not a DateSpan or the
        /// view is offline. Appointments are built from records whose begin time falls in the range
        /// (converted to UTC) and pass ShowInScheduleView.
        /// </summary>
        private async void RefreshScheduleViewRange(object parameter)
        {
            _range = parameter as DateSpan;
            // getDevices is set when the view loads; while it is null the calendar is not filled,
            // and when set, the query waits until devices are loaded.
            if (this.getDevices == null)
            {
                return;
            }

            await this.getDevices;

            if (_range == null || !IsConnected)
            {
                return;
            }

            IsBusy = true;
            try
            {

                IEnumerable<Worklist> worklists = await _worklistService.GetByRangeTimeBegin(_range.Start.ToUniversalTime(), _range.End.ToUniversalTime(), null);
                if (worklists != null)
                {
                    var query = worklists.Where(w => ShowInScheduleView(w));
                    base.ExecuteOnUIThread(() =>
                    {
                        // The filter and appointment building are lazy and run here on the UI
                        // thread, while the new collection is being filled.
                        Appointments = new ObservableCollection<ExamAppointment>(ToAppointment(query));
                    }, DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    // A null result sets Appointments to null on the current thread.
                    Appointments = null;
                }
            }
            catch (Exception e)
            {
                this.ShowErrorMessage(e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Only waiting records with a begin time whose TargetDevice exactly equals the serial of a
        /// loaded device appear on the calendar. A record targeting "A1,B2" never matches, even
        /// though ToAppointment can split such lists. Without loaded devices nothing appears.
        /// </summary>
        private bool ShowInScheduleView(Worklist w)
        {
            //只预检已预约状态的（0－Waiting-已预约，1-InProgress-检查中，2-Cancelled-已取消，3－Completed-已完成）
            if (w.TimeBegin.HasValue && w.Status == WorklistStatus.Waiting)
            {
                return Devices?.Any(d => d.SerialNumber == w.TargetDevice) == true;
            }
            return false;
        }

        public RelayCommand EditWorklistCommand { get; set; }

        /// <summary>
        /// Reloads the selected row from the server and opens the edit window with the fresh record
        /// and mode 2. A failed reload opens nothing.
        /// </summary>
        private async void EditWorklist()
        {
            if (SelectedWorklist != null)
            {
                var worklist = await this.SelectedWorklist.Refresh();
                if (worklist != null)
                {
                    this.EditAppointmentCommand?.Execute(new Tuple<Worklist, int>(worklist, 2));
                }
            }
        }

        /// <summary>
        /// Raw text of the HIS lookup box. Search copies it into the field chosen by
        /// SelectedHisValues and empties it afterwards.
        /// </summary>
        public string InputHisTxt
        {
            get => _inputHisTxt;
            set
            {
                _inputHisTxt = value;
                RaisePropertyChanged("InputHisTxt");
                RaisePropertyChanged("IsSearchEnabled");
                SearchCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// One of the HIS identifiers that gate IsSearchEnabled and CanSearch. Setting any of them
        /// re-raises IsSearchEnabled and the search command's CanExecute.
        /// </summary>
        public string PatientUid
        {
            get => _patientID;
            set
            {
                _patientID = value;
                RaisePropertyChanged("PatientUid");
                RaisePropertyChanged("IsSearchEnabled");
                SearchCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Also re-raises IsSearchEnabled, but IsSearchEnabled and CanSearch do not read this
        /// value.
        /// </summary>
        public string WorklistUid
        {
            get => _worklistUid;
            set
            {
                _worklistUid = value;
                RaisePropertyChanged("WorklistUid");
                RaisePropertyChanged("IsSearchEnabled");
                SearchCommand.RaiseCanExecuteChanged();
            }
        }

        public string CardID
        {
            get => _cardID;
            set
            {
                _cardID = value;
                RaisePropertyChanged("CardID");
                RaisePropertyChanged("IsSearchEnabled");
                SearchCommand.RaiseCanExecuteChanged();
            }
        }
        public string InpatientNo
        {
            get => _inpatientNo;
            set
            {
                _inpatientNo = value;
                RaisePropertyChanged("InpatientNo");
                RaisePropertyChanged("IsSearchEnabled");
                SearchCommand.RaiseCanExecuteChanged();
            }
        }
        public string GreenCard
        {
            get => _greenCard;
            set
            {
                _greenCard = value;
                RaisePropertyChanged("GreenCard");
                RaisePropertyChanged("IsSearchEnabled");
                SearchCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// True only while PatientUid, GreenCard, InpatientNo and CardID are all empty; WorklistUid
        /// and InputHisTxt do not count. When true, a filter change reloads the list.
        /// </summary>
        public bool IsSearchEnabled
        {
            get => string.IsNullOrEmpty(PatientUid) && string.IsNullOrEmpty(GreenCard) && string.IsNullOrEmpty(InpatientNo) && string.IsNullOrEmpty(CardID);
        }
        private RelayCommand _searchCmd;

        /// <summary>
        /// Built once on first access, with no CanExecute, so the search button stays enabled.
        /// </summary>
        public RelayCommand SearchCommand
        {
            get
            {
                if (this._searchCmd == null)
                {
                    this._searchCmd = new RelayCommand(this.Search);
                }

                return this._searchCmd;
            }
        }

       public RelayCommand QueryHisCommand { get; set; }

        /// <summary>
        /// The exact opposite of IsSearchEnabled: true when any of the four identifiers holds text.
        /// It gates QueryHisCommand.
        /// </summary>
        public bool CanSearch()
        {
            return !string.IsNullOrEmpty(PatientUid) || !string.IsNullOrEmpty(GreenCard) || !string.IsNullOrEmpty(InpatientNo) || !string.IsNullOrEmpty(CardID);
        }

        /// <summary>
        /// Looks up the HIS by one identifier. All identifier fields are cleared, then the typed
        /// text goes into the field chosen by SelectedHisValues. Mode 4 with input "123" sets
        /// CardID to "123" and calls QueryHISNew with only that argument filled. Mode 6 calls
        /// QueryHIS with the text as patient id. Results replace Worklists directly, and a non-null
        /// empty result still reports a count of 0. Afterwards PatientUid and the input text are
        /// emptied.
        /// </summary>
        private async void Search()
        {
            try
            {
                PatientUid = string.Empty;
                InpatientNo = string.Empty;
                WorklistUid = string.Empty;
                CardID = string.Empty;
                // The HIS queries here are sent with no device; the TargetDevices setting is left
                // as it is.
                GreenCard = string.Empty;
                IsBusy = true;
                if (SelectedHisValues == HisValuesEnums.HisValues1)
                {
                    PatientUid = InputHisTxt;
                }
                else if (SelectedHisValues == HisValuesEnums.HisValues2)
                {
                    InpatientNo= InputHisTxt;
                }
                else if (SelectedHisValues == HisValuesEnums.HisValues3)
                {
                    WorklistUid = InputHisTxt;
                }
                else if (SelectedHisValues == HisValuesEnums.HisValues4)
                {
                    CardID = InputHisTxt;
                }
                else if (SelectedHisValues == HisValuesEnums.HisValues5)
                {
                    GreenCard = InputHisTxt;
                }
                IEnumerable<Worklist> worklists = null;
                // Modes 1 to 5 use the newer multi-field query. Mode 6, or any value outside those
                // handled above, uses the single-id query.
                if (SelectedHisValues != HisValuesEnums.HisValues6)
                {
                    worklists = await _worklistService.QueryHISNew(PatientUid, InpatientNo, WorklistUid, CardID, string.Empty, GreenCard);
                }
                else
                {
                    PatientUid = InputHisTxt;
                    worklists = await _worklistService.QueryHIS(PatientUid, string.Empty);
                }
                if (worklists != null)
                {
                    int count = worklists.Count();
                    Worklists = new ObservableCollection<WorklistItemViewModel>(ToWorklistViewModel(worklists));
                    ShowNotification(NotificationType.Information, string.Format(Telvevan.FSConnect.Localization.Resources.Message_PatientInfo_Found, count));
                }
                else
                {
                    ShowNotification(NotificationType.Information, Telvevan.FSConnect.Localization.Resources.Message_PatientInfo_NotFound);
                }
                PatientUid = string.Empty;
                InputHisTxt = string.Empty;
            }
            catch (Exception e)
            {
                this.ShowErrorMessage(e);
            }
            finally
            {
                base.ExecuteOnUIThread(() => { IsBusy = false; }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Arrival by HIS lookup for the current PatientUid against TargetDevices from the clone. A
        /// missing or multi-serial binding only shows a message and the lookup continues. The
        /// newest result by Ts is taken. When devices are loaded, the first device whose serial
        /// occurs in TargetDevices is used. A row that already has an exam stops with a warning.
        /// </summary>
        private async void QueryHis()
        {
            try
            {
                IsBusy = true;
                if (!string.IsNullOrEmpty(TargetDevices))
                {
                    string[] TargetDs= TargetDevices.Split(',');
                    // Split always yields at least one entry, so the check depends on the length:
                    // "A1,B2" gives two entries and the multi-device message, while "A1" passes
                    // silently.
                    if(TargetDs.Any()&& TargetDs.Length!=1)
                    {
                        this.ShowMessage("客户端绑定了多个设备，请在“设置-通用”中检查设备绑定情况");
                    }
                }
                else
                {
                    this.ShowMessage("客户端未绑定设备，请在“设置-通用”中检查设备绑定情况");
                }
                var SearchWorklists = (await _worklistService.QueryHIS(PatientUid,TargetDevices)).ToList();
                if (SearchWorklists.Any())
                {
                    var SearchWorklist = SearchWorklists.OrderByDescending(r => r.Ts).FirstOrDefault();
                    WorklistItemViewModel worklist = new WorklistItemViewModel(_container, SearchWorklist, Devices);
                    if (Devices != null)
                    {
                        // This is a substring match on the serial list, so it picks the first
                        // loaded device whose serial occurs anywhere in TargetDevices. With no
                        // match a null serial is sent.
                        var devChoose = Devices.FirstOrDefault(d => TargetDevices.Contains(d.SerialNumber));
                        if (worklist.Exam != null)
                        {
                            this.ShowNotification(NotificationType.Warning, "检查已完成，请勿重复激活到诊！");
                            return;
                        }
                        IsBusy = true;
                        bool success = await _worklistService.PatientArrived(
                            worklist.Uid,
                            _UserManager?.CurrentUser,
                            DateTimeOffset.Now, true, devChoose?.SerialNumber);

                        // Only failure is reported. A successful arrival shows nothing here and
                        // relies on the server push to update the list.
                        if (!success)
                        {
                            this.ShowNotification(NotificationType.Information, worklist?.Patient?.Code ?? "", $"[{worklist?.Patient?.FullName}]激活到诊失败。");
                        }
                    }
                }
                PatientUid = string.Empty;
            }
            catch (Exception e)
            {
                this.ShowErrorMessage(e);
                this._log.Error(e);
            }
            finally
            {
                base.ExecuteOnUIThread(() => { IsBusy = false; }, DispatcherPriority.ApplicationIdle);
            }
        }

        private RelayCommand _callingCmd;

        public RelayCommand CallingCommand
        {
            get
            {
                if (this._callingCmd == null)
                {
                    this._callingCmd = new RelayCommand(this.Calling,this.CanCalling);
                }

                return this._callingCmd;
            }
        }

        private bool CanCalling()
        {
            return SelectedWorklist != null;
        }
        /// <summary>
        /// Sends a calling announcement for the selected row. Name, code, check-in number and
        /// masked phone tail come from the row and patient. Content text and location come from
        /// configuration. Content containing "{{" is rendered as a DotLiquid template with the
        /// item's properties as data before it is queued. Any failure, such as a missing patient,
        /// is only logged.
        /// </summary>
        private void Calling()
        {
            //叫号： {{Name}} {{Code}} {{Checkin}} 请到 {{Location}} 号房

            try
            {
                string WorklistUid = SelectedWorklist?.Uid;
                Patient patient = SelectedWorklist?.Patient;
                string Content = _configuration.GetStringValue("CallingContent");
                string Location = _configuration.GetStringValue("CallingLocation");

                string CheckinNo = SelectedWorklist?.CheckinNo;
                var callingItem = new CallingItem()
                {
                    Name = patient.LastName,
                    Code = patient.Code,
                    Content = Content,
                    Location = Location,
                    WorklistUid = WorklistUid,
                    TimeStamp = DateTimeOffset.Now,
                    Contact = this.GetPhoneTail(patient.Contact),
                    CheckinNo = CheckinNo
                };
                if (Content?.Contains("{{") == true)
                {
                    callingItem.Content = ParseDotLiquidData(Content, callingItem);
                }
                this._hisCallingService.Queue(callingItem);
                ShowNotification(NotificationType.Information, "叫号信息发送成功。");
            }
            catch (Exception exp)
            {
                _log.Error(exp);
            }

        }

        /// <summary>
        /// Keeps the last four characters of the contact and puts a space before each. "5550123"
        /// becomes " 0 1 2 3". Contacts shorter than four characters, empty strings and null are
        /// returned unchanged.
        /// </summary>
        private string GetPhoneTail(string contact)
        {
            if (!string.IsNullOrEmpty(contact))
            {
                if (contact.Length >= 4)
                {
                    var phone = contact.Substring(contact.Length - 4, 4);
                    StringBuilder s = new StringBuilder();
                    for (int i = 0; i < phone.Length; i++)
                    {
                        s.Append(" ");
                        s.Append(phone[i]);
                    }
                    return s.ToString();
                }
                else
                {
                    return contact;
                }
            }
            return contact;
        }

        /// <summary>
        /// Parses the text as a DotLiquid template and renders it with a hash built from the
        /// object's public properties. The template is parsed again on every call.
        /// </summary>
        private static string ParseDotLiquidData(string src, object data)
        {
            var template = DotLiquid.Template.Parse(src);
            var hash = DotLiquid.Hash.FromAnonymousObject(data);
            return template.Render(hash);

        }

        private RelayCommand _USViewCommand;

        /// <summary>
        /// Built once on first access. It is enabled whenever a row is selected, and
        /// SelectedWorklist re-raises its CanExecute.
        /// </summary>
        public RelayCommand USViewCommand
        {
            get
            {
                if (this._USViewCommand == null)
                {
                    this._USViewCommand = new RelayCommand(this.USView, this.CanUSView);
                }

                return this._USViewCommand;
            }
        }

        private bool CanUSView()
        {
            return SelectedWorklist != null;
        }

        /// <summary>
        /// Starts the ultrasound program for the selected row's patient. A row without a patient
        /// does nothing.
        /// </summary>
        private void USView()
        {
            if (SelectedWorklist != null && SelectedWorklist.Patient != null)
            {
                StartUSView(SelectedWorklist.Patient);
            }
        }
    }
}
