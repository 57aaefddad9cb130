/*
 * Drives a popup that creates, edits or re-creates an appointment worklist entry, and can link it
 * to an exam or a channel message. OnSetpayload picks the mode from the payload's type. It fills
 * the form properties from a stored Worklist and starts device loading, while the constructor
 * starts the indication dictionary query without waiting for it. NewAppointment then either
 * creates or updates a Worklist through the worklist service, copies edits onto a linked exam,
 * writes an audit log and closes the popup. Child windows for picking a patient, an exam or a
 * message report back through callbacks that set the same bound properties.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model.Enum;
using Telvevan.Core.Helper;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.Localization;
using Telvevan.FSConnect.ServerManagementModule;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Telerik.Windows.Controls.ScheduleView;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop
{
    /// <summary>
    /// Inherits _configuration, _container, ViewContainer, Close, IsBusy and the notification
    /// helpers used throughout, so it must be built with a service container that resolves every
    /// service below.
    /// </summary>
    public class AppointmentViewModel : PopupViewModel
    {

        const int DeptDicId = 2;
        /// <summary>
        /// UserDicId is the DictionaryID that TryGetExternalIDFromDisplayValue filters on when
        /// mapping an operator name to an ID.
        /// </summary>
        const int UserDicId = 4;

        /// <summary>
        /// Window size for the historical measurement alarm opened by OpenQCAlarmView.
        /// </summary>
        private Size EValueViewSize { get; set; } = new Size(560, 340);
        private IDictionaryItemService _dictionaryItemService;
        private IWorklistService _svc;
        private IUserManager _userManager;
        private readonly IInstitutionUserServiceProxy _institutionUserService;
        private IExamService _examService;
        private IPatientClientService _patientService;
        private IDeviceService _deviceService;

        private bool _isOpen;
        private bool _isRecheckMode;
        private bool _isEditMode;
        private bool _isExamFinished;
        private bool _isNewAppointment;

        /// <summary>
        /// Stored worklist the form was loaded from. It stays null for the new-appointment,
        /// WorklistItemViewModel and scheduler Appointment payloads, and the recheck and edit saves
        /// read from it.
        /// </summary>
        private Worklist _worklist;

        private Telvevan.FibroViewLite.Desktop.ViewModel.ExamViewModel _selectedExam;

        /// <summary>
        /// Set by the two row view model payloads. Its Uid and target device take precedence over
        /// _worklist and _appointmentDeviceSN in MakeAppointment and in device preselection.
        /// </summary>
        private WorklistItemViewModel _worklistViewModel;

        private DateTime? _datetime;
        /// <summary>
        /// Serial number to preselect when the row view model gives none. It comes from a stored
        /// worklist's TargetDevice or from the first resource of a scheduler Appointment.
        /// </summary>
        private string? _appointmentDeviceSN;

        private string _outPatientNo;
        private string _inPatientNo;
        private string _bedNo;
        private string _checkupPatientNo;
        private string _dataField1;
        private string _dataField2;
        private string _indication;
        private string _opDeptCode;
        private string _opDeptName;
        private string _operatorNo;
        private string _operatorName;
        private string _applyDeptCode;
        private string _applyDeptName;
        private string _applyDocNo;
        private string _applyDocName;
        private string? _examTypeName;
        private string _examUID;
        private ExamType? _examTypeCode;
        private WorklistStatus? _status;
        private PatientType? _patientType;
        /// <summary>
        /// Cloned from the inherited _configuration in the constructor. Settings reads in this
        /// class go through it, apart from ConfigTargetDevices, which reads base.Configuration.
        /// </summary>
        private IConfiguration _copy;
        private IDictionaryService _dictionaryService;
        private IEnumerable<EnumMemberViewModel> _examTypesCollection;
        private IEnumerable<EnumMemberViewModel> _worklistStatusCollection;
        private IEnumerable<EnumMemberViewModel> _patientTypeCollection;
        private ChildWindowCommand? _alertMessageCommand;
        private string? _selectIndication;
        private string? _messageId;
        private IInstitutionService _institutionService;
        private bool _hideLinkButton;

        public AppointmentViewModel(IServiceContainer container) : base(container)
        {
            // Must be assigned before GetDictionaryItem starts, because that method reads
            // IsEnableIndicationReport and IsEnableNewIndicationValue through _copy.
            _copy = _configuration.Clone();
            _userManager = container.Resolve<IUserManager>();
            _svc = container.Resolve<IWorklistService>();
            _examService = container.Resolve<IExamService>();
            _patientService = container.Resolve<IPatientClientService>();
            _deviceService = container.Resolve<IDeviceService>();
            _dictionaryItemService = container.Resolve<IDictionaryItemService>();
            _dictionaryService = container.Resolve<IDictionaryService>();
            _userManager = _container.Resolve<IUserManager>();
            _institutionUserService = _container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService = _container.Resolve<IInstitutionService>();
            IsOpen = true;
            // Both indication lists start empty, so the index-based lookups in
            // getSelectIndicationKey and getSelectIndicationByKey find nothing until the
            // dictionary query replaces them.
            Indication = new ObservableCollection<string?>();
            IndicationKey = new ObservableCollection<string>();

            this.MakeAppointmentCommand = new RelayCommand(MakeAppointment, CanMakeAppointment);
            // Passing true turns on the historical measurement check in NewAppointment for this
            // first pass. The alarm's continuation later calls it with false.
            this.NewAppointmentCommand = new RelayCommand(() => { NewAppointment(true); });
            this.ChoosePatientCommand = new RelayCommand(ChoosePatient);
            this.ViewMessageCommand = new RelayCommand(ViewMessage);
            this.CancelCommand = new RelayCommand(Cancel);

        GetDictionaryItem("IndicationDictionary");
        }

        /// <summary>
        /// Typed settings read from _copy. The two flags below are read on each access and decide
        /// together which indication entries GetDictionaryItem keeps.
        /// </summary>
        private T? GetValue<T>(string key)
        { return _copy.GetValue<T>(key); }

        public bool IsEnableNewIndicationValue { get { return GetValue<bool>("OtherSetting.IsEnableNewIndicationValue"); } }

        public bool IsEnableIndicationReport { get { return GetValue<bool>("Plugin.IsEnableIndicationReport"); } }

        /// <summary>
        /// Fills the form fields from the stored worklist.
        /// </summary>
        private void LoadWorklistFields()
        {
            InPatientNo = _worklist.InPatientNo;
            OutPatientNo = _worklist.OutPatientNo;
            BedNo = _worklist.BedNo;
            CheckupPatientNo = _worklist.CheckupPatientNo;
            DataField1 = _worklist.DataField1;
            DataField2 = _worklist.DataField2;
            OpDeptCode = _worklist.OpDeptCode;
            OpDeptName = _worklist.OpDeptName;
            ApplyDeptCode = _worklist.ApplyDeptCode;
            ApplyDeptName = _worklist.ApplyDeptName;
            ApplyDocNo = _worklist.ApplyDocNo;
            ApplyDocName = _worklist.ApplyDocName;
            ExamTypeName = _worklist.ExamTypeName;
            // This maps stored keys to display values. If the indication dictionary has
            // not loaded yet, the mapping is done again once it loads.
            SelectIndication = getSelectIndicationByKey(_worklist.Indication);
            RaisePropertyChanged(nameof(SelectIndication));
            OperatorNo = _worklist.OperatorNo;
            OperatorName = _worklist.OperatorName;
            ExamUid = _worklist.ExamUid;
            MessageId = _worklist.MessageId;
            // ExamTypeCode is stored as the enum's integer in text, as NewAppointment writes it.
            // Enum.TryParse accepts numeric strings, so "3" maps back to the member with value 3.
            // A null or unparsable code leaves the property's previous value in place.
            if (_worklist.ExamTypeCode != null && Enum.TryParse(_worklist.ExamTypeCode, out ExamType et))
            {
                ExamTypeCode = et;
            }
            // The stored int is cast back to the enum. When it has no value, the property keeps
            // what it already held.
            if (_worklist.PatientType.HasValue)
            {
                PatientType = (PatientType?)_worklist.PatientType.Value;
            }
        }

        /// <summary>
        /// async void: this runs without being awaited from the constructor. The indication lists
        /// start empty and are replaced once the query returns. A worklist loaded before that
        /// finishes has its indication mapped again once the lists are filled.
        /// </summary>
        private async void GetDictionaryItem(string DicItemName)
        {
            try
            {

            ObservableCollection<DictionaryItem> olist = new ObservableCollection<DictionaryItem>();
            // SingleOrDefault throws if more than one dictionary has this name. No caller can
            // catch an exception from an async void method, so it is reported here.
            var dic = (await _dictionaryService.Query(d => d.Name == DicItemName, false))
                .SingleOrDefault();
            // With no dictionary of that name, the lists stay empty and every indication maps to
            // an empty string.
            if (dic != null)
            {
                var items = dic.Items;
                // A dictionary whose Items is null or empty leaves both lists as they were.
                if (items?.Count > 0)
                {
                    foreach (var item in items)
                    {
                        olist.Add(item);
                    }
                    // Only the dictionary with ID 1 fills the indication lists. With both settings
                    // on, only items whose Key contains "new" are kept; otherwise only items whose
                    // Key lacks it. Example: keys [a, new_b] keep [new_b] with both flags on and
                    // [a] otherwise.
                    if (dic.ID == 1)
                    {
                        if (IsEnableIndicationReport && IsEnableNewIndicationValue)
                            olist = new ObservableCollection<DictionaryItem>(olist.Where(i => i.Key.Contains("new")));
                        else
                            olist = new ObservableCollection<DictionaryItem>(olist.Where(i => !i.Key.Contains("new")));
                        // Display values and keys are projected from the same filtered list in the
                        // same order, so position i in Indication pairs with position i in
                        // IndicationKey. Both indication lookup methods depend on this pairing.
                        Indication = new ObservableCollection<string?>(olist.Select(o => o.DisplayValue));
                        IndicationKey = new ObservableCollection<string>(olist.Select(o => o.Key));
                        // The empty check keeps a value that was already mapped or chosen. Only a
                        // blank selection is filled in.
                        if (_worklist != null && string.IsNullOrEmpty(SelectIndication))
                            SelectIndication = getSelectIndicationByKey(_worklist.Indication);
                    }
                }

            }
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
        }


        /// <summary>
        /// Branches are tested in order and the first matching payload type wins. Each recognised
        /// branch starts LoadDevicesNew on a background task. The notifications at the end refresh
        /// derived flags and Worklist, whose backing field is assigned directly here.
        /// </summary>
        protected override void OnSetpayload(object? payload)
        {
            base.OnSetpayload(payload);

            // Set only for a recheck (worklist type 1). It is used at the end of that branch to
            // put Pending in place of the stored status.
            WorklistStatus? status=null;

            // Opened from a worklist row. Only the appointment time and the preferred device come
            // from the row view model; the form fields and _worklist are not loaded, so
            // MakeAppointment saves against the row's Uid.
            if (payload is WorklistItemViewModel)
            {
                _worklistViewModel = (WorklistItemViewModel)payload;  
                SelectedDateTime = _worklistViewModel.AppointmentTime;
                Task.Factory.StartNew(LoadDevicesNew);
            }
            else if (payload is Tuple<WorklistItemViewModel, int>)
            {
                this.Status = WorklistStatus.Pending;
                this.HideLinkButtom = true;
                this.IsEditMode = true;
                this.IsActivated = true;
                _worklistViewModel = (payload as Tuple<WorklistItemViewModel, int>)?.Item1;
                _worklist = _worklistViewModel.Worklist;
                this.SelectedPatient = _worklistViewModel.Patient;
                if (_worklist != null)
                {
                    LoadWorklistFields();
                }

                SelectedDateTime = _worklistViewModel.AppointmentTime;

                Task.Factory.StartNew(LoadDevicesNew);

            }
            else if (Equals("NewAppointment", payload))
            {
                this.Status = WorklistStatus.Pending;
                this.IsNewAppointment = true;

                Task.Factory.StartNew(LoadDevicesNew);
            }
            else if (payload is ExamAppointment)
            {
                ExamAppointment? exam = payload as ExamAppointment;

                _worklist = exam.Worklist;
                _appointmentDeviceSN = _worklist.TargetDevice;
                SelectedDateTime = _worklist.TimeBegin?.ToLocalTime();

                this.SelectedPatient = _worklist.Patient;
                this.IsActivated = _worklist.IsArrived ?? false;

                Task.Factory.StartNew(LoadDevicesNew);
            }
            else if (payload is Appointment) //clik on schulder view and create
            {

                var appointment = (Appointment)payload;
                SelectedDateTime = appointment.Start;

                _appointmentDeviceSN = appointment.Resources?.FirstOrDefault()?.ResourceName;

                Task.Factory.StartNew(LoadDevicesNew);
            }
            else if(payload is Tuple<Worklist, int>)
            {
                Worklist? worklist = (payload as Tuple<Worklist, int>).Item1;
                var worklistType = (payload as Tuple<Worklist, int>).Item2;
                _worklist = worklist;
                _appointmentDeviceSN = _worklist.TargetDevice;
                if (worklistType == 1)
                {
                    this.IsActivated = true;
                    this.IsRecheckMode = true;
                    status =  WorklistStatus.Pending;
                    // Moves the time to the next quarter hour on a grid anchored at CLOCK_BEGIN.
                    // Minutes since CLOCK_BEGIN are divided by CLOCK_INTERVAL using integer
                    // division, and then one interval is added. Example at 10:07: 157 minutes past
                    // 07:30 gives 157/15 = 10, plus 1 is 11, times 15 is 165, which is 10:15. At
                    // exactly 10:15 the result is 10:30. Whole days are multiples of 15 minutes,
                    // so they do not shift the grid.
                    long ticksToBegin = DateTime.Now.Ticks - CLOCK_BEGIN.Ticks;
                    // Convert.ToInt64 first rounds fractional minutes to the nearest whole minute.
                    // So 10:14:40 (164.67 minutes) counts as 165 and lands on 10:30.
                    long offset = ((Convert.ToInt64(new TimeSpan(ticksToBegin).TotalMinutes)) / CLOCK_INTERVAL + 1) * CLOCK_INTERVAL;
                    // The result is not kept inside the ClockItems range: at 06:00 it gives 06:15,
                    // and 18:40 gives 18:45. The date part is today's date, or the next day just
                    // before midnight.
                    this.SelectedDateTime = CLOCK_BEGIN.AddMinutes(offset);
                }
                else if (worklistType == 2)
                {
                    // Edit mode shows the stored UTC time in local time. IsActivated is true only
                    // when Active is exactly true.
                    this.SelectedDateTime = _worklist.TimeBegin?.ToLocalTime();
                    IsEditMode = true;
                    IsActivated = _worklist.Active == true;

                    // The linked exam is fetched on a thread-pool task, so OnSetpayload returns
                    // before it arrives. IsExamFinished becomes true only when an exam with the
                    // stored ExamUid exists, and IsExamDeleted is refreshed because it derives
                    // from both values.
                    Task.Run(async () =>
                    {
                        try
                        {
                            IsBusy = true;
                            SelectedExam = await GetExamById(_worklist.ExamUid);
                            IsExamFinished = SelectedExam != null;
                            RaisePropertyChanged(nameof(IsExamDeleted));
                        }
                        catch (Exception ex)
                        {
                            ShowErrorNotification(ex);
                        }
                        finally
                        {
                            IsBusy = false;
                        }
                    });
                    
                }
                // A recheck is forced to Pending; other modes keep the stored worklist's status.
                Status = status != null ? status : _worklist?.Status;
                if (_worklist != null)
                {
                    // Loads the stored patient and every form field after the mode flags and
                    // IsActivated were set above.
                    SelectedPatient = _worklist.Patient;
                    LoadWorklistFields();
                }

                Task.Factory.StartNew(LoadDevicesNew);
            }
            else
            {
                // A null payload also ends here, since neither the type tests nor the string
                // comparison match null.
                ShowErrorNotification(new Exception("worklist is empty"));
            }

            // Raised for every payload, including the error path, so bindings for
            // IsStatusCanChange and Worklist are refreshed even though their values were set
            // without notification.
            RaisePropertyChanged(nameof(IsNewAppointment));
            RaisePropertyChanged(nameof(IsEditMode));
            RaisePropertyChanged(nameof(IsStatusCanChange));
            RaisePropertyChanged(nameof(Worklist));

        }

        /// <summary>
        /// Returns null when examId is null or no exam has that id. Otherwise it wraps the exam and
        /// its patient in an ExamViewModel.
        /// </summary>
        async Task<Telvevan.FibroViewLite.Desktop.ViewModel.ExamViewModel?> GetExamById(string? examId)
        {
            if (examId != null)
            {
                var exam = await _examService.GetById(examId);
                if (exam != null)
                {
                    return new Telvevan.FibroViewLite.Desktop.ViewModel.ExamViewModel(_container, exam, exam.Patient, false);
                }
            }
            return null;
        }
        /// <summary>
        /// Read from base.Configuration on each access, unlike the other settings, which come from
        /// _copy. LoadDevices uses it as a substring filter on serial numbers.
        /// </summary>
        public string? ConfigTargetDevices
        {
            get { return base.Configuration.GetValue<string>("TargetDevices"); }
        }
        /// <summary>
        /// Builds the device list from the current user's cached activated devices. A device is
        /// kept when its serial number occurs anywhere inside the TargetDevices text, so with
        /// "SN1,SN2" both "SN2" and "SN" are kept. There is no await here, so when
        /// Task.Factory.StartNew starts it, the whole method runs on that task's thread.
        /// </summary>
        private async void LoadDevicesNew()
        {
            var targetDevices = _copy.GetStringValue("TargetDevices");
            var list = FSCache.Get<IEnumerable<Device>>("CurrentUserActivatesDevice");
            // If the setting is blank or the cache is null or empty, Devices is not replaced. With
            // no earlier list, no device gets selected.
            if (!string.IsNullOrWhiteSpace(targetDevices) && list != null && list.Any())
            {
                var devicesNew = list.Where(p => targetDevices.Contains(p.SerialNumber));
                Devices = new ObservableCollection<Device>(devicesNew);
            }
            // The first device is the default. A matching preferred serial number below replaces
            // it.
            if (Devices?.Count > 0)
            {
                SelectedDevice = Devices[0];
            }

            // The row view model's device takes precedence over _appointmentDeviceSN. A serial
            // that matches no listed device keeps the default selection.
            string? targetDeviceSN = _worklistViewModel?.TargetDevice?.SerialNumber ?? this._appointmentDeviceSN;
            if (!string.IsNullOrWhiteSpace(targetDeviceSN))
            {
                Device? device = Devices?.FirstOrDefault(d => d.SerialNumber == targetDeviceSN);
                if (device != null)
                {
                    SelectedDevice = device;
                }
            }
        }

        /// <summary>
        /// Builds the device list from services instead of the cache. A device is kept when it is
        /// in the full device list, has a valid licence entry, is a valid device of one of the
        /// current user's institutions, and its serial occurs inside ConfigTargetDevices. It
        /// returns early, with Devices unchanged, when there are no devices, no user, no
        /// institution links or no institution IDs; finally still clears IsBusy.
        /// </summary>
        private async void LoadDevices()
        {
            try
            {
                base.IsBusy = true;

                var devices = await _deviceService.GetAll();
                if (devices != null)
                {
                    var user = _userManager.CurrentUser;
                    if (user == null)
                    {
                        return;
                    }


                    var institutionUsers = await _institutionUserService.GetByUserIdAsync(user.ID);
                    if (institutionUsers == null)
                    {
                        return;
                    }
                    var validDevice = new List<Device>();
                    var licDevices = await _institutionService.GetLicDevices();
                    // The institution IDs are sent as one comma-joined string, so links to A and B
                    // become "A,B". An empty result ends the method.
                    var ids = string.Join(",", institutionUsers.Select(i => i.InstitutionId));
                    if (string.IsNullOrEmpty(ids))
                    {
                        return;
                    }


                    var idevices = await _institutionService.GetByInstitutionId(ids);

                    // The inner scan repeats once per institution link and never reads the link
                    // itself. The Contains check below keeps each device in validDevice only once.
                    foreach (var institutionUser in institutionUsers)
                    {
                        foreach (var institutionDevice in idevices)
                        {
                            // When licDevices is null, licdevice is null and the device is
                            // skipped.
                            var licdevice = licDevices?.Where(l => l.SerialNumber == institutionDevice.SerialNumber).FirstOrDefault();

                            if (licdevice != null && licdevice.IsValid && institutionDevice.IsValid)
                            {
                                //from config TargetDevices find in lic or not
                                var device = devices.Where(t => t.SerialNumber == licdevice.SerialNumber && this.ConfigTargetDevices.Contains(licdevice.SerialNumber)).FirstOrDefault();
                                if (device != null && !validDevice.Contains(device))
                                {
                                    validDevice.Add(device);
                                }
                            }

                        }
                    }

                    Devices = new ObservableCollection<Device>(validDevice);

                    // Unlike LoadDevicesNew, a default is chosen here only when exactly one device
                    // remains.
                    if (Devices.Count == 1)
                    {
                        SelectedDevice = Devices[0];
                    }

                    string? targetDeviceSN = _worklistViewModel?.TargetDevice?.SerialNumber ?? this._appointmentDeviceSN;
                    if (!string.IsNullOrWhiteSpace(targetDeviceSN))
                    {
                        Device? device = Devices.FirstOrDefault(d => d.SerialNumber == targetDeviceSN);
                        if (device != null)
                        {
                            SelectedDevice = device;
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                base.IsBusy = false;
            }
        }

        /// <summary>
        /// Holds the chosen display text. After loading a multi-key worklist it can hold several
        /// display values joined by commas.
        /// </summary>
        public string? SelectIndication
        {
            get { return _selectIndication; }
            set { SetProperty(ref _selectIndication, value); }
        }

        /// <summary>
        /// Maps SelectIndication back to its key by position. The whole text is looked up as one
        /// entry, so it matches only when it equals a single display value. With Indication [A, B]
        /// and IndicationKey [k1, k2], "B" gives "k2", while "A,B" or unknown text gives an empty
        /// string.
        /// </summary>
        public string? getSelectIndicationKey()
        {

            int index = indication.IndexOf(_selectIndication);
            if (index > -1 && indicationKey.Count > index)
                return indicationKey[index];
            else
                return String.Empty;
        }


        /// <summary>
        /// Turns a comma-separated key list into display values joined by commas, in key order.
        /// Keys must match exactly, with no trimming, and unknown keys are dropped. With
        /// IndicationKey [k1, k2, k3] and Indication [A, B, C], "k3,k1" gives "C,A" and "k1,x"
        /// gives "A". Null or empty input gives an empty string.
        /// </summary>
        public string? getSelectIndicationByKey(string key)
        {

            if (string.IsNullOrEmpty(key))
                return String.Empty;
            var splitKeys = key.Split(',');
            List<string> list = new List<string>();
            foreach (var key1 in splitKeys)
            {
                int index = indicationKey.IndexOf(key1);
                if (index > -1 && index<indication.Count)
                    list.Add(indication[index]);

            }
            return string.Join(",", list);
        }

        /// <summary>
        /// Evaluated on each read, so it follows the current date; the time part is midnight.
        /// </summary>
        public DateTime? SelectionStart
        {
            get
            {
                return DateTime.Today;
            }
        }

        /// <summary>
        /// Local time. Only a real change raises the notification, and the saves convert the value
        /// with ToUniversalTime.
        /// </summary>
        public DateTime? SelectedDateTime
        {
            get
            {
                return _datetime;
            }
            set
            {
                if (_datetime != value)
                {
                    _datetime = value;
                    RaisePropertyChanged(nameof(SelectedDateTime));
                }
            }
        }

        public string? MessageId
        {
            get
            {
                return _messageId;
            }
            set
            {
                _messageId = value;
                RaisePropertyChanged(nameof(MessageId));
            }
        }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                _isOpen = value;
                RaisePropertyChanged(nameof(IsOpen));
            }
        }

        public bool IsRecheckMode
        {
            get { return _isRecheckMode; }
            set
            {
                _isRecheckMode = value;
                RaisePropertyChanged(nameof(IsRecheckMode));
            }
        }

        public bool IsEditMode
        {
            get { return _isEditMode; }
            set
            {
                _isEditMode = value;
                RaisePropertyChanged(nameof(IsEditMode));
                RaisePropertyChanged(nameof(IsCanLinkToExam));
            }
        }

        public bool IsExamFinished
        {
            get { return _isExamFinished; }
            set
            {
                _isExamFinished = value;
                RaisePropertyChanged(nameof(IsExamFinished));
                RaisePropertyChanged(nameof(IsStatusCanChange));
            }
        }

        public bool IsNewAppointment
        {
            get { return _isNewAppointment; }
            set
            {
                _isNewAppointment = value;
                RaisePropertyChanged(nameof(IsNewAppointment));
            }
        }

        /// <summary>
        /// False once an exam is finished or for a new appointment. The setter ignores values, so
        /// IsExamFinished and OnSetpayload raise its change.
        /// </summary>
        public bool IsStatusCanChange
        {
            get { return !IsExamFinished && !IsNewAppointment; }
            set { }
        }

        public bool HideLinkButtom
        {
            get { return _hideLinkButton; }
            set
            {
                _hideLinkButton = value;
                RaisePropertyChanged(nameof(HideLinkButtom));
                RaisePropertyChanged(nameof(IsCanLinkToExam));
            }
        }

        /// <summary>
        /// True only in edit mode, with the link button shown and a current user signed in. The
        /// setter ignores values; IsEditMode and HideLinkButtom raise its change.
        /// </summary>
        public bool IsCanLinkToExam
        {
            get { return !HideLinkButtom && IsEditMode && _userManager.CurrentUser!= null; }
            set
            {
            }
        }

        /// <summary>
        /// The setter raises IsExamFinished but not Worklist. OnSetpayload assigns _worklist
        /// directly and raises Worklist itself.
        /// </summary>
        public Worklist Worklist
        {
            get { return _worklist; }
            set
            {
                _worklist = value;
                RaisePropertyChanged(nameof(IsExamFinished));
            }
        }

        public string? OutPatientNo
        {
            get { return _outPatientNo; }
            set { _outPatientNo = value; RaisePropertyChanged(nameof(OutPatientNo)); }
        }

        public string? InPatientNo
        {
            get { return _inPatientNo; }
            set { _inPatientNo = value; RaisePropertyChanged(nameof(InPatientNo)); }
        }


        public string? BedNo
        {
            get { return _bedNo; }
            set { _bedNo = value; RaisePropertyChanged(nameof(BedNo)); }
        }

        public string? CheckupPatientNo
        {
            get { return _checkupPatientNo; }
            set { _checkupPatientNo = value; RaisePropertyChanged(nameof(CheckupPatientNo)); }
        }

        public string? DataField1
        {
            get { return _dataField1; }
            set { _dataField1 = value; RaisePropertyChanged(nameof(DataField1)); }
        }

        public string? DataField2
        {
            get { return _dataField2; }
            set { _dataField2 = value; RaisePropertyChanged(nameof(DataField2)); }
        }

        public Telvevan.FibroViewLite.Desktop.ViewModel.ExamViewModel? SelectedExam
        {
            get
            {
                return _selectedExam;
            }
            set
            {
                _selectedExam = value;
                RaisePropertyChanged(nameof(SelectedExam));
            }
        }
        /// <summary>
        /// Display values for selection, index-paired with IndicationKey.
        /// </summary>
        private ObservableCollection<string?> indication;
        public ObservableCollection<string?> Indication
        {
            get { return indication; }
            set { SetProperty(ref indication, value); }
        }

        private ObservableCollection<string> indicationKey;
        public ObservableCollection<string> IndicationKey
        {
            get { return indicationKey; }
            set { SetProperty(ref indicationKey, value); }
        }
        public string? OpDeptCode
        {
            get { return _opDeptCode; }
            set { _opDeptCode = value; RaisePropertyChanged(nameof(OpDeptCode)); }
        }

        public string? OpDeptName
        {
            get { return _opDeptName; }
            set { _opDeptName = value; RaisePropertyChanged(nameof(OpDeptName)); }
        }

        public string? OperatorNo
        {
            get { return _operatorNo; }
            set { _operatorNo = value; RaisePropertyChanged(nameof(OperatorNo)); }
        }

        public string? OperatorName
        {
            get { return _operatorName; }
            set { _operatorName = value; RaisePropertyChanged(nameof(OperatorName)); }
        }

        public string? ApplyDeptCode
        {
            get { return _applyDeptCode; }
            set { _applyDeptCode = value; RaisePropertyChanged(nameof(ApplyDeptCode)); }
        }

        public string? ApplyDeptName
        {
            get { return _applyDeptName; }
            set { _applyDeptName = value; RaisePropertyChanged(nameof(ApplyDeptName)); }
        }

        public string? ApplyDocNo
        {
            get { return _applyDocNo; }
            set { _applyDocNo = value; RaisePropertyChanged(nameof(ApplyDocNo)); }
        }

        public string? ApplyDocName
        {
            get { return _applyDocName; }
            set { _applyDocName = value; RaisePropertyChanged(nameof(ApplyDocName)); }
        }


        public ExamType? ExamTypeCode
        {
            get { return _examTypeCode; }
            set { _examTypeCode = value; RaisePropertyChanged(nameof(ExamTypeCode)); }
        }

        public string? ExamTypeName
        {
            get { return _examTypeName; }
            set { _examTypeName = value; RaisePropertyChanged(nameof(ExamTypeName)); }
        }

        public string? ExamUid
        {
            get { return _examUID; }
            set { _examUID = value; RaisePropertyChanged(nameof(ExamUid)); }
        }

        public WorklistStatus? Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                RaisePropertyChanged(nameof(Status));
            }
        }

        public PatientType? PatientType
        {
            get
            {
                return _patientType;
            }
            set
            {
                _patientType = value;
                RaisePropertyChanged(nameof(PatientType));
            }
        }

        /// <summary>
        /// Built from the ExamType enum on first read and cached after that. The status and patient
        /// type collections below work the same way.
        /// </summary>
        public IEnumerable<EnumMemberViewModel> ExamTypesCollection
        {
            get
            {
                return _examTypesCollection ?? (_examTypesCollection = EnumDataSource.FromType<ExamType>());
            }
        }
        public IEnumerable<EnumMemberViewModel> WorklistStatusCollection
        {
            get
            {
                return _worklistStatusCollection ?? (_worklistStatusCollection = EnumDataSource.FromType<WorklistStatus>());
            }
        }
        public IEnumerable<EnumMemberViewModel> PatientTypeCollection
        {
            get
            {
                return _patientTypeCollection ?? (_patientTypeCollection = EnumDataSource.FromType<PatientType>());
            }
        }


        public RelayCommand MakeAppointmentCommand { get; set; }

        /// <summary>
        /// Saves only the time and device of an existing entry, identified by the row view model's
        /// Uid or else the stored worklist's Uid; other form fields are not sent. The time goes out
        /// as UTC. The popup closes with true only after the call succeeds, and any failure is
        /// shown while the popup stays open.
        /// </summary>
        private async void MakeAppointment()
        {
            try
            {
                if (!SelectedDateTime.HasValue)
                {
                    base.ShowNotification(NotificationType.Warning, "", "Please select appointment time!");
                    return;
                }
                // A device is required only when a device list is loaded. With no list, a null
                // serial number is sent.
                if (Devices?.Count >0 && SelectedDevice == null)
                {
                    base.ShowNotification(NotificationType.Warning, "", "Please select targe device/department!");
                    return;
                }

                base.IsBusy = true;

                await _svc.MakeAppointment(_worklistViewModel?.Uid??_worklist?.Uid, SelectedDateTime.Value.ToUniversalTime(),
                    SelectedDevice?.SerialNumber, _userManager!.CurrentUser);


                this.Close(true);
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Enables the command only once a time is chosen. MakeAppointment checks this again
        /// itself.
        /// </summary>
        bool CanMakeAppointment()
        {
            return SelectedDateTime != null;
        }

        public RelayCommand NewAppointmentCommand { get; set; }

        /// <summary>
        /// Turns on the historical measurement warning that NewAppointment shows before saving.
        /// </summary>
        public bool EPOSWarnEnable
        {
            get { return _copy.GetValue<bool>("OtherSetting.EPOSWarnEnable"); }
        }


        /// <summary>
        /// Validates the time, device and patient, then saves in one of three ways chosen by the
        /// mode flags. A recheck creates a new worklist from the stored one, an edit updates the
        /// stored worklist and its linked exam, and otherwise a fresh worklist is created. Recheck
        /// wins if both flags are set. Success closes the popup with true, and any exception is
        /// shown with the popup left open.
        /// </summary>
        private async void NewAppointment(bool isRetry = false)
        {
            try
            {
                if (!SelectedDateTime.HasValue)
                {
                    base.ShowNotification(NotificationType.Warning, "", Telvevan.FSConnect.Localization.Resources.Appointment_Message_PleaseChooseAppointmentTime );
                    return;
                }
                if (Devices?.Count > 0 && SelectedDevice == null)
                {
                    base.ShowNotification(NotificationType.Warning, "", Telvevan.FSConnect.Localization.Resources.Appointment_Message_PleaseSelectAppointmentDepartmentEquipment);
                    return;
                }
                if (this.SelectedPatient == null)
                {
                    base.ShowNotification(NotificationType.Warning, "", Telvevan.FSConnect.Localization.Resources.Appointment_Message_PleaseSelectAppointmentPatient);
                    return;

                }

                #region Alert historical measurements

                // Runs only on the command's first pass and never in edit mode. If the patient has
                // an earlier exam, the alarm opens with a callback that calls
                // NewAppointment(false). That call repeats the checks but skips this block, so the
                // save happens once the user continues.
                if (isRetry && EPOSWarnEnable && !IsEditMode)
                {
                    // FindLastExam rethrows after reporting, so a failed lookup lands in the catch
                    // below and nothing is saved.
                    var exams = await FindLastExam(SelectedPatient);
                    if (exams != null && exams.Count() > 0)
                    {
                        OpenQCAlarmView(exams.First(), new Action(() => { NewAppointment(false); }));
                        return;
                    }
                }

                #endregion


                base.IsBusy = true;


                // Stored in UTC. Loading converts it back with ToLocalTime.
                var timeBegin = SelectedDateTime.Value.ToUniversalTime();
                string? targetDevice = SelectedDevice?.SerialNumber;


                Worklist newWorklist=null;

                // Needs _worklist, which the worklist type 1 payload sets. The new record takes
                // EsCloudWorklistId, message IDs, comment, sending application, long data field,
                // DICOM and EDC fields from the stored worklist. Everything else comes from the
                // form, including ExamTypeName as typed.
                if (IsRecheckMode)
                {
                    newWorklist = new Worklist()
                    {
                        Active = IsActivated,
                        Origin = WorkOrderOrigin.Manual.ToString(),
                        EsCloudWorklistId = _worklist.EsCloudWorklistId,
                        MessageId = _worklist.MessageId,
                        EmrMessageId = _worklist.EmrMessageId,
                        Comment = _worklist.Comment,
                        IsArrived = IsActivated,
                        TimeArrival = IsActivated ? timeBegin : null,
                        TimeBegin = timeBegin,
                        PatientId = SelectedPatient.ID,
                        Patient = SelectedPatient,
                        SendingApplication = _worklist.SendingApplication,
                        TargetDevice = targetDevice,
                        InPatientNo = InPatientNo,
                        OutPatientNo = OutPatientNo,
                        BedNo = BedNo,
                        CheckupPatientNo = CheckupPatientNo,
                        DataField1 = DataField1,
                        DataField2 = DataField2,
                        LongDataField = Worklist.LongDataField,
                        OpDeptCode = OpDeptCode,
                        OpDeptName = OpDeptName,
                        ApplyDeptCode = ApplyDeptCode,
                        ApplyDeptName = ApplyDeptName,
                        ApplyDocNo = ApplyDocNo,
                        ApplyDocName = ApplyDocName,
                        DICOMAccessionNumber = Worklist.DICOMAccessionNumber,
                        DICOMStudyInstanceID = Worklist.DICOMStudyInstanceID,
                        DICOMPatientID = Worklist.DICOMPatientID,
                        EDCFollowUpID = Worklist.EDCFollowUpID,
                        EDCProjectID = Worklist.EDCProjectID,
                        EDCSubjectID = Worklist.EDCSubjectID,
                        ExamTypeCode = ExamTypeCode == null ? null : ((int)ExamTypeCode).ToString(),
                        ExamTypeName = ExamTypeName,
                        Status = Status,
                        PatientType = PatientType != null ? Convert.ToInt32(PatientType) : 0,
                        OperatorNo = OperatorNo,
                        OperatorName = OperatorName,
                        Indication = getSelectIndicationKey()
                    };

                    // An entry that is not activated is saved as Released, whatever the form
                    // status says. An activated one gets the current time as arrival, in place of
                    // the appointment time set in the initializer.
                    if (!IsActivated)
                    {
                        newWorklist.Status = WorklistStatus.Released;
                    }
                    else
                    {
                        newWorklist.TimeArrival = DateTime.UtcNow;
                    }

                    // When the current user has an institution ID, that institution is looked up
                    // and its ID stored, or null if the lookup finds nothing. Otherwise
                    // InstitutionId is left unset.
                    if(!String.IsNullOrEmpty(_userManager?.CurrentUser?.InstitutionId))
                    {
                        var institution = await _institutionService.QueryByInstitutionIdAsync(_userManager?.CurrentUser?.InstitutionId);
                        newWorklist.InstitutionId = institution?.ID;
                    }

                    // The returned record replaces the local one, so the audit entry uses the
                    // returned Uid.
                    newWorklist = await _svc.Create(newWorklist);
                    await _userManager.CreateAuditLog(new AuditLog() { Place = "检查预约管理", Operate = String.Format("再次预约信息,预约ID:{0},患者ID:{1},患者姓名:{2}", newWorklist.Uid, newWorklist.PatientId, newWorklist.Patient.FullName), Result = "成功" });
                }
                else if (IsEditMode)
                {

                    // Reloads the stored worklist by Uid and overwrites only the fields the form
                    // owns, so other stored fields keep their values. Activation and arrival
                    // change together: deactivating clears TimeArrival, and activating sets it to
                    // now.
                    Worklist worklist = await _svc.GetById(_worklist.Uid);
                    worklist.Active = IsActivated;
                    worklist.IsArrived = IsActivated;
                    worklist.TimeArrival = IsActivated ? DateTime.UtcNow : null;
                    worklist.TimeBegin = timeBegin;
                    worklist.PatientId = SelectedPatient.ID;
                    worklist.Patient = SelectedPatient;
                    worklist.TargetDevice = targetDevice;
                    worklist.InPatientNo = InPatientNo;
                    worklist.OutPatientNo = OutPatientNo;
                    worklist.BedNo = BedNo;
                    worklist.CheckupPatientNo = CheckupPatientNo;
                    worklist.DataField1 = DataField1;
                    worklist.DataField2 = DataField2;
                    worklist.OpDeptCode = OpDeptCode;
                    worklist.OpDeptName = OpDeptName;
                    worklist.ApplyDeptCode = ApplyDeptCode;
                    worklist.ApplyDeptName = ApplyDeptName;
                    worklist.ApplyDocNo = ApplyDocNo;
                    worklist.ApplyDocName = ApplyDocName;
                    worklist.ExamTypeCode = ExamTypeCode == null ? null : ((int)ExamTypeCode).ToString();
                    // Rewritten as the enum member's name, or null, rather than taken from the
                    // ExamTypeName property.
                    worklist.ExamTypeName = ExamTypeCode?.ToString();
                    worklist.Status = Status;
                    // A missing patient type is stored as 0.
                    worklist.PatientType = PatientType != null ? Convert.ToInt32(PatientType) : 0;
                    worklist.OperatorNo = OperatorNo;
                    worklist.OperatorName = OperatorName;
                    worklist.Indication = getSelectIndicationKey();
                    worklist.ExamUid = ExamUid;
                    worklist.MessageId = MessageId;

                    if (!String.IsNullOrEmpty(_userManager?.CurrentUser?.InstitutionId))
                    {
                        var institution = await _institutionService.QueryByInstitutionIdAsync(_userManager?.CurrentUser?.InstitutionId);
                        worklist.InstitutionId = institution?.ID;
                    }
                    // The worklist is saved before the exam, so UpdateExam copies the values just
                    // written. If the exam update throws, the worklist has already been saved.
                    await _svc.Update(worklist);
                    await UpdateExam(worklist);
                    await _userManager.CreateAuditLog(new AuditLog() { Place = "检查预约管理", Operate = String.Format("编辑预约信息,预约ID:{0},患者ID:{1},患者姓名:{2}", worklist.Uid, worklist.PatientId, worklist.Patient.FullName), Result = "成功" });
                    // Sets the shared refresh flag on _serviceManager; of the three save branches,
                    // only this one sets it.
                    _serviceManager.IsNeedRefresh = true;

                }
                else
                {
                    // Built only from the form, with Manual origin, and ExamTypeName is the enum
                    // member's name.
                    newWorklist = new Worklist()
                    {
                        Patient = SelectedPatient,
                        PatientId = SelectedPatient.ID,
                        Origin = WorkOrderOrigin.Manual.ToString(),
                        TimeBegin = timeBegin,
                        TimeArrival = IsActivated ? DateTime.UtcNow : null,
                        TargetDevice = targetDevice,
                        Active = IsActivated,
                        InPatientNo = InPatientNo,
                        OutPatientNo = OutPatientNo,
                        BedNo = BedNo,
                        CheckupPatientNo = CheckupPatientNo,
                        DataField1 = DataField1,
                        DataField2 = DataField2,
                        OpDeptCode = OpDeptCode,
                        OpDeptName = OpDeptName,
                        ApplyDeptCode = ApplyDeptCode,
                        ApplyDeptName = ApplyDeptName,
                        ApplyDocNo = ApplyDocNo,
                        ApplyDocName = ApplyDocName,
                        ExamTypeCode = ExamTypeCode == null ? null : ((int)ExamTypeCode).ToString(),
                        ExamTypeName = ExamTypeCode?.ToString(),
                        Status = Status,
                        PatientType = PatientType != null ? Convert.ToInt32(PatientType) : 0,
                        OperatorNo = OperatorNo,
                        OperatorName = OperatorName,
                        Indication = getSelectIndicationKey(),
                    };

                    if (!String.IsNullOrEmpty(_userManager?.CurrentUser?.InstitutionId))
                    {
                        var institution = await _institutionService.QueryByInstitutionIdAsync(_userManager?.CurrentUser?.InstitutionId);
                        newWorklist.InstitutionId = institution?.ID;
                    }

                    newWorklist = await _svc.Create(newWorklist);
                    await _userManager.CreateAuditLog(new AuditLog() { Place = "检查预约管理", Operate = String.Format("新建预约信息,预约ID:{0},患者ID:{1},患者姓名:{2}", newWorklist.Uid, newWorklist.PatientId, newWorklist.Patient.FullName), Result = "成功" });

                    // Hands the created record back through the view container's payload. The
                    // other branches leave the payload as it was.
                    base.ViewContainer.Payload = newWorklist;
                }

                this.Close(true);
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public RelayCommand CancelCommand { get; set; }

        /// <summary>
        /// Clears any payload before closing with null, so the caller gets neither a record nor a
        /// result.
        /// </summary>
        private void Cancel()
        {
            if (ViewContainer != null)
            {
                ViewContainer.Payload = null;
                ViewContainer.Close(null);
            }
        }

        /// <summary>
        /// Reports a lookup failure here and rethrows it, so the caller's catch handles it as well.
        /// </summary>
        async Task<IEnumerable<Exam>> FindLastExam(Patient patient)
        {
            try
            {
                return await _examService.GetLastByPatientInfo(patient.ID);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Queued on the UI thread at ApplicationIdle priority, with a new child window command
        /// resolved on each call. The parameter list holds continueCall first, then four strings:
        /// the exam date, the CAP value with "dB/m", the stiffness median with "kPa", and the
        /// intercostal space description.
        /// </summary>
        void OpenQCAlarmView(Exam exam, Action continueCall)
        {
            ExecuteOnUIThread(new Action(() =>
            {
                _alertMessageCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                {
                    View = "EValueAlarmView",
                    Size = EValueViewSize,
                    Title = "QCThird",
                    OpenModal = true,
                    HiddenHeader = true,
                    CanClose = true,
                    CanExecute = () => true,
                    Callback = null
                }));

                List<object> paramlist = new List<object>();
                paramlist.Add(continueCall);
                string itercostalsite = string.Empty;
                // The description stays empty when the exam has no intercostal space.
                if (exam.IntercostaleSpace != null)
                    itercostalsite = new EnumHelper().GetEnumDescription((Enum)exam.IntercostaleSpace);
                string capmedian = exam.CAPMedian.ToString();
                // Exams made with the enhanced algorithm report the enhanced CAP mean instead of
                // the CAP median. An unset IsEnhancedAlgorithm counts as false.
                if (exam.IsEnhancedAlgorithm == true)
                    capmedian = exam.EnhancedCapMean.ToString();
                paramlist.Add(new string[] {
                    exam.Date.ToString(),
                    capmedian + "dB/m",
                    exam.StiffnessMedian.ToString() + "kPa",
                    itercostalsite
                });
                _alertMessageCommand?.Execute(paramlist);
            }), DispatcherPriority.ApplicationIdle);
        }

        public RelayCommand ChoosePatientCommand { get; set; }

        private ChildWindowCommand _patientPickerWindowCommand;

        /// <summary>
        /// The picker command is created on first use and reused afterwards; its callback sets
        /// SelectedPatient.
        /// </summary>
        private void ChoosePatient()
        {
            if (_patientPickerWindowCommand == null)
            {
                _patientPickerWindowCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                new OpenWindowOptions
                {
                    View = "PatientPickerView",
                    Size = new Size(800, 600),
                    Title = Telvevan.FSConnect.Localization.Resources.Label_ChoosePatient,
                    OpenModal = true,
                    CanClose = true,
                    CanExecute = () => true,
                    Callback = new Action<ChildWindowResult>(PatientPickerCallback)
                }));
            }

            _patientPickerWindowCommand.Execute(null);
        }

        /// <summary>
        /// Only a confirmed result changes the patient. A confirmed result whose payload is not a
        /// Patient sets it to null.
        /// </summary>
        private void PatientPickerCallback(ChildWindowResult obj)
        {
            if (obj.Result == true)
            {
                var patient = obj.Payload as Patient;
                this.SelectedPatient = patient;

            }
        }

        private Patient _selectedPatient;
        public Patient SelectedPatient
        {
            get => _selectedPatient;
            set
            {
                // Assigning the same instance again does nothing. A new patient's date of birth is
                // cut to its date part on the assigned object itself, so the caller's Patient
                // changes too.
                if (_selectedPatient != value)
                {
                    _selectedPatient = value;
                    if (_selectedPatient != null)
                        _selectedPatient.DateOfBirth = _selectedPatient?.DateOfBirth?.Date;
                    RaisePropertyChanged(nameof(SelectedPatient));
                }
            }
        }

        private bool _isActivated;
        public bool IsActivated
        {
            get => _isActivated;
            set
            {
                if (_isActivated != value)
                {
                    _isActivated = value;
                    RaisePropertyChanged(nameof(IsActivated));
                }
            }
        }

        /// <summary>
        /// True only when IsExamFinished is set and SelectedExam is not flagged IsDeleted; a null
        /// SelectedExam counts as not flagged. It has no backing field, so code that changes either
        /// value raises it explicitly.
        /// </summary>
        public bool IsExamDeleted
        {
            get
            {
                if (IsExamFinished)
                {
                    return SelectedExam?.IsDeleted != true;
                }
                return false;
            }
        }

        /// <summary>
        /// The grid shared by ClockItems and the recheck time rounding. GenerateClockItems uses
        /// only the time of day of CLOCK_BEGIN and CLOCK_END.
        /// </summary>
        private readonly int CLOCK_INTERVAL = 15;
        private readonly DateTime CLOCK_BEGIN = new DateTime(1, 1, 1, 7, 30, 0);
        private ObservableCollection<TimeSpan> _items;
        /// <summary>
        /// Built on first read: 07:30 to 18:30 every 15 minutes with both ends included, giving 44
        /// steps plus one, or 45 entries.
        /// </summary>
        public ObservableCollection<TimeSpan> ClockItems
        {
            get
            {
                if (_items == null)
                {
                    _items = GenerateClockItems(this.CLOCK_BEGIN, CLOCK_END, CLOCK_INTERVAL);
                }
                return _items;
            }
        }
        readonly DateTime CLOCK_END = new DateTime(1, 1, 1, 18, 30, 0);

        /// <summary>
        /// Advances `from` by interval minutes while it is not past `to`, keeping only each step's
        /// time of day.
        /// </summary>
        private ObservableCollection<TimeSpan> GenerateClockItems(DateTime from, DateTime to, int interval)
        {
            var clockTimes = new ObservableCollection<TimeSpan>();
            for (; from <= to; from = from.AddMinutes(interval))
            {
                clockTimes.Add(new TimeSpan(from.Hour, from.Minute,from.Second));
            }
            return clockTimes;
        }

        private ObservableCollection<Device> _devices;
        /// <summary>
        /// The whole collection is replaced rather than changed in place, so one notification
        /// refreshes the bound list.
        /// </summary>
        public ObservableCollection<Device> Devices
        {
            get => _devices;
            set
            {
                _devices = value;
                RaisePropertyChanged(nameof(Devices));
            }
        }


        private Device _selectedDevice;
        public Device SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                _selectedDevice = value;
                RaisePropertyChanged(nameof(SelectedDevice));
            }
        }

        /// <summary>
        /// Wraps a Device with a selection flag for list display.
        /// </summary>
        public class DeviceViewModel : ViewModelBase
        {
            Device _device;
            bool _isChecked;
            public DeviceViewModel(Device device, IServiceContainer container)
                : base(container)
            {
                _device = device;
            }

            public bool IsSelected
            {
                get => _isChecked;
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        RaisePropertyChanged(nameof(IsSelected));
                    }
                }
            }

            public string Name
            {
                // ?? binds looser than +, so the fallback is the whole concatenation. With
                // DisplayName null, Model "M1" and serial "S9", the name is "M1(S9)".
                get { return _device.DisplayName ?? _device.Model + "(" + _device.SerialNumber + ")"; }
            }

            public string SN
            {
                get { return _device.SerialNumber; }
            }
        }

        private RelayCommand _linkToExamCommand;
        /// <summary>
        /// Created on first read and reused. A confirmed exam pick goes to SetLinkedExam.
        /// </summary>
        public RelayCommand LinkToExamCommand
        {
            get
            {
                if (_linkToExamCommand == null)
                {
                    _linkToExamCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                       new OpenWindowOptions
                       {
                           View = "ExamPickerView",
                           Size = new Size(800, 630),
                           Title = Telvevan.FSConnect.Localization.Resources.Label_LinkToExam,
                           OpenModal = true,
                           CanClose = true,
                           Callback = new Action<ChildWindowResult>(SetLinkedExam)
                       }));
                }

                return _linkToExamCommand;
            }


        }

        public RelayCommand ViewMessageCommand{ get; set; }

        /// <summary>
        /// MessageId must be an integer in text; a missing or non-numeric ID shows a warning
        /// instead. A new viewer command is resolved each time and given the parsed ID.
        /// </summary>
        private void ViewMessage()
        {
            try
            {
                if (!string.IsNullOrEmpty(MessageId) && int.TryParse(MessageId, out int id))
                {
                    var cmd = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                       new OpenWindowOptions
                       {
                           View = "ConnectivityModuleMessageEditView",
                           Size = new Size(800, 630),
                           Title = "查看消息",
                           OpenModal = true,
                           CanClose = true
                       }));
                    cmd.Execute(id);
                }
                else {
                    this.ShowNotification(NotificationType.Warning, "Message not linked", null);
                }
            }
            catch (Exception ex) { 
                this.ShowErrorNotification(ex);
            }

        }

        private RelayCommand _linkChannelMessage;
        /// <summary>
        /// Created on first read and reused. A confirmed pick goes to SetLinkedMessage.
        /// </summary>
        public RelayCommand LinkChannelMessage
        {
            get
            {
                if (_linkChannelMessage == null)
                {
                    _linkChannelMessage = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                       new OpenWindowOptions
                       {
                           View = "ConnectivityModuleMessagePickerView",
                           Size = new Size(830, 630),
                           Title = Telvevan.FSConnect.Localization.Resources.Label_LinkChannelMessage,
                           OpenModal = true,
                           CanClose = true,
                           Callback = new Action<ChildWindowResult>(SetLinkedMessage)
                       }));
                }

                return _linkChannelMessage;
            }


        }

        /// <summary>
        /// Only a confirmed ChannelMessage payload replaces MessageId, which stores the message ID
        /// as text.
        /// </summary>
        void SetLinkedMessage(ChildWindowResult result)
        {
            if (result.Result == true)
            {
                if (result.Payload is ChannelMessage message)
                {
                    MessageId = message.ID.ToString();
                }
            }
        }

        /// <summary>
        /// Copies a picked exam into the form: ExamUid, operator name, and Finished status when its
        /// report is finished, Working otherwise. If the exam is linked to another worklist, that
        /// worklist's MessageId is taken when it is non-empty and different from this one's.
        /// OperatorNo is then looked up from the operator's name unless it equals either of two
        /// fixed strings, and a failed lookup sets it to null.
        /// </summary>
        async void SetLinkedExam(ChildWindowResult result)
        {
            try
            {
                if (result.Result == true)
                {

                    if (result.Payload is Telvevan.FibroViewLite.Desktop.ViewModel.ExamViewModel exam)
                    {

                        SelectedExam = exam;
                        ExamUid = exam.UID;
                        Status = exam.ReportStatus == ReportStatus.Finish ? WorklistStatus.Finished : WorklistStatus.Working;
                        IsExamFinished = SelectedExam != null;
                        OperatorName = exam.Operator;
                        if (exam.IsWorklistLinked && exam.WorklistUid != Worklist.Uid)
                        {
                            Worklist dtoWorklist = await _svc.GetById(exam.WorklistUid);
                            if (dtoWorklist != null)
                            {
                                if (!string.IsNullOrEmpty(dtoWorklist.MessageId) && dtoWorklist.MessageId != Worklist.MessageId)
                                    MessageId = dtoWorklist.MessageId;
                            }
                        }
                        if (exam.Operator != "Operator" && exam.Operator != "操作员")
                            OperatorNo = await TryGetExternalIDFromDisplayValue(exam.Operator);

                        RaisePropertyChanged(nameof(IsExamDeleted));
                    }
                }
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
        /// Copies a saved worklist onto its linked exam. Without an ExamUid, or when no exam is
        /// found, it returns true without calling the service. Otherwise it returns the exam
        /// service's update result, sent together with the current session ID.
        /// </summary>
        private async Task<bool> UpdateExam(Worklist worklist)
        {
            if (!string.IsNullOrEmpty(worklist.ExamUid))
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
                    exam.Operator = worklist.OperatorName;
                    exam.ReferringPhysician = worklist.ApplyDocName;
                    exam.WorklistUid = worklist.Uid;

                    // Patient fields are copied only when the worklist carries a Patient. Without
                    // one, the exam keeps its stored name, code, gender and body data.
                    if (worklist.Patient != null)
                    {
                        exam.FirstName = worklist.Patient.FirstName;
                        exam.LastName = worklist.Patient.LastName;
                        exam.Code = worklist.Patient.Code;
                        exam.Gender = worklist.Patient.Gender;
                        if (worklist.Patient.DateOfBirth.HasValue)
                        {
                            // Stores the date of birth as days from Exam._2000. Convert.ToInt32
                            // rounds fractional days to the nearest whole number, and earlier
                            // dates give negative values.
                            exam.DateOfBirthValue = Convert.ToInt32((worklist.Patient.DateOfBirth.Value - Exam._2000).TotalDays);
                        }
                        exam.Height = worklist.Patient.Height;
                        exam.Weight = worklist.Patient.Weight;
                    }

                    var examTuple = new Tuple<Exam, string>(exam, Telvevan.Core.UserInfo.SessionID);

                    return await _examService.Update(examTuple);
                }

            }
            return true;
        }

        /// <summary>
        /// Returns the ExternalID of the first dictionary item with DictionaryID equal to UserDicId
        /// whose display value equals the text. It returns null for empty input, no match or any
        /// error, and errors are also logged.
        /// </summary>
        private async Task<string?> TryGetExternalIDFromDisplayValue(string displayValue)
        {
            try
            {
                if (string.IsNullOrEmpty(displayValue))
                    return null;
                var item = await _dictionaryItemService.Query(d => d.DictionaryID == UserDicId && d.DisplayValue == displayValue, false);
                return item?.FirstOrDefault()?.ExternalID;
            }
            catch (Exception ex) { 
            _log.Error(ex);
                return null;
            }
        }

    }
}
