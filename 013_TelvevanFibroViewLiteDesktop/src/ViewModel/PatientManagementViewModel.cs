/*
 * Backs the patient management screen: a paged patient search, deleting a patient, quick creation
 * of a worklist entry, an Excel export of every patient, and an Excel import of patient scores
 * that opens in a child window. The constructor resolves all services from the container and sets
 * the first page size. A search sets the load flag, clears the list and loads index 0 on a
 * background thread. The pager then reuses the same query with the current PageSize and the
 * name/code filter. A successful edit and every delete attempt re-run the search. IsAnonymous
 * follows the configuration and masks names and birth dates in the export.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Helper;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Command;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.Localization;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Localization = Telvevan.FSConnect.Localization;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Derives from the core ViewModelBase, which supplies the inherited _configuration,
    /// _container, _log, _messageService, IsBusy and the message and thread helpers used below.
    /// </summary>
    public class PatientManagementViewModel : Telvevan.Core.Presentation.ViewModelBase
    {
        /// <summary>
        /// Each member's numeric value is the row count itself. SelectedPageSize casts it to int,
        /// so PageSize3 gives a PageSize of 30. The localized descriptions feed AvailablePageSizes.
        /// </summary>
        public enum PageSizeEnums
        {
            [Localization.LocalizedDescription("PageSizeEnums_Size10", typeof(Localization.Resources))]
            PageSize1 = 10,
            [Localization.LocalizedDescription("PageSizeEnums_Size20", typeof(Localization.Resources))]
            PageSize2 = 20,
            [Localization.LocalizedDescription("PageSizeEnums_Size30", typeof(Localization.Resources))]
            PageSize3 = 30,
            [Localization.LocalizedDescription("PageSizeEnums_Size40", typeof(Localization.Resources))]
            PageSize4 = 40,
            [Localization.LocalizedDescription("PageSizeEnums_Size50", typeof(Localization.Resources))]
            PageSize5 = 50,
        }

        private readonly IInstitutionService _institutionService;
        /// <summary>
        /// Holds the latest configuration clone made by GetValue and is replaced on every call.
        /// </summary>
        private IConfiguration _copy;
        private IPatientClientService _patientService;
        private IWorklistService _worklistService;
        private IDeviceService _deviceService;
        private IEnumerable<EnumMemberViewModel> _availablePageSizes;
        private PageSizeEnums _selectedPageSize;
        private ObservableCollection<Patient> _patients;
        private Patient _selectedPatient;
        private string _patientName;
        private string _patientCode;
        /// <summary>
        /// Stays false until the first search, so page changes load nothing before a search has
        /// run.
        /// </summary>
        private bool _canLoadPatients;
        private RelayCommand _editCommand;
        private IUserManager _userManager;
        private IExamService _examService;
        private PaginationResponse<Patient> _paginationResponse;
        private int _pageSize;
        private int _pageCount;
        private int _pageIndex;
        private int _itemsCount;
        /// <summary>
        /// Created on the first import that has rows and reused by every later import.
        /// </summary>
        private ChildWindowCommand _openPatientExamView;
        private ObservableCollection<PatientScore> patientScores;

        /// <summary>
        /// Holds the rows read from the imported spreadsheet, which are passed as the parameter to
        /// the import window.
        /// </summary>
        public ObservableCollection<PatientScore> PatientScores
        {
            get { return patientScores; }
            set
            {
                SetProperty(ref patientScores, value);
            }
        }

        public PatientManagementViewModel(IServiceContainer container) : base(container)
        {
            _patientService = container.Resolve<IPatientClientService>();
            _worklistService = container.Resolve<IWorklistService>();
            _deviceService = container.Resolve<IDeviceService>();
            _userManager = container.Resolve<IUserManager>();
            _examService = container.Resolve<IExamService>();

            _institutionService = container.Resolve<IInstitutionService>();

            // Goes through the property setter, so PageSize is already 10 when the first query
            // runs.
            SelectedPageSize = PageSizeEnums.PageSize1;
            PageIndexChangedCommand = new RelayCommand<PageIndexChangedEventArgs>(PageIndexChanged);

            SearchCommand = new RelayCommand(RefreshMessages);

            // Delete and FastCreate both read SelectedPatient, so their commands are enabled only
            // while a patient is selected.
            DeleteCommand = new RelayCommand(Delete, () => SelectedPatient is not null);

            ExportCommand = new RelayCommand(Export);
            ImportCommand = new RelayCommand(Import);
            FastCreateCommand = new RelayCommand(FastCreate, () => SelectedPatient is not null);

            ExportExcelTemplateCommand = new RelayCommand(ExportExcelTemplate);

            // Keeps IsAnonymous in step with later configuration changes. The next line reads the
            // starting value.
            _configuration.Changed += Configuration_Changed;

            IsAnonymous = _configuration.GetValue<bool>("IsAnonymous");
        }

        /// <summary>
        /// Passes the file filter, a default file name and the bundled template path to the helper,
        /// and shows whatever message it returns. Any failure is logged and its message is shown.
        /// </summary>
        private void ExportExcelTemplate()
        {
            try
            {
                string message = ExportFileDialogHelper.ExportFile("Excel Files (*.xlsx)|*.xlsx", "患者评分参数表模板.xlsx", "TemplateContent/PatientScore.xlsx");
                ShowMessage(message);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowMessage(ex.Message);
            }
        }

        /// <summary>
        /// Lets the user pick an .xlsx or .xls file, starting in the Personal folder. A cancelled
        /// dialog does nothing.
        /// </summary>
        private void Import()
        {
            using (OpenFileDialog openFile = new OpenFileDialog())
            {
                openFile.Filter = "Excel files (*.xlsx; *.xls)|*.xlsx;*.xls";
                openFile.Title = "请选择一个Excel文件";
                openFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                if (openFile.ShowDialog() == DialogResult.OK)
                {
                    string filePath = openFile.FileName;
                    // Reading runs on the UI thread at idle priority. If ReadFromExcel throws,
                    // PatientScores keeps its old value and only the error message is shown.
                    ExecuteOnUIThread(() =>
                    {
                        try
                        {
                            PatientScores = new ObservableCollection<PatientScore>(filePath.ReadFromExcel<IEnumerable<PatientScore>>(true));
                            OpenImportPatientExcel();
                        }
                        catch (Exception ex)
                        {
                            ShowMessage(ex.Message);
                        }


                    }, DispatcherPriority.ApplicationIdle);
                }
            }
        }

        /// <summary>
        /// Filters the parsed rows and either reports that nothing usable was found or opens the
        /// modal import window with the remaining rows.
        /// </summary>
        private void OpenImportPatientExcel()
        {
            if (PatientScores != null)
            {
                // Drops rows whose listed fields are all null, which are the blank rows. For
                // example, three filled rows followed by two empty rows leave three.
                PatientScores.RemoveAll(obj => obj.ALB == null &&
                    obj.PLT == null &&
                                               obj.TBIL == null && obj.Code == null && obj.AST == null && obj.DM_New == null && obj.Gender == null && obj.DateOfBirthday == null && obj.Name == null
                                               && obj.PLT == null);
                // An empty result after filtering means the file held no data or did not match the
                // template, so the window is not opened.
                if (!PatientScores.Any())
                {
                    ShowMessage("解析失败，请检查Excel是否为正确的模板或是否存在数据");
                    return;
                }
                if (_openPatientExamView == null)
                {
                    _openPatientExamView = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "ExcelPatientView",
                        Size = new System.Windows.Size(1070, 708),
                        Title = "从Excel导入",
                        OpenModal = true,
                        CanClose = true,
                    }));
                }
                // The import window gets the whole collection as its parameter.
                _openPatientExamView.Execute(PatientScores);
            }
        }

        private void Configuration_Changed(object sender, ConfigurationChangedEventArgs e)
        {
            IsAnonymous = _configuration.GetValue<bool>("IsAnonymous");
        }

        /// <summary>
        /// Builds an arrived worklist entry for the selected patient, with every timestamp set to
        /// the current UTC time. It stores the entry, then writes an audit log that includes the
        /// new entry's Uid. Any failure at any step shows an error message.
        /// </summary>
        private async void FastCreate()
        {
            try
            {
                // The device is the TargetDevices configuration string. It is null when no device
                // service was resolved.
                var device = GetDevice();
                ShowNotification(NotificationType.Info, $"Device is :{device}");
                var workList = new Worklist()
                {
                    Patient = SelectedPatient,
                    PatientId = SelectedPatient.ID,
                    Active = true,
                    TimeBegin = DateTime.UtcNow,
                    TargetDevice = device,
                    IsArrived = true,
                    Status = WorklistStatus.unknowm,
                    TimeArrival = DateTime.UtcNow,
                    TimeEnd = DateTime.UtcNow,
                    Ts = DateTime.UtcNow,
                };

                // Patient is the same object as SelectedPatient, so this changes the selected
                // patient's DateOfBirth in place.
                workList.Patient.DateOfBirth = workList.Patient.DateOfBirth?.ToUniversalTime();

                if (!string.IsNullOrEmpty(_userManager?.CurrentUser?.InstitutionId))
                {
                    // InstitutionId may hold a comma-separated list, and only its last entry is
                    // looked up. For example, "a,b,c" gives "c".
                    string? currentInstitutionId = _userManager?.CurrentUser?.InstitutionId?.Split(',').LastOrDefault();

                    var institution = await _institutionService.QueryByInstitutionIdAsync(currentInstitutionId);
                    // When the lookup finds nothing, InstitutionId stays null and the entry is
                    // still created.
                    workList.InstitutionId = institution?.ID;
                }

                // The returned worklist replaces the local one so that its Uid can go into the
                // audit log.
                workList = await _worklistService.Create(workList);

                await _userManager.CreateAuditLog(new AuditLog()
                {
                    Place = "患者管理",
                    Operate = $"快速创建预约信息,预约ID:{workList.Uid},患者姓名:{SelectedPatient.FullName}",
                    Result = "成功"
                });
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Clones the configuration on every call, keeps the clone in _copy and reads the key from
        /// that clone.
        /// </summary>
        private T GetValue<T>(string key)
        {
            _copy = _configuration.Clone();
            // Retrieve the element matching the key
            return _copy.GetValue<T>(key);
        }


        /// <summary>
        /// Returns null when no device service was resolved. Otherwise the device service itself is
        /// not used, and the value comes only from configuration.
        /// </summary>
        private string GetDevice()
        {
            if (_deviceService == null)
            {
                return null;
            }

            return GetValue<string>("TargetDevices");

        }

        private bool _isAnonymous;
        /// <summary>
        /// Read by Export when it decides whether to mask names and birth dates.
        /// </summary>
        public bool IsAnonymous
        {
            get
            {
                return _isAnonymous;
            }
            set
            {
                if (_isAnonymous != value)
                {
                    _isAnonymous = value;
                }
            }
        }

        /// <summary>
        /// Updates PageSize from the enum value. The page already shown is not reloaded, so the new
        /// size takes effect at the next search or page change.
        /// </summary>
        public PageSizeEnums SelectedPageSize
        {
            get { return _selectedPageSize; }
            set
            {
                _selectedPageSize = value;
                this.PageSize = (int)SelectedPageSize;
                OnPropertyChanged("SelectedPageSize");
            }
        }

        /// <summary>
        /// Built from the enum on first access and cached after that.
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailablePageSizes => _availablePageSizes ?? (_availablePageSizes = EnumDataSource.FromType<PageSizeEnums>());

        public int PageSize
        {
            get { return _pageSize; }
            set
            {
                _pageSize = value;
                OnPropertyChanged(nameof(PageSize));
            }
        }

        /// <summary>
        /// PageCount, PageIndex and ItemsCount are overwritten from each pagination response in
        /// GetPagedData.
        /// </summary>
        public int PageCount
        {
            get { return _pageCount; }
            set
            {
                _pageCount = value;
                OnPropertyChanged(nameof(PageCount));
            }
        }

        public int PageIndex
        {
            get { return _pageIndex; }
            set
            {
                _pageIndex = value;
                OnPropertyChanged(nameof(PageIndex));
            }
        }

        public int ItemsCount
        {
            get { return _itemsCount; }
            set
            {
                _itemsCount = value;
                OnPropertyChanged(nameof(ItemsCount));
            }
        }

        public PaginationResponse<Patient> PaginationResponse
        {
            get { return _paginationResponse; }
            set
            {
                this._paginationResponse = value;
                OnPropertyChanged(nameof(PaginationResponse));
            }
        }

        /// <summary>
        /// Set to null at the start of each search, which clears the list before the new page
        /// arrives.
        /// </summary>
        public ObservableCollection<Patient> Patients
        {
            get { return _patients; }
            set
            {
                _patients = value;
                this.OnPropertyChanged(nameof(Patients));
            }
        }

        public Patient SelectedPatient
        {
            get { return _selectedPatient; }
            set
            { 
                _selectedPatient = value;
                this.OnPropertyChanged(nameof(SelectedPatient));
            }
        }

        public string PatientName
        {
            get { return _patientName; }
            set { _patientName = value; this.OnPropertyChanged(nameof(PatientName)); }
        }

        public string PatientCode
        {
            get { return _patientCode; }
            set { _patientCode = value; this.OnPropertyChanged(nameof(PatientCode)); }
        }

        public RelayCommand<PageIndexChangedEventArgs> PageIndexChangedCommand { get; set; }
        public RelayCommand SearchCommand { get; set; }
        public RelayCommand DeleteCommand { get; set; }

        public RelayCommand ExportCommand { get; set; }
        public RelayCommand FastCreateCommand { get; set; }

        public RelayCommand ImportCommand { get; set; }

        public RelayCommand ExportExcelTemplateCommand { get; set; }

        /// <summary>
        /// Resolved on first access as a modal edit window command and cached. Its callback decides
        /// whether the list reloads.
        /// </summary>
        public RelayCommand EditCommand
        {
            get
            {
                if (_editCommand == null)
                {
                    this._editCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "EditPatientView",
                        Size = new System.Windows.Size(624, 468),
                        Title = Localization.Resources.Title_ChildWindow_Edit_Paitent,
                        OpenModal = true,
                        Callback = EditChannelCallback,
                        CanExecute = null
                    }));
                }

                return this._editCommand;
            }
        }

        /// <summary>
        /// Reloads only when the window returns a result that carries a payload. A window closed
        /// without a payload leaves the list as it is.
        /// </summary>
        private void EditChannelCallback(ChildWindowResult result)
        {
            if (result is not null && result.Payload is not null)
            {
                this.RefreshMessages();
            }
        }

        /// <summary>
        /// Loads the page index that the pager reports, using the current PageSize and filter.
        /// </summary>
        private async void PageIndexChanged(PageIndexChangedEventArgs args)
        {
            await GetPagedData(args.NewPageIndex);
        }

        /// <summary>
        /// Enables loading, empties the list and runs the first-page load on a background thread.
        /// Search, delete and edit all call this.
        /// </summary>
        private void RefreshMessages()
        {
            _canLoadPatients = true;
            Patients = null;
            ExecuteOnBackgroundThread(LoadPatientsAsync);
        }

        /// <summary>
        /// Every search restarts at page index 0.
        /// </summary>
        private async void LoadPatientsAsync()
        {
            PageIndex = 0;
            await GetPagedData(PageIndex);
        }

        /// <summary>
        /// Returns at once until a search has enabled loading. Otherwise it sets IsBusy, queries
        /// one page and copies the paging numbers and rows from the response. It clears IsBusy in
        /// the finally block even when the query fails.
        /// </summary>
        private async Task GetPagedData(int pageIndex)
        {
            try
            {
                if (!_canLoadPatients)
                {
                    return;
                }

                this.IsBusy = true;
                PaginationResponse = await _patientService.QueryPatientsWithPagination(this.PageSize, pageIndex, GetFilter());
                PageCount = PaginationResponse.PageCount;
                // PageIndex comes from the response rather than from the requested index, so the
                // pager shows the page the service actually returned.
                PageIndex = PaginationResponse.PageIndex;
                ItemsCount = PaginationResponse.ItemsCount;
                Patients = PaginationResponse.Data.ToObservableCollection();
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Built fresh for each query from the current name and code text. Empty or null text is
        /// passed to the service unchanged.
        /// </summary>
        private PatientFilter GetFilter()
        {
            PatientFilter filter = new()
            {
                PatientName = this.PatientName,
                PatientCode = this.PatientCode
            };
            return filter;
        }

        /// <summary>
        /// Asks for confirmation and stops on anything but OK. It then deletes the selected patient
        /// and logs the outcome, recording a failure when DeleteById returns false. It re-runs the
        /// search even when the delete failed.
        /// </summary>
        private async void Delete()
        {
            MessageBoxResult result = CustomMessageBox.Show(Telvevan.FSConnect.Localization.Resources.Label_DeletePatientWarnning, Telvevan.FSConnect.Localization.Resources.Label_DeletePatientConfirm, MessageBoxButton.OKCancel);
            if (result != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                this.IsBusy = true;
                var success = await _patientService.DeleteById(SelectedPatient.ID);

                await _userManager.CreateAuditLog(new AuditLog()
                {
                    Place = "患者管理",
                    Operate = $"删除一条患者信息,记录ID:{SelectedPatient.ID},患者姓名:{SelectedPatient.FullName}",
                    Result = success ? "成功" : "失败"
                });

                this.RefreshMessages();
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Fetches all patients first, then shows the save dialog and writes the workbook on the UI
        /// thread at idle priority. Failures while fetching land in the outer catch, and failures
        /// while writing land in the inner catch.
        /// </summary>
        private async void Export()
        {
            IsBusy = true;
            try
            {
                var enumHelper = new EnumHelper();
                var patients = await _patientService.GetAll(false);

                var saveFileDialog = new SaveFileDialog();
                ExecuteOnUIThread(() =>
                {
                    // Suggests a name of the form patients_yyyyMMdd_HHmmss.xlsx based on the local
                    // time.
                    saveFileDialog.FileName = "patients_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";
                    saveFileDialog.InitialDirectory = @"C:\";
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            using (var package = new ExcelPackage(new System.IO.FileInfo(saveFileDialog.FileName)))
                            {
                                // Create a new worksheet in the workbook
                                package.Workbook.Worksheets.Add("Patients");
                                // Takes the first worksheet, which is the one just added when the
                                // chosen file is new.
                                var worksheet = package.Workbook.Worksheets[1];

                                // Define the header row
                                int row = 1;
                                int col = 1;
                                // Writes a header row of seven labelled columns. After this, col
                                // is 8.
                                worksheet.SetValue(row, col++, Localization.Resources.Label_DsPatientUid);
                                worksheet.SetValue(row, col++, Localization.Resources.Label_PatientName);
                                worksheet.SetValue(row, col++, Localization.Resources.Label_Patient_Gender);
                                worksheet.SetValue(row, col++, Localization.Resources.Label_AnamnesisNumber);
                                worksheet.SetValue(row, col++, Localization.Resources.Label_Birthday);
                                worksheet.SetValue(row, col++, Localization.Resources.Label_Age);
                                worksheet.SetValue(row, col++, Localization.Resources.Label_ContactNumber);

                                foreach (var patient in patients)
                                {
                                    row++;
                                    col = 1;
                                    // Trims the full name before it is used, either as is or
                                    // masked.
                                    var name = patient.FullName.Trim();
                                    // An unset gender becomes an empty cell rather than an enum
                                    // description.
                                    var gender = patient.Gender.HasValue ? enumHelper.GetEnumDescription(patient.Gender) : string.Empty;
                                    worksheet.SetValue(row, col++, patient.DsPatientUid);
                                    // When anonymous, the name goes through HideMiddleString, and
                                    // the next birth date column keeps only the local year instead
                                    // of the full local date and time.
                                    worksheet.SetValue(row, col++, IsAnonymous ? name?.Trim(' ').HideMiddleString() : name);
                                    worksheet.SetValue(row, col++, gender);
                                    worksheet.SetValue(row, col++, patient.Code);
                                    worksheet.SetValue(row, col++, IsAnonymous ? patient.DateOfBirth?.ToLocalTime().ToString("yyyy") : patient.DateOfBirth?.ToLocalTime().ToString());
                                    worksheet.SetValue(row, col++, patient.GetAge());
                                    worksheet.SetValue(row, col++, patient.Contact);
                                }
                                // col ends one past the last written column, so columns 1 to 7 are
                                // auto-fitted. With no patients, col is still 8 from the header.
                                for (int i = 1; i < col; i++)
                                {
                                    worksheet.Column(i).AutoFit();
                                }
                                // Save the workbook
                                package.Save();

                                // Writes the audit log on the thread pool without awaiting it, so
                                // the success message does not wait for it. The log records how
                                // many patients were exported.
                                Task.Run(async () =>
                                {
                                    await this._userManager.CreateAuditLog(new AuditLog()
                                    {
                                        Place = "患者管理",
                                        Operate = $"导出患者信息记录{patients.Count()}条",
                                        Result = "成功"
                                    });
                                });
                                _messageService.ShowMessage(Localization.Resources.Message_Export_Succeed, 2000, 80);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A write failure is shown to the user and logged, and the outer
                            // method carries on to clear IsBusy.
                            _messageService.ShowExceptionMessage(ex);
                            _log.Error(ex);
                        }
                    }
                }, DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
