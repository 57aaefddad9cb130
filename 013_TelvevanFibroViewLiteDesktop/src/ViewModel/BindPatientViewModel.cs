/*
 * Lets the user bind an exam to an existing patient chosen from a paged, searchable list, or to a
 * new patient created from the exam's data. The exam arrives as the view container payload when
 * the view loads. Its name, or its patient code when the name is null, seeds the search, and the
 * first page is fetched on a background thread. Selecting a patient calls AssignToPatient, writes
 * an audit entry with the outcome, hands the patient back as the payload and closes the window.
 * Paging state is copied from each PaginationResponse, and pager events trigger queries only after
 * loading has started.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using static Telvevan.FSConnect.Localization.Resources;
using real = System.Double;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class BindPatientViewModel : ViewModelBase
    {
        private IPatientClientService _patientService;
        private IExamService _examService;
        private readonly IUserManager _userManager;
        public BindPatientViewModel(IServiceContainer scope)
            : base(scope)
        {
            _patientService = scope.Resolve<IPatientClientService>();
            _examService = scope.Resolve<IExamService>();
            _userManager = scope.Resolve<IUserManager>();
            // SelectCommand is enabled only while a patient is selected; the SelectedPatient
            // setter re-raises its can-execute check.
            this.SelectCommand = new RelayCommand(OnBindExecute, OnBindCanExecute);
            this.SelectCommand.RaiseCanExecuteChanged();
            this.SearchCommand = new RelayCommand(RefreshMessages);
            this.PageIndexChangedCommand = new RelayCommand<PageIndexChangedEventArgs>(PageIndexChanged);
            // Ten rows per page, starting at page 0; LoadPatients later overwrites PageIndex with
            // the value the service returns.
            this.PageSize = 10;
            this.PageIndex = 0;
        }

        public RelayCommand SelectCommand { get; }
        public RelayCommand SearchCommand { get; set; }

        public RelayCommand<PageIndexChangedEventArgs> PageIndexChangedCommand { get; set; }
        private bool OnBindCanExecute()
        {
            return SelectedPatient != null;
        }

        /// <summary>
        /// async void command handler that assigns the exam, logs the outcome as success or
        /// failure, then closes with true. With no selection it still closes with true but leaves
        /// Payload unchanged. An exception shows a message and skips Close, so the window stays
        /// open for another attempt.
        /// </summary>
        private async void OnBindExecute()
        {          
            try
            {
                if (SelectedPatient != null)
                {   
                    // The current user and the session ID are passed together as one tuple.
                    var result= await _examService.AssignToPatient(Exam.UID,SelectedPatient.ID, Tuple.Create(_userManager?.CurrentUser, UserInfo.SessionID));
                    await _userManager.CreateAuditLog(new AuditLog { Place = "检查报告管理", Operate = "绑定检查报告到患者档案,报告ID:" + Exam.UID + ",患者姓名:" + SelectedPatient.FullName, Result = result ? "成功" : "失败" });

                    this.ViewContainer.Payload = this.SelectedPatient;
                }
                this.ViewContainer.Close(true);

            }
            catch (Exception ex)
            {
                _log.Error(ex);
                _messageService.ShowExceptionMessage(ex);
            }
        }
        public ExamViewModel Exam
        {
            get
            {
                return _exam;
            }
            set
            {
                _exam = value;
                OnPropertyChanged("Exam");
            }
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // A payload that is not an ExamViewModel leaves Exam null, and the search text then
            // becomes null.
            Exam = this.ViewContainer.Payload as ExamViewModel;
            // Only a null name falls back to the patient code; an empty name is kept as the search
            // text.
            SearchText = Exam?.Name ?? Exam?.PatientCode;
            RefreshMessages();
            // Set after the first load has been started, so PageIndexChanged ignores pager events
            // raised before this point.
            _isLoad = true;
        }

        public ObservableCollection<Patient> Patients
        {
            get
            {
                return this._patients;
            }
            set
            {
                this._patients = value;
                this.OnPropertyChanged("Patients");
            }
        }

        public Patient SelectedPatient
        {
            get
            {
                return this._selectedPatient;
            }
            set
            {
                this._selectedPatient = value;
                this.OnPropertyChanged("SelectedPatient");
                // Re-evaluates SelectCommand so the bind button follows the selection.
                this.SelectCommand.RaiseCanExecuteChanged();
            }
        }

        public string SearchText
        {
            get
            {
                return this._searchText;
            }
            set
            {
                if (this._searchText != value)
                {
                    this._searchText = value;
                    this.OnPropertyChanged("SearchText");
                }
            }
        }
        public int PageSize
        {
            get
            {
                return _pageSize;
            }
            set
            {
                _pageSize = value;
                this.OnPropertyChanged("PageSize");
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
                _pageCount = value;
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
                _pageIndex = value;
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
                _itemsCount = value;
                this.OnPropertyChanged("ItemsCount");
            }
        }

       
        public PaginationResponse<Patient> PaginationResponse
        {
            get
            {
                return _paginationResponse;
            }
            set
            {
                _paginationResponse = value;
                this.OnPropertyChanged("PaginationResponse");
            }
        }

        /// <summary>
        /// A new search always restarts from page 0, even when the pager was on a later page.
        /// </summary>
        private async void LoadAllPatients()
        {
            this.PageIndex = 0;
            await LoadPatients(this.PageIndex);
        }

        /// <summary>
        /// Fetches one page with the current filter and copies PageCount, PageIndex and ItemsCount
        /// from the response, so the pager shows what the service returned. Errors are shown and
        /// the earlier paging values stay. IsBusy is cleared through the UI thread at
        /// ApplicationIdle because this method can run on a background thread.
        /// </summary>
        private async Task LoadPatients(int pageIndex)
        {
            try
            {
                this.IsBusy = true;
                this.PaginationResponse = await _patientService.QueryPatientsWithPagination(this.PageSize, pageIndex, GetFilter());
                this.PageCount = this.PaginationResponse.PageCount;
                this.PageIndex = this.PaginationResponse.PageIndex;
                this.ItemsCount = this.PaginationResponse.ItemsCount;
                this.Patients = this.PaginationResponse.Data.ToObservableCollection();
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
            finally
            {
                this.ExecuteOnUIThread(() =>
                {
                    this.IsBusy = false;
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private void RefreshMessages()
        {
            // Clearing Patients first removes the previous results before the new query runs on a
            // background thread.
            this.Patients = null;
            this.ExecuteOnBackgroundThread(this.LoadAllPatients);
        }

        /// <summary>
        /// Ignored until OnViewLoaded sets _isLoad; after that it loads the requested page with the
        /// current search text.
        /// </summary>
        private async void PageIndexChanged(PageIndexChangedEventArgs args)
        {
            if (_isLoad)
            {
                await LoadPatients(args.NewPageIndex);
            }
        }

        /// <summary>
        /// The same search text goes into both PatientName and PatientCode.
        /// </summary>
        private PatientFilter GetFilter()
        {
            return new PatientFilter
            {
                PatientName = SearchText,
                PatientCode = SearchText
            };
        }
        /// <summary>
        /// Opens the create-patient window. When that window closes with a true result and returns
        /// a patient with a non-zero ID, that patient is selected and the exam is bound to it at
        /// once.
        /// </summary>
        internal void CreatePatient()
        {
            OpenCreatePatientAsync(r =>
            {
                if (r.Result.Value)
                {
                    var patient = r.Payload as Patient;
                    if (patient != null && patient.ID != 0)
                    {
                        SelectedPatient = patient;
                        OnBindExecute();
                    }
                }
            });
        }
        private void OpenCreatePatientAsync(Action<ChildWindowResult> action)
        {
            // The window is resolved from the container by view name with a fixed 624 by 468 size;
            // the callback receives the child window's result and payload.
            var openWindowCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
            {
                View = nameof(Telvevan.FibroViewLite.Desktop.View.CreatePatientView),
                Size = new Size(624, 468),
                Title = Telvevan.FSConnect.Localization.Resources.Title_ChildWindow_Create_Paitent,
                Callback = action
            }));
            // The new-patient form is prefilled from the exam's patient fields, with the weight
            // passed through NormalizeWeight first.
            var payload = new Patient
            {
                FirstName = _exam.PatientFirstname,
                LastName = _exam.PatientLasName,
                Code = _exam.PatientCode,
                Contact = _exam.ContactNumber,
                DateOfBirth = _exam.DateOfBirth,
                ESCloudID = _exam.ReferenceCode,
                Gender = _exam.Gender,
                Height = _exam.Height,
                Weight = NormalizeWeight(_exam.Weight),
                DM_New =_exam.DM_New
        };
            openWindowCommand.Execute(payload);
        }
        /// <summary>
        /// Values above 1000 are divided by 1000 and rounded to one decimal, so 65400 becomes 65.4.
        /// Values of 1000 or less pass through unchanged, and so does null, because a lifted
        /// comparison with null is false.
        /// </summary>
        private Double? NormalizeWeight(Double? weight)
        {
            if (weight > 1000)
                return Math.Round((weight.Value / 1000), 1);
            return weight;
        }
        private ExamViewModel _exam;
        private ObservableCollection<Patient> _patients;
        private Patient _selectedPatient;
        private string _searchText;

        private PaginationResponse<Patient> _paginationResponse;
        private int _pageSize;
        private int _pageCount;
        private int _pageIndex;
        private int _itemsCount;
        /// <summary>
        /// False until OnViewLoaded has started the first load.
        /// </summary>
        private bool _isLoad;
    }
}
