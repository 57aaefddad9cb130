/*
 * Backs a patient-selection popup. One search text fills both the name and the code of the filter,
 * and results come from the patient service in pages of PageSize (10). A search clears the list
 * and reloads from page 0 on a background thread, while pager changes load the requested page once
 * the view has loaded. A create-patient child window adds its new patient to the top of the
 * current page and selects it, and ChoosePatientCommand closes the popup with the selected
 * patient.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using Telerik.Windows.Controls;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class PatientPickerViewModel : PopupViewModel
    {
        private IPatientClientService _patientService;
        private Patient _selectedPatient;
        private ObservableCollection<Patient> _patients;
        private PaginationResponse<Patient> _paginationResponse;
        private int _pageSize;
        private int _pageCount;
        private int _pageIndex;
        private int _itemsCount;
        private string _patientCode;
        /// <summary>
        /// Bound to the search action, which always restarts at the first page.
        /// </summary>
        public RelayCommand SearchCommand { get; set; }

        public RelayCommand CreatePatientCommand { get; private set; }

        public RelayCommand ChoosePatientCommand { get; private set; }

        public RelayCommand<PageIndexChangedEventArgs> PageIndexChangedCommand { get; set; }
        /// <summary>
        /// The page size is set before any load; both SearchCommand and a view load go through
        /// RefreshMessages.
        /// </summary>
        public PatientPickerViewModel(IServiceContainer container)
              : base(container)
        {
            _patientService = container.Resolve<IPatientClientService>();
            CreatePatientCommand = new RelayCommand(CreatePatient);
            ChoosePatientCommand = new RelayCommand(ChoosePatient);
            PageIndexChangedCommand = new RelayCommand<PageIndexChangedEventArgs>(PageIndexChanged);
            SearchCommand = new RelayCommand(RefreshMessages);
            PageSize = 10;
        }
        /// <summary>
        /// False until the first load has been started, so page changes reported before the view
        /// loads do not start a query.
        /// </summary>
        private bool _isLoad;
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            RefreshMessages();
            _isLoad = true;
        }

        /// <summary>
        /// Setting Patients to null empties the bound list while the query runs.
        /// </summary>
        private void RefreshMessages()
        {
            Patients = null;
            ExecuteOnBackgroundThread(LoadAllPatients);
        }

        /// <summary>
        /// Runs as async void on a background thread; exceptions from LoadPatients are already
        /// caught inside it.
        /// </summary>
        private async void LoadAllPatients()
        {
            PageIndex = 0;
            await LoadPatients(PageIndex);
        }

        /// <summary>
        /// Copies paging data from the response rather than keeping the requested index, so
        /// PageIndex follows the page the service returned. On failure the error is shown and the
        /// previous list stays, which after a search is null. IsBusy is cleared on the UI thread at
        /// idle priority whether or not the query succeeded.
        /// </summary>
        private async Task LoadPatients(int pageIndex)
        {
            try
            {
                IsBusy = true;
                // GetFilter reads PatientCode at query time, so the current search text also
                // applies to pager changes.
                PaginationResponse = await _patientService.QueryPatientsWithPagination(PageSize, pageIndex, GetFilter());
                PageCount = PaginationResponse.PageCount;
                PageIndex = PaginationResponse.PageIndex;
                ItemsCount = PaginationResponse.ItemsCount;
                Patients = PaginationResponse.Data.ToObservableCollection();
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
            }
            finally
            {
                ExecuteOnUIThread(() =>
                {
                    IsBusy = false;
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private async void PageIndexChanged(PageIndexChangedEventArgs args)
        {
            if (_isLoad)
            {
                await LoadPatients(args.NewPageIndex);
            }
        }

        /// <summary>
        /// Without a selection the popup stays open and an information notification is shown
        /// instead.
        /// </summary>
        private void ChoosePatient()
        {
            if (SelectedPatient != null)
            {
                Close(true, SelectedPatient);
            }
            else
            {
                ShowNotification(NotificationType.Information, "请选择一个患者");
            }
        }

        /// <summary>
        /// The same text goes to both fields, and a null search text passes null to both.
        /// </summary>
        private PatientFilter GetFilter()
        {
            var filter = new PatientFilter()
            {
                PatientName = PatientCode,
                PatientCode = PatientCode
            };
            return filter;
        }

        #region Create Patient Window Command

        /// <summary>
        /// Created once with its size, title and callback, then reused for every create request.
        /// </summary>
        private ChildWindowCommand _createPatientWindowCommand;
        private void CreatePatient()
        {
            if (_createPatientWindowCommand == null)
            {
                _createPatientWindowCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                {
                    View = "CreatePatientView",
                    Size = new Size(800, 600),
                    Title = Telvevan.FSConnect.Localization.Resources.Title_ChildWindow_Create_Paitent,
                    Callback = CreatePatientCallback
                }));
            }
            // A blank Patient is the starting payload for the create window.
            _createPatientWindowCommand.Execute(new Patient());
        }
        private void CreatePatientCallback(ChildWindowResult obj)
        {
            // Only a confirmed window whose payload is a Patient changes the list.
            if (obj.Result == true)
            {
                var newPatient = obj.Payload as Patient;
                if (newPatient != null)
                {
                    // Only the current page gets the new patient at the top; counts are not
                    // updated until the next query. Patients is null while a search is loading,
                    // so an empty list is started then.
                    if (Patients == null)
                    {
                        Patients = new ObservableCollection<Patient>();
                    }
                    Patients.Insert(0, newPatient);
                    SelectedPatient = newPatient;
                    ShowNotification(NotificationType.Information, Telvevan.FSConnect.Localization.Resources.Patient_Message_HadCreatedPatient + ": " + newPatient.FullName);
                }
            }
        }

        #endregion

        /// <summary>
        /// These setters notify even when the value is unchanged.
        /// </summary>
        public int PageSize
        {
            get { return _pageSize; }
            set
            {
                _pageSize = value;
                OnPropertyChanged("PageSize");
            }
        }

        public int PageCount
        {
            get { return _pageCount; }
            set
            {
                _pageCount = value;
                OnPropertyChanged("PageCount");
            }
        }

        public int PageIndex
        {
            get { return _pageIndex; }
            set
            {
                _pageIndex = value;
                OnPropertyChanged("PageIndex");
            }
        }

        public int ItemsCount
        {
            get { return _itemsCount; }
            set
            {
                _itemsCount = value;
                OnPropertyChanged("ItemsCount");
            }
        }


        public PaginationResponse<Patient> PaginationResponse
        {
            get { return _paginationResponse; }
            set
            {
                _paginationResponse = value;
                OnPropertyChanged("PaginationResponse");
            }
        }

        public string PatientCode
        {
            get { return _patientCode; }
            set
            {
                _patientCode = value;
                OnPropertyChanged("PatientCode");
            }
        }

        public ObservableCollection<Patient> Patients
        {
            get
            {
                return _patients;
            }
            set
            {
                _patients = value;
                OnPropertyChanged("Patients");
            }
        }

        /// <summary>
        /// Notifies only when a different instance is assigned.
        /// </summary>
        public Patient SelectedPatient
        {
            get
            {
                return _selectedPatient;
            }
            set
            {
                if (_selectedPatient != value)
                {
                    _selectedPatient = value;
                    OnPropertyChanged("SelectedPatient");
                }
            }
        }
    }
}
