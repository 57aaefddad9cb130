/*
 * Drives a registration popup that turns a scanned or typed code into a patient's worklist entry
 * and marks that patient as arrived. A payload set on the popup goes through OnSetpayload: an
 * appointment QR link is parsed and stored as a new worklist by CreateWorklist, and then, like any
 * other string, handed to QueryHis. QueryHis reloads the device list with Load, then fetches the
 * newest HIS worklist along with its patient and any finished exam. PatientArriveCommand runs
 * PatientArrive, which reports the arrival, may launch an external box process and closes the
 * popup. Settings are read and written through the shared configuration, and each write is
 * recorded in a dirty map.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.QRCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class RegistrationViewModel : PopupViewModel
    {
        private IWorklistService _worklistService;
        private Patient _patient;
        private WorklistItemViewModel _worklist;
        private IDeviceService _deviceService;
        private ObservableCollection<Device> _devices;
        private IExamService _examService;
        private readonly IUserManager _userManager;
        private readonly IQRCodeClientService<ParticipationPayload> _qrcodeService;
        private ExamViewModel _exam;

        /// <summary>
        /// Keyed by the calling member name that SetValue receives; an entry becomes true once that
        /// member writes a setting, and nothing in this class sets it back to false.
        /// </summary>
        private IDictionary<string, bool> _dirtyCheck = new Dictionary<string, bool>();
        private string _searchContent;
        private string _message;
        private Device _selectedDevice;

        public RelayCommand PatientArriveCommand { get; private set; }
        /// <summary>
        /// Backed by a configuration key under OtherSetting; when it is false, OpenBoxProcess does
        /// nothing. Its dirty entry is recorded under the property name, not under the key.
        /// </summary>
        public bool EnableQuickBOXWorklist
        {
            get { return GetValue<bool>("OtherSetting.EnableQuickBOXWorklist"); }
            set { SetValue("OtherSetting.EnableQuickBOXWorklist", value); RaisePropertyChanged(nameof(EnableQuickBOXWorklist)); }
        }
        
        public RegistrationViewModel(IServiceContainer container) : base(container)
        {
            _worklistService = container.Resolve<IWorklistService>();
            _deviceService = container.Resolve<IDeviceService>();
            _examService = container.Resolve<IExamService>();
            _userManager = container.Resolve<IUserManager>();
            _qrcodeService = container.Resolve<IQRCodeClientService<ParticipationPayload>>();
            PatientArriveCommand = new RelayCommand(PatientArrive);
            _configuration = container.Resolve<IConfiguration>();
        }

        /// <summary>
        /// Comma-separated device serial numbers stored under the configuration key
        /// "TargetDevices"; QueryHis passes the value to the HIS query, and Load splits it to
        /// choose which devices to list.
        /// </summary>
        public string TargetDevices {
            get {
                return GetValue<string>(nameof(TargetDevices));
            }
            set {
                SetValue(nameof(TargetDevices), value);
                RaisePropertyChanged(nameof(TargetDevices));
            }
        }

        private T GetValue<T>(string key)
        {
            return _configuration.GetValue<T>(key);
        }
        /// <summary>
        /// CallerMemberName fills caller with the invoking member, so setting TargetDevices stores
        /// the value and leaves _dirtyCheck["TargetDevices"] true; the lookup before Add keeps a
        /// second write from throwing on a duplicate key.
        /// </summary>
        private void SetValue<T>(string key, T value, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            _configuration.SetValue(key, value);
            if (!_dirtyCheck.TryGetValue(caller, out _))
            {
                _dirtyCheck.Add(caller, true);
            }
            else
            {
                _dirtyCheck[caller] = true;
            }
        }

        public string WorklistStatus
        {
            get
            {
                return _worklist?.Status;
            }
        }

        /// <summary>
        /// True once QueryHis has loaded an exam, which it does when the chosen worklist carries an
        /// ExamUid.
        /// </summary>
        public bool IsExamFinished
        {
            get
            {
                return Exam != null;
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
                // IsExamFinished and CanPerfromPatientArrived are derived from Exam and have no
                // setters of their own, so they are raised here to keep their bindings current.
                _exam = value;
                RaisePropertyChanged(nameof(Exam));
                RaisePropertyChanged(nameof(IsExamFinished));
                RaisePropertyChanged(nameof(CanPerfromPatientArrived));
            }
        }

        /// <summary>
        /// Arrival is allowed only with a loaded patient and no finished exam.
        /// </summary>
        public bool CanPerfromPatientArrived => HasPatient && Exam == null;

        public bool HasPatient => Patient != null;

        public string SearchContent
        {
            get
            {
                return _searchContent;
            }

            set
            {
                _searchContent = value;
                RaisePropertyChanged(nameof(SearchContent));
            }
        }

        public string Message
        {
            get
            {
                return _message;
            }

            set
            {
                _message = value;
                RaisePropertyChanged(nameof(Message));
            }
        }

        public Patient Patient
        {
            get
            {
                return _patient;
            }

            set
            {
                // HasPatient and CanPerfromPatientArrived depend on this value, so both are raised
                // again.
                _patient = value;
                RaisePropertyChanged(nameof(Patient));
                RaisePropertyChanged(nameof(HasPatient));
                RaisePropertyChanged(nameof(CanPerfromPatientArrived));
            }
        }
        public WorklistItemViewModel Worklist
        {
            get
            {
                return _worklist;
            }

            set
            {
                // WorklistStatus reads through _worklist, so it is raised here too.
                _worklist = value;
                RaisePropertyChanged(nameof(Worklist));
                RaisePropertyChanged(nameof(WorklistStatus));
            }
        }

        public ObservableCollection<Device> Devices
        {
            get
            {
                return _devices;
            }

            set
            {
                // This is a reference comparison, so assigning a new collection always notifies,
                // even when its contents are equal.
                if (_devices != value)
                {
                    _devices = value;
                    RaisePropertyChanged(nameof(Devices));
                }
            }
        }

        public Device SelectedDevice
        {
            get
            {
                return _selectedDevice;
            }

            set
            {
                if (_selectedDevice != value)
                {
                    _selectedDevice = value;
                    RaisePropertyChanged(nameof(SelectedDevice));
                }
            }
        }

        /// <summary>
        /// Holds the most recent device fetch started by Load.
        /// </summary>
        Task<IEnumerable<Device>> getDevices;
        /// <summary>
        /// Returns at once when offline, leaving Devices as it was. Otherwise it keeps the active
        /// devices whose serial numbers appear in the TargetDevices setting, in the setting's
        /// order: with the setting "B,A" and active devices A, B and C, Devices becomes B, A. A
        /// serial listed twice is added twice.
        /// </summary>
        private async Task Load()
        {
            if (!IsConnected)
            {
                return;
            }
            IsBusy = true;
            try
            {
                getDevices = _deviceService.GetAll();
                IEnumerable<Device> models = await getDevices;
                    if (models != null && models.Any())
                    {
                        // Reads the same configuration key that backs TargetDevices, through a
                        // freshly resolved IConfiguration.
                        string[] targetDevice = _container.Resolve<IConfiguration>().GetValue<string>("TargetDevices").Split(',');
                        Devices = new ObservableCollection<Device>();
                        var act = models.Where((d) => d.Active == true);
                        foreach (var item in targetDevice)
                        {
                            var dev = act.Where((d) => d.SerialNumber == item);
                            // When called from QueryHis, Load runs inside a Task.Run task, so each
                            // Add is marshalled to the UI dispatcher for the bound collection.
                            if (dev.Any()) Application.Current.Dispatcher.Invoke(() => Devices.Add(dev.First()));
                        }
                    }
                    else
                    {
                        // A null or empty result still yields an empty collection rather than
                        // keeping the previous devices.
                        Devices = new ObservableCollection<Device>();
                    }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
            finally
            {
                // This clears IsBusy while QueryHis is still in progress; QueryHis sets it again
                // right afterwards.
                IsBusy = false;
            }
        }

        /// <summary>
        /// The queued task is not awaited, so this method returns at once; the try/catch covers
        /// only the prefix check and QR parsing, which run synchronously here.
        /// </summary>
        protected override void OnSetpayload(object payload)
        {
            base.OnSetpayload(payload);
            try
            {
                if (IsAppointmentESQrcode(payload as string, out var worklistPayload))
                {
                    Task.Run(async() =>
                    {
                        // Stores the appointment as a worklist first, so the HIS query that
                        // follows, keyed by the same id, can find it.
                        await CreateWorklist(worklistPayload);
                    });
                }
                else
                {
                    Task.Run(async () =>
                    {
                        await QueryHis(payload);
                    });
                }
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
        }

        /// <summary>
        /// Builds a patient and an active worklist from the parsed QR data, stores them, then runs
        /// the normal lookup with the payload id. Exceptions propagate to the surrounding task; the
        /// finally block only resets IsBusy.
        /// </summary>
        private async Task CreateWorklist(ParticipationPayload payload)
        {
            try
            {
                IsBusy = true;
                var patient = new Patient
                {
                    DsPatientUid = payload.ESPass,                    
                    LastName = payload.Name,
                    Gender = (Gender)(payload.Gender ?? 0),//是有设置默认值的
                    DateOfBirth = payload.BirthDate?.DateTime,
                    ESPass = payload.ESPass
                };
                var wl = new Worklist
                {
                    Uid = payload.Id,
                    Patient = patient,
                    Active = true,
                };

                await _worklistService.CreateOrUpdate(new[] { wl }, UpdateType.Create, UpdateType.Update);
                await QueryHis(payload.Id);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Recognizes an appointment link by its scheme-and-host prefix alone, compared
        /// case-insensitively. A match returns true whatever ParseMessage yields. Any other input,
        /// including null or empty, returns false with a null worklist.
        /// </summary>
        private bool IsAppointmentESQrcode(string payload, out ParticipationPayload worklist)
        {
            if (string.IsNullOrEmpty(payload))
            {
                worklist = null;
                return false;
            }
            if (payload.StartsWith("http://ap.telvevan.cn", StringComparison.OrdinalIgnoreCase)
                || payload.StartsWith("https://ap.telvevan.cn", StringComparison.OrdinalIgnoreCase))
            {
                worklist = this._qrcodeService.ParseMessage(new Telvevan.Core.Data.QRCode() { Content = payload }, QRCodeParseOptions.ApPost | QRCodeParseOptions.Adaptor);
                return true;
            }
            worklist = null;
            return false;
        }

        /// <summary>
        /// Non-string payloads are ignored. The device list is reloaded first, so the worklist view
        /// model and the device preselection below see current devices.
        /// </summary>
        private async Task QueryHis(object payload)
        {
            if (payload is string strPayload)
            {
                await Load();//增加一个加载过程
                try
                {
                    // Clearing the previous patient and exam first means a failed or empty query
                    // leaves no stale record on screen.
                    Patient = null;
                    Exam = null;
                    SearchContent = strPayload;
                    IsBusy = true;
                    var worklists = await _worklistService.QueryHIS(strPayload, TargetDevices);
                    if (worklists != null && worklists.Any())
                    {
                        // When several worklists come back, the one with the greatest Ts wins; for
                        // example, between entries with Ts 5 and Ts 9, the one with 9 is used.
                        var wl = worklists.OrderByDescending(r => r.Ts).FirstOrDefault();
                        if (!string.IsNullOrEmpty(wl.ExamUid))
                        {
                            Exam = await GetExamById(wl.ExamUid);
                        }
                        // Exam is set before Worklist and Patient, so CanPerfromPatientArrived is
                        // already false when a patient with a finished exam appears.
                        Worklist = new WorklistItemViewModel(_container, wl, Devices);
                        Patient = _worklist.Patient;
                        if (Worklist.TargetDevice != null && Devices != null)
                        {
                            // Matches by serial number; if the target device is not among the
                            // listed devices, SelectedDevice becomes null.
                            Device preSelDevice = Devices.FirstOrDefault(d => d.SerialNumber == Worklist.TargetDevice.SerialNumber);
                            SelectedDevice = preSelDevice;
                        }
                    }
                    else
                    {
                        Message = "没有找到患者登记信息,请检查导诊号或稍后重试！";
                    }
                }
                catch (Exception ex)
                {
                    ShowErrorNotification(ex);
                    _log.Error(ex);
                }
                finally
                {
                    IsBusy = false;
                }

            }
        }
        /// <summary>
        /// A null id yields null; otherwise the fetched exam is wrapped together with its own
        /// patient.
        /// </summary>
        private async Task<ExamViewModel> GetExamById(string examId)
        {
            if (examId == null) return null;
            var exam = await _examService.GetById(examId);
            return new ExamViewModel(_container, exam, exam.Patient, false);
        }

        /// <summary>
        /// Because this is async void, errors must be caught here, where they become an error
        /// notification. The two guards repeat the CanPerfromPatientArrived conditions with a
        /// message for each case.
        /// </summary>
        private async void PatientArrive()
        {
            try
            {

                if (_worklist == null)
                {
                    ShowNotification(NotificationType.Error, "预约信息未找到！");
                    return;
                }
                if (Exam != null)
                {
                    ShowNotification(NotificationType.Warning, "检查已完成，请勿重复激活到诊！");
                    return;
                }
                IsBusy = true;
                // Reports the arrival with the current user, the local time and a comma-joined
                // list of every listed device serial, not only SelectedDevice. With no device
                // list, the joined string is empty.
                if (await _worklistService.PatientArrived(_worklist.Uid, 
                    _userManager?.CurrentUser, DateTimeOffset.Now, true,
                    String.Join(",", Devices?.Select(d=>d.SerialNumber) ?? Enumerable.Empty<string>())))
                {
      
                    // The device check runs on a pool thread. OpenBoxProcess returns at its first
                    // await, so the popup can close before the external process starts.
                    await Task.Run(() =>
                    {
                        if (_worklist != null)
                        {
                            if (Equals("X", _worklist.TargetDevice?.Model) || Equals(true, _worklist.TargetDevice?.SerialNumber.Contains("F8")))//X或者F8设备，打开开启检查的协议
                            {
                                OpenBoxProcess(_worklist.Uid, _worklist.TargetDevice.SerialNumber);
                            }
                        }
                    });

                    // The popup closes with a true result only after the service reports success.
                    Close(true);
                }
                else
                {
                    // On a false result the popup stays open and shows the patient's code and
                    // name.
                    ShowNotification(default(NotificationType), Patient?.Code ?? "", "[" + Patient?.FullName + "]激活到诊失败。");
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
        /// Does nothing unless EnableQuickBOXWorklist is set. Otherwise, after a 100 ms delay, it
        /// opens a custom-scheme URI built from the worklist id and device serial through the
        /// shell, so whichever handler is registered for that scheme receives them. Failures are
        /// only logged.
        /// </summary>
        private async void OpenBoxProcess(string worklistuid, string deviceSerial)
        {
            try
            {
                if (EnableQuickBOXWorklist == true)
                {
                    _log.Info("OpenBoxProcess - worklistuid:" + worklistuid + ",deviceSerial:" + deviceSerial);
                    await Task.Delay(100);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"velmetec-box://telvevan.cn/exam/start/v1?worklistId={worklistuid}&deviceSerial={deviceSerial}")
                    { UseShellExecute = true });
                }
            }
            catch(Exception ex) { 
                _log.Error(ex);
            }
        }
    }
}
