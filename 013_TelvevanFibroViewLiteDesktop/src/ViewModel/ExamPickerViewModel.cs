/*
 * Lets the user pick an examination for a worklist entry. The payload sets the patient name and
 * code, builds the date filters once and loads the target devices from a cloned configuration.
 * Selecting a filter clears the list and, when the service manager is connected, starts
 * SearchExams on a background thread. SearchExams queries the exam service with the filter's
 * expression and the device list, narrows the results by patient code and name, and lists them
 * newest first. ChooseExam closes the popup with the selected exam and sets the refresh flag.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class ExamPickerViewModel : PopupViewModel
    {
        private IExamService _examService;

        private string _patientName;
        private string _patientCode;
        private string _examUID;
        private ExamViewModel _selectedExam;
        private ObservableCollection<ExamViewModel> _exams;
        private ObservableCollection<ExamFilter> _filters;
        public ObservableCollection<ExamFilter> Filters
        {
            get { return _filters; }
            set
            {
                _filters = value;
                OnPropertyChanged("Filters");
            }
        }
        private ExamFilter _selectedFilter;
        public ExamFilter SelectedFilter
        {
            get
            {
                return _selectedFilter;
            }
            set
            {
                // A new filter clears the current list and selection, then starts a background
                // search if connected. The change notification for SelectedFilter is raised only
                // after the search has been started.
                if (_selectedFilter != value)
                {
                    _selectedFilter = value;
                    ClearExamList();
                    SelectedExam = null;
                    if (_serviceManager.IsConnected)
                    {
                        ExecuteOnBackgroundThread(SearchExams);
                    }
                    OnPropertyChanged("SelectedFilter");
                }
            }
        }
        private void ClearExamList()
        {
            // Exams is null until the first search, hence the null-conditional call.
            Exams?.Clear();
        }
        /// <summary>
        /// The resolved configuration is kept only to listen for Changed. TargetDevices is read
        /// from _copy, a clone of the base class's _configuration.
        /// </summary>
        IConfiguration _configCopyService;

        IConfiguration _copy;

        private ObservableCollection<string> selectedDevice;

        private readonly IServiceContainer container;

        public ExamPickerViewModel(IServiceContainer container) : base(container)
        {
            this.container = container;
            _configCopyService = container.Resolve<IConfiguration>();
            this._copy = this._configuration.Clone();
            _examService = container.Resolve<IExamService>();
            ChooseExamCommand = new RelayCommand(ChooseExam);
            SearchCommand = new RelayCommand(SearchExams);

            // The handler re-clones the configuration, so later TargetDevices reads see the
            // changed values.
            _configCopyService.Changed += _configCopyService_Changed;
            SelectedDevice = new ObservableCollection<string>();
            Devices = new ObservableCollection<string>();
        }

        private void _configCopyService_Changed(object sender, ConfigurationChangedEventArgs e)
        {
            if (sender is IConfiguration)
            {
                this._configCopyService = container.Resolve<IConfiguration>();
                this._copy = this._configuration.Clone();
            }
        }

        public ObservableCollection<string> SelectedDevice
        {
            get
            {
                return selectedDevice;
            }
            set
            {
                SetProperty(ref this.selectedDevice, value);
            }
        }
        private ObservableCollection<string> _devices;
        public ObservableCollection<string> Devices
        {
            get
            {
                return _devices;
            }
            set
            {
                SetProperty(ref this._devices, value);
            }
        }
        /// <summary>
        /// 加载当前使用的设备
        /// </summary>
        private void LoadSelectedDevice()
        {
            // Splits on commas and selects every device. For example, "A,B" gives both Devices and
            // SelectedDevice the items A and B. A null or empty setting leaves both collections as
            // they were.
            if (!string.IsNullOrEmpty(TargetDevices))
            {
                var sel = TargetDevices.Split(',');
                Devices = new ObservableCollection<string>(sel);
                SelectedDevice = new ObservableCollection<string>(sel);
            }
        }
        public void BuildFilterList()
        {
            // The filters are built only once. Later payloads reuse them and do not reassign
            // SelectedFilter, so that path starts no search.
            if (_filters != null)
            {
                return;
            }
            // Each date bound is local midnight converted to UTC, so "today" means after the start
            // of the local day. Every filter excludes rows whose IsDeleted is set, and the last
            // filter has no date bound. The predicates are expression trees handed to the exam
            // service.
            Filters = new ObservableCollection<ExamFilter>()
            {
                new ExamFilter { Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_Today, Predicate = e => e.Date > DateTime.Today.ToUniversalTime() && e.IsDeleted == null },
                new ExamFilter { Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastSevenDays, Predicate = e => e.Date > DateTime.Today.AddDays(-7).ToUniversalTime()  && e.IsDeleted == null},
                new ExamFilter { Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastThirtyDays, Predicate = e => e.Date > DateTime.Today.AddDays(-30).ToUniversalTime()  && e.IsDeleted == null},
                new ExamFilter { Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastOneYear, Predicate = e => e.Date > DateTime.Today.AddYears(-1).ToUniversalTime()  && e.IsDeleted == null},
                new ExamFilter { Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_All, Predicate = e=> e.IsDeleted == null},
            };
            // Assigning through the property runs its setter, which triggers the first search.
            this.SelectedFilter = _filters[0];
        }
        protected override void OnSetpayload(object payload)
        {
            // Payloads other than a Worklist are ignored. PatientName is taken from the patient's
            // LastName only.
            if (payload is Worklist)
            {
                var worklist = payload as Worklist;
                this.PatientName = worklist.Patient?.LastName;
                this.PatientCode = worklist.Patient?.Code;
                BuildFilterList();
                LoadSelectedDevice();
            }
        }
        /// <summary>
        /// 检查设备
        /// </summary>
        public string TargetDevices
        {
            get
            {
                // Reads the comma-separated device setting from the cloned configuration on every
                // access.
                return _copy.GetValue<string>("TargetDevices");
            }
        }

        public string PatientName
        {
            get { return _patientName; }
            set
            {
                if (_patientName != value)
                {
                    _patientName = value;
                    OnPropertyChanged("PatientName");
                }
            }
        }

        public string PatientCode
        {
            get { return _patientCode; }
            set
            {
                if (_patientCode != value)
                {
                    _patientCode = value;
                    OnPropertyChanged("PatientCode");
                }
            }
        }

        public string ExamUID
        {
            get { return _examUID; }
            set
            {
                if (_examUID != value)
                {
                    _examUID = value;
                    OnPropertyChanged("ExamUID");
                }
            }
        }

        public ObservableCollection<ExamViewModel> Exams
        {
            get { return _exams; }
            set
            {
                _exams = value;
                OnPropertyChanged("Exams");
            }
        }

        public ExamViewModel SelectedExam
        {
            get { return _selectedExam; }
            set
            {
                if (_selectedExam != value)
                {
                    _selectedExam = value;
                    OnPropertyChanged("SelectedExam");
                }
            }
        }

        public RelayCommand SearchCommand { get; private set; }

        public RelayCommand ChooseExamCommand { get; private set; }

        private  async void SearchExams()
        {
            try
            {
                if (this.SelectedFilter == null)
                {
                    return;
                }
                this.IsBusy = true;
                // The selected devices are reloaded from configuration before each search, so the
                // selection always becomes every configured device again.
                LoadSelectedDevice();
                this.Exams = new ObservableCollection<ExamViewModel>();
                IEnumerable<Exam> results = null;
                // The selected devices are joined back into one comma-separated string; with no
                // selection the string is empty.
                var devices = this.SelectedDevice?.Any() == true ? string.Join(",", this.SelectedDevice) : string.Empty;
                if (!string.IsNullOrEmpty(devices))
                {
                    results = await _examService.QueryByDevices(this.SelectedFilter.Predicate, true, devices);
                    if (results != null && results.Any())
                    {
                        if (!string.IsNullOrEmpty(PatientCode))
                        {
                            // The narrowing runs on the returned results. It is a case-sensitive
                            // substring match, and exams with a null code are dropped.
                            results = results.Where(e => e.Code?.Contains(PatientCode) ?? false);
                        }

                        // Keep the examinations whose FirstName or LastName matches the given name.
                        if (!string.IsNullOrEmpty(PatientName))
                        {
                            results = results.Where(e => (e.FirstName?.Contains(PatientName) ?? false) || (e.LastName?.Contains(PatientName) ?? false));
                        }
                    }
                }
                else
                {
                    // With no devices, the user is told and results stays null, so the new Exams
                    // list stays empty.
                    this.ShowMessage("所选择的设备为空，无法查找");
                }

                // Sorted newest first. The query is lazy and only runs in the foreach below.
                results = results?.OrderByDescending(e => e.Date);
                if (results != null)
                {
                    foreach (var item in results)
                    {
                        this.Exams.Add(new ExamViewModel(_container, item));
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
            finally
            {
                // IsBusy is cleared on the UI thread at ApplicationIdle priority, so it changes
                // only after higher-priority dispatcher work. This also runs when the method
                // returns early for a null filter.
                this.ExecuteOnUIThread(() =>
                {
                    this.IsBusy = false;
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private void ChooseExam()
        {
            if (null != SelectedExam)
            {
                // The selected exam becomes the popup's result, and the flag tells the service
                // manager a refresh is needed. With nothing selected, the command does nothing.
                Close(true, SelectedExam);
                _serviceManager.IsNeedRefresh = true;
            }
        }

        /// <summary>
        /// Pairs a display label with the expression passed to QueryByDevices.
        /// </summary>
        public class ExamFilter
        {
            public string Label { get; set; }
            public Expression<Func<Exam, bool>> Predicate { get; set; }
        }
    }
}
