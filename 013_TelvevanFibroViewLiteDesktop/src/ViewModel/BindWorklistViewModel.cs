/*
 * Lets the user link the exam handed in through the dialog payload to one worklist entry, then
 * writes that link back. When the view loads, it reads the exam, seeds the search text, builds the
 * time filters and status checkboxes, and loads the worklists. GetData turns the selected filter,
 * the checked statuses, the device switch and the institution into a WorklistFilter.
 * LoadWorklistData wraps the results in item view models, adds exam counts and drops other-patient
 * entries when asked. Confirming updates the chosen worklist and the exam, puts the worklist in
 * the payload and closes the dialog with true.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model.Enum;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Model;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class BindWorklistViewModel : ViewModelBase
    {
        private readonly IWorklistService _worklistService;
        private readonly IExamService _examService;
        private readonly IUserManager _userManager;
        private readonly IInstitutionService _institutionService;
        private readonly IMessageService _msgService;

        /// <summary>
        /// Set by the first load in GetData; until then RefreshDateCommand does nothing, so date
        /// changes only reload after the initial query has run.
        /// </summary>
        private bool isLoaded;
        /// <summary>
        /// Bound list; it is replaced as a whole after each load rather than edited in place, and
        /// cleared when a load returns nothing.
        /// </summary>
        private ObservableCollection<WorklistItemViewModel> worklistItems = new ObservableCollection<WorklistItemViewModel>();
        private WorklistItemViewModel selectedWorklistItem;
        private string searchText;
        /// <summary>
        /// Free-text search sent with every worklist query; prefilled from the exam's code, or from
        /// its name when the code is blank.
        /// </summary>
        private string fuzzySearch;
        private ObservableCollection<ExamFilter> _filters;
        private ExamFilter _selectedFilter;
        private ObservableCollection<SelectItemBase> _worklistStatusItems;

        /// <summary>
        /// 跳转-只看设备关联
        /// </summary>
        private bool selectedDevice = true;
        /// <summary>
        /// 是否不显示非本人预约
        /// </summary>
        private bool isNotOwnOrigin = true;

        public BindWorklistViewModel(IServiceContainer container) : base(container)
        {
            _container = container;
            _worklistService = container.Resolve<IWorklistService>();
            _userManager = container.Resolve<IUserManager>();
            _institutionService = container.Resolve<IInstitutionService>();
            _examService = container.Resolve<IExamService>();
            _msgService = container.Resolve<IMessageService>();

            RefreshDateCommand = new RelayCommand(OnRefreshDateCommandExecuteAsync);
            RefreshWorkListsCommand = new RelayCommand(OnRefreshWorkListsCommandExecuteAsync);
            SettingCommand = new RelayCommand(OnSettingCommandExecuteAsync, !IsBusy);
            CancelCommand = new RelayCommand(OnCancelCommandExecute);
        }

        /// <summary>
        /// 确定选中的预约单.
        /// </summary>
        private async void OnSettingCommandExecuteAsync()
        {
            // A selected row that carries a worklist is required; otherwise a warning is shown and
            // the dialog stays open.
            if (SelectedWorklistItem?.Worklist == null)
            {
                ShowNotification(Core.Presentation.NotificationType.Warning, "请选择关联的预约单!");
                return;
            }
            IsBusy = true;
            var exam = CurrentExam.GetExam();
            // The worklist is fetched again by Uid, so the update starts from the stored record
            // rather than from the row shown in the list.
            var worklist = await _worklistService.GetById(SelectedWorklistItem?.Worklist.Uid);
            // Arrival time is stamped with the current UTC time only when the worklist is flagged
            // as arrived; in every other case it is cleared.
            worklist.TimeArrival = worklist.IsArrived == true ? DateTime.UtcNow : (DateTime?)null;
            worklist.TargetDevice = exam.DeviceSerialNumber;
            // Worklist status follows the exam's report state: published maps to the
            // finished-and-published status, recalled maps to the recall status, and anything else
            // maps to plain finished.
            if (exam.ReportStatus == ReportStatus.Published)
                worklist.Status = WorklistStatus.FinishAndReportPublished;
            else if (exam.ReportStatus == ReportStatus.Recall)
                worklist.Status = WorklistStatus.ReportIsrecall;
            else
                worklist.Status = WorklistStatus.Finish;

            worklist.ExamUid = exam.ExamUID;
            // The user's InstitutionId is resolved to an institution record, and that record's ID
            // is what is stored; a lookup returning null leaves the worklist's InstitutionId null.
            if (!string.IsNullOrEmpty(_userManager?.CurrentUser?.InstitutionId))
            {
                var institution = await _institutionService.QueryByInstitutionIdAsync(_userManager?.CurrentUser?.InstitutionId, null);
                worklist.InstitutionId = institution?.ID;
            }
            // The worklist is saved first; UpdateExam then copies its patient and department
            // fields onto the exam named by ExamUid.
            await _worklistService.Update(worklist);//update worklist
            await UpdateExam(worklist);
            IsBusy = false;

            // The caller receives the updated worklist through the payload, and closing with true
            // signals a confirmed link.
            ViewContainer.Payload = worklist;
            ViewContainer?.Close(true);
        }

        /// <summary>
        /// 取消选择.
        /// </summary>
        private void OnCancelCommandExecute()
        {
            // Closing with false tells the caller nothing was linked; nothing is written here.
            IsBusy = false;
            ViewContainer?.Close(false);
        }

        /// <summary>
        /// 刷新列表.
        /// </summary>
        private async void OnRefreshWorkListsCommandExecuteAsync()
        {
            await LoadWorklistData();
        }

        /// <summary>
        /// 刷新日期.
        /// </summary>
        private async void OnRefreshDateCommandExecuteAsync()
        {
            // Ignored until the first load has run; see isLoaded.
            if (isLoaded)
                await LoadWorklistData();
        }

        /// <summary>
        /// 刷新预约单状态
        /// </summary>
        private async void OnRefreshStatusCommandExecutedAsync()
        {
            await LoadWorklistData();
        }

        #region Properties
        public ObservableCollection<WorklistItemViewModel> WorklistItems
        {
            get => worklistItems;
            set => SetProperty(ref worklistItems, value);
        }

        public WorklistItemViewModel SelectedWorklistItem
        {
            get => selectedWorklistItem;
            set => SetProperty(ref selectedWorklistItem, value);
        }

        public string SearchText
        {
            get => searchText;
            set => SetProperty(ref searchText, value);
        }

        public string FuzzySearch
        {
            get { return fuzzySearch; }
            set { SetProperty(ref fuzzySearch, value); }
        }

        public bool SelectedDevice
        {
            get => selectedDevice;
            set => SetProperty(ref selectedDevice, value);
        }

        public bool IsNotOwnOrigin
        {
            get => isNotOwnOrigin;
            set => SetProperty(ref isNotOwnOrigin, value);
        }

        public ExamViewModel CurrentExam { get; private set; }

        public ObservableCollection<ExamFilter> Filters
        {
            get => _filters;
            set
            {
                _filters = value;
                OnPropertyChanged("Filters");
            }
        }

        public ExamFilter SelectedFilter
        {
            get => _selectedFilter;
            set
            {
                _selectedFilter = value;
                OnPropertyChanged("SelectedFilter");
            }
        }

        public ObservableCollection<SelectItemBase> WorklistStatusItems
        {
            get => _worklistStatusItems;
            set
            {
                _worklistStatusItems = value;
                OnPropertyChanged("WorklistStatusItems");
            }
        }
        #endregion
        #region ICommands
        public ICommand RefreshDateCommand { get; }

        public ICommand RefreshWorkListsCommand { get; }

        public ICommand SettingCommand { get; }

        public ICommand CancelCommand { get; }
        #endregion

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

            // The dialog payload must be an ExamViewModel; anything else leaves CurrentExam null.
            CurrentExam = ViewContainer.Payload as ExamViewModel;
            OnPropertyChanged("CurrentExam");

            // The code is preferred over the name: an exam whose code is blank or whitespace is
            // searched by name instead.
            FuzzySearch = (!String.IsNullOrWhiteSpace(CurrentExam?.Code)) ? CurrentExam?.Code : CurrentExam?.Name;

            BuildFilterList();

            InitWorklistStatusItems();

            // The first load uses a fixed thirty-day range and the default status set, whatever
            // the filter controls show; it is started without awaiting.
            LoadWorklistData(true);
        }

        /// <summary>
        /// Loads one page of worklists and replaces WorklistItems. Exceptions are shown and logged,
        /// and the busy flag is cleared on the UI dispatcher in every case.
        /// </summary>
        private async Task LoadWorklistData(bool isFirstLoad = false)
        {
            try
            {
                this.ExecuteOnUIThread(() => this.SetBusy(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                var workLists = await GetData(isFirstLoad);
                if (workLists != null)
                {
                    var worklistViewModels = ToWorklistViewModel(workLists);
                    var wl = new ObservableCollection<WorklistItemViewModel>(worklistViewModels);
                    // One exam-count request per worklist runs concurrently; Task.WhenAll returns
                    // results in input order, so examCountResult[i] belongs to wl[i].
                    var asyncExamCount = wl.Select((w) => _worklistService.GetExamCount(w.Uid));
                    var examCountResult = await Task.WhenAll(asyncExamCount.ToArray());
                    for(int i = 0; i < wl.Count; i++)
                    {
                        wl[i].HasExamCount = examCountResult[i];
                    }
                    // When IsNotOwnOrigin is set, items whose Origin string equals the
                    // OtherPatient enum name are dropped before the new collection is assigned on
                    // the UI thread.
                    this.ExecuteOnUIThread(() => WorklistItems = new ObservableCollection<WorklistItemViewModel>(IsNotOwnOrigin ? wl.Where(p => p.Worklist.Origin != WorkOrderOrigin.OtherPatient.ToString()) : wl), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    // A null result empties the list; GetData also returns null after an error.
                    this.ExecuteOnUIThread(() => WorklistItems?.Clear(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception e)
            {
                ShowMessage(e.Message);
                _log.Error(e);
            }
            finally
            {
                this.ExecuteOnUIThread(() => this.ClearBusy(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Builds the WorklistFilter from the current UI state and asks the service for the first
        /// page of up to 48 matches; after showing any error it returns null.
        /// </summary>
        private async Task<IEnumerable<Telvevan.Core.Data.Worklist>> GetData(bool isFirstLoad)
        {
            try
            {
                this.ExecuteOnUIThread(() => this.SetBusy(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                // Local times from the selected filter are converted to UTC; the All filter has no
                // bounds, so both ends stay null.
                var filter = new WorklistFilter()
                {
                    TimeRange = new TimeRange()
                    {
                        From = SelectedFilter?.TimeRange?.From?.ToUniversalTime(),
                        To = SelectedFilter?.TimeRange?.To?.ToUniversalTime()
                    },
                    WorkListStatusArray = new int[] { (int)WorklistStatus.NotArrive, (int)WorklistStatus.Finish, (int)WorklistStatus.Cancel, (int)WorklistStatus.FinishAndReportPublished, (int)WorklistStatus.NotFoundOnHospital, (int)WorklistStatus.ReportIsrecall },
                    Devices = SelectedDevice ? CurrentExam.Device : String.Empty,
                    Label = SelectedFilter.Label,
                    PageIndex = 0,
                    PageSize = 48,
                    FuzzySearch = FuzzySearch,
                };
                // Checked status boxes replace the default status set, and none checked falls back
                // to all six statuses; for example, checking IDs 1 and 3 sends {1, 3}.
                var items = WorklistStatusItems?.Where(x => x.IsSelected).Select(x => x.ID).ToArray();
                if (items != null)
                    filter.WorkListStatusArray = items.Length == 0 ? new int[] { (int)WorklistStatus.NotArrive, (int)WorklistStatus.Finish, (int)WorklistStatus.Cancel, (int)WorklistStatus.FinishAndReportPublished, (int)WorklistStatus.NotFoundOnHospital, (int)WorklistStatus.ReportIsrecall } : items;

                // The first load ignores the filter controls: it uses the last 30 days from now in
                // UTC with no upper bound, all six statuses and a fixed label.
                if (isFirstLoad)
                {
                    filter.TimeRange = new TimeRange() { From = DateTime.UtcNow.AddDays(-30), To = null };
                    filter.WorkListStatusArray = new int[] { (int)WorklistStatus.NotArrive, (int)WorklistStatus.Finish, (int)WorklistStatus.Cancel, (int)WorklistStatus.FinishAndReportPublished, (int)WorklistStatus.NotFoundOnHospital, (int)WorklistStatus.ReportIsrecall };
                    filter.Label = "近三十天";
                    // From here on isLoaded stays true, so date refreshes start reloading.
                    isLoaded = isFirstLoad; //必须过滤一下
                }
                if (_userManager?.CurrentUser?.InstitutionId != null)
                {
                    // This is the same institution lookup as in the confirm step; the record ID,
                    // not the user's InstitutionId string, goes into the filter.
                    var institution = await _institutionService.QueryByInstitutionIdAsync(_userManager?.CurrentUser?.InstitutionId, null);
                    filter.InstitutionId = institution?.ID;
                }

                var result = await _worklistService.GetWorkListPage(filter);
                return result.Data;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
            finally
            {
                this.ExecuteOnUIThread(() => this.ClearBusy(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            return null;
        }

        private WorklistItemViewModel ToWorklistViewModel(Telvevan.Core.Data.Worklist w)
        {
            // Item view models receive the current user's active devices from the cache when they
            // are present; without a cached list, the two-argument constructor is used.
            var devices = FSCache.Get<IEnumerable<Device>>("CurrentUserActivatesDevice");
            if (devices == null)
                return new WorklistItemViewModel(_container, w);
            else
                return new WorklistItemViewModel(_container, w, devices);
        }

        /// <summary>
        /// Lazy: each item is built as the sequence is enumerated, which LoadWorklistData does once
        /// when copying it into a collection.
        /// </summary>
        private IEnumerable<WorklistItemViewModel> ToWorklistViewModel(IEnumerable<Telvevan.Core.Data.Worklist> worklists)
        {
            foreach (var item in worklists)
            {
                yield return ToWorklistViewModel(item);
            }
        }

        /// <summary>
        /// 初始化过滤条件.
        /// </summary>
        private void BuildFilterList()
        {
            // Runs once; a later view load keeps the existing filters and the user's selection.
            if (_filters != null)
                return;

            // The today, 7-day and 30-day ranges start at local midnight, the one-year range
            // starts at the current UTC instant, and All has an empty range.
            _filters = new ObservableCollection<ExamFilter>()
            {
                new ExamFilter() { Label=Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_Today, Predicate = e=> e.Date > DateTime.Now.Date.ToUniversalTime() && e.IsDeleted==null, TimeRange = new TimeRange() { From = DateTime.Today } },
                new ExamFilter() { Label=Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastSevenDays, Predicate = e=> e.Date > DateTime.Now.AddDays(-7).ToUniversalTime() && e.IsDeleted==null, TimeRange = new TimeRange() { From = DateTime.Today.AddDays(-7) } },
                new ExamFilter() { Label=Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastThirtyDays, Predicate = e=> e.Date > DateTime.Now.AddDays(-30).ToUniversalTime() && e.IsDeleted==null, TimeRange = new TimeRange() { From = DateTime.Today.AddDays(-30) } },
                new ExamFilter() { Label=Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastOneYear, Predicate = e=> e.Date > DateTime.Now.AddYears(-1).ToUniversalTime() && e.IsDeleted==null, TimeRange = new TimeRange() { From = DateTime.UtcNow.AddYears(-1) } },
                new ExamFilter() { Label=Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_All, Predicate = e=> e.IsDeleted==null, TimeRange = new TimeRange() },
            };
            Filters = _filters;
            // The default selection is the third entry, the thirty-day range.
            SelectedFilter = Filters[2];
        }

        /// <summary>
        /// 初始化过滤预约单状态集合.
        /// </summary>
        private void InitWorklistStatusItems()
        {
            // Every box starts unchecked, which GetData treats as all six statuses; the IDs are
            // sent as the status numbers in the filter.
            WorklistStatusItems = new ObservableCollection<SelectItemBase>()
            {
                new SelectItemBase() { ID =0 ,DisplayName= "已预约",IsSelected=false },
                new SelectItemBase() { ID =1 ,DisplayName= "检查已完成",IsSelected=false },
                new SelectItemBase() { ID =2 ,DisplayName= "取消预约",IsSelected=false },
                new SelectItemBase() { ID =3 ,DisplayName= "检查已完成/报告已发布",IsSelected=false },
                new SelectItemBase() { ID =4 ,DisplayName= "未预约",IsSelected=false },
                new SelectItemBase() { ID = 5, DisplayName= "报告已召回",IsSelected=false },
            };
            OnPropertyChanged("WorklistStatusItems");
        }

        /// <summary>
        /// Copies patient, admission and department fields from the worklist onto the exam it
        /// references, then saves the exam with the session ID. When ExamUid is empty or no exam is
        /// found, it returns true without saving; otherwise it returns the service's result.
        /// </summary>
        private async Task<bool>UpdateExam(Telvevan.Core.Data.Worklist worklist)
        {
            if(!string.IsNullOrEmpty(worklist.ExamUid))
            {
                var exam = await _examService.GetById(worklist.ExamUid);
                if (exam != null)
                {
                    exam.PatientId = worklist.PatientId.ToString();
                    exam.InPatientCode = worklist.InPatientNo;
                    exam.OutPatientCode = worklist.OutPatientNo;
                    exam.BedCode = worklist.BedNo;
                    exam.ApplyDept = worklist.ApplyDeptName;
                    exam.ExamDept = worklist.OpDeptName;
                    exam.Indication = worklist.Indication;
                    exam.ReferringPhysician = worklist.ApplyDocName;
                    exam.WorklistUid = worklist.Uid;
                    // Patient details are copied only when the worklist carries a patient;
                    // otherwise the exam keeps its own values.
                    if (worklist.Patient != null)
                    {
                        exam.FirstName = worklist.Patient.FirstName;
                        exam.LastName = worklist.Patient.LastName;
                        exam.Code = worklist.Patient.Code;
                        exam.Gender = worklist.Patient.Gender;
                        if (worklist.Patient.DateOfBirth.HasValue)
                        {
                            // The birth date is stored as whole days after Exam._2000; for
                            // example, a birth date 365 days after it gives 365. Convert.ToInt32
                            // rounds fractional days to the nearest integer.
                            exam.DateOfBirthValue = Convert.ToInt32((worklist.Patient.DateOfBirth.Value - Exam._2000).TotalDays);
                        }
                        exam.Height = worklist.Patient.Height;
                        exam.Weight = worklist.Patient.Weight;
                    }
                    var examTuple = Tuple.Create(exam, UserInfo.SessionID);
                    return await _examService.Update(examTuple);
                }
            }
            return true;
        }

        /// <summary>
        /// Passed to ExecuteOnUIThread so that IsBusy changes on the dispatcher thread.
        /// </summary>
        private void SetBusy()
        {
            this.IsBusy = true;
        }

        private void ClearBusy()
        {
            this.IsBusy = false;
        }
    }
}
