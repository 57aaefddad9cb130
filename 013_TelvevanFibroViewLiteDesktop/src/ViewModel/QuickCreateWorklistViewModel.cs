/*
 * Backs a quick-entry dialog that creates a patient and an already-arrived worklist entry in one
 * step. The constructor resolves its services and clones the configuration. It then fills the
 * department and doctor lists from named dictionaries, fills the indication list from a third
 * dictionary, and fills the device list from the cached devices the user has activated, filtered
 * by the configured serial numbers. Form bindings write into properties, and some setters
 * transform what they receive: BirthDate rewrites Age, SelectIndication turns display values into
 * keys through the parallel IndicationValue and IndicationKey lists, and Weight is rounded.
 * SavePatientCommand runs SavePatient, which validates the input, checks for a duplicate patient
 * and a duplicate worklist Uid, creates the patient and then the worklist that carries the new
 * patient ID, writes an audit entry and closes the host view with the worklist as its result.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model.Enum;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.Localization;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// The constructor starts the dictionary and device loading without waiting for it. Bound lists
    /// may therefore still be filling after the view first renders, and Indication may be swapped
    /// for a new collection once its dictionary arrives.
    /// </summary>
    public class QuickCreateWorklistViewModel : ViewModelBase
    {
        #region Field
        private IPatientClientService _patientService;

        private IWorklistService _worklistService;

        private IDictionaryService _dictionaryService;

        private IDeviceService _deviceService;
        private readonly IServiceContainer _container;

        private IConfiguration configuration;
        /// <summary>
        /// Clone of the resolved configuration. Every setting read after construction, through
        /// GetValue or directly in LoadDevice, comes from this object and not from the
        /// configuration field.
        /// </summary>
        private IConfiguration _copy;
        private IUserManager _userManager;
        private IInstitutionUserServiceProxy _institutionUserService;

        private readonly IInstitutionService _institutionService;
        #endregion
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="QuickCreateWorklistViewModel"/> class.
        /// </summary>
        /// <param name="container">The service container.</param>
        public QuickCreateWorklistViewModel(IServiceContainer container) : base(container)
        {
            // Services are resolved once here. The configuration field is only used to produce the
            // clone stored in _copy.
            configuration = container.Resolve<IConfiguration>();
            _copy = configuration.Clone();
            _patientService = container.Resolve<IPatientClientService>();
            _worklistService = container.Resolve<IWorklistService>();
            _dictionaryService = container.Resolve<IDictionaryService>();
            _deviceService = container.Resolve<IDeviceService>();
            _userManager = container.Resolve<IUserManager>();
            _institutionUserService = container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService = container.Resolve<IInstitutionService>();
            this._container = container;
            // The collections must exist before the loaders below run, because GetItem and
            // GetDictionaryItem append to the instances passed in rather than assigning the
            // properties.
            Indication = new ObservableCollection<DictionaryItem>();
            IndicationKey = new ObservableCollection<string>();
            ApplyDept = new ObservableCollection<string>();
            TargetDevices = new ObservableCollection<Device>();

            Doctors = new ObservableCollection<string>();
            SavePatientCommand = new RelayCommand(SavePatient, false); 
            // GetDictionaryItem and GetItem are async void, so the constructor returns before they
            // finish. Their results reach the view through collection change notifications. Each
            // loader keeps filling the collection instance it was given, even if the property is
            // later reassigned.
            GetDictionaryItem("IndicationDictionary", Indication);

            // Departments and doctors are held as display strings only, so the values saved on the
            // worklist are those same strings.
            GetItem("DeptDictionary", ApplyDept);
            GetItem("UserDictionary", Doctors);

            LoadDevice();
        }
        #endregion

        /// <summary>
        /// Raw comma-separated text of configured device serial numbers. Only its first entry is
        /// used as the preferred device.
        /// </summary>
        public string ConfigTargetDevices => GetValue<string>("TargetDevices");

        /// <summary>
        /// LoadDevice has no await, so it runs to completion synchronously inside the constructor.
        /// It reads the cached activated devices rather than querying the device service.
        /// </summary>
        private async void LoadDevice()
        {
            //用户绑定的设备列表
            string targetDevices = _copy.GetStringValue("TargetDevices");
            IEnumerable<Device> userBindDevices = FSCache.Get<IEnumerable<Device>>("CurrentUserActivatesDevice");//用户已经激活绑定的设备
            // If the configured text is blank, or the cache entry is missing or empty,
            // TargetDevices keeps the empty collection created in the constructor.
            if (!string.IsNullOrWhiteSpace(targetDevices) && userBindDevices != null && userBindDevices.Any())
            {
                // A device matches when its serial number appears anywhere in the configured text,
                // because this is a substring test on the whole string and not a lookup in a split
                // list.
                IEnumerable<Device> targets = userBindDevices.Where(p => targetDevices.Contains(p.SerialNumber));
                TargetDevices = new ObservableCollection<Device>(targets);
            }
            if (!string.IsNullOrWhiteSpace(ConfigTargetDevices))
            {
                // The preferred serial must equal a loaded device's serial exactly. For example,
                // with "SN1,SN2" only "SN1" is tried. When no loaded device has that serial,
                // SelectDevice becomes null.
                var device = ConfigTargetDevices.Split(',')[0].ToString();
                SelectDevice = (TargetDevices.Where(d => d.SerialNumber == device  )).FirstOrDefault();
            }
            // When exactly one device is available it is selected, overriding any configured
            // preference.
            if (TargetDevices?.Count==1)
            {
                SelectDevice = TargetDevices[0];
            }
        }

        /// <summary>
        /// Builds the device list from server data instead of the cache. A device qualifies when it
        /// belongs to one of the current user's institutions, has a valid licensed entry, and is
        /// either configured and active or the only candidate. The method stops without a message
        /// when the device service, the current user, or the user's institution memberships are
        /// missing.
        /// </summary>
        private async void GetDevice()
        {
            if (_deviceService == null)
            {
                return;
            }
            var targetDevice = await _deviceService.GetAll();
            if (targetDevice != null)
            {

                var currentUser = _userManager.CurrentUser;
                if (currentUser == null)
                {
                    return;
                }

                var institutionUsers = await _institutionUserService.GetByUserIdAsync(currentUser.ID);
                if (institutionUsers==null)
                {
                    return;
                }
                //所有符合的设备
                List<Device> validDevice = new List<Device>();
                //管理员设备
                var licDevices = await _institutionService.GetLicDevices();
                // Institution IDs are sent as one comma-joined string. An empty membership list
                // yields an empty string and ends the method.
                var institutionIds = string.Join(",", institutionUsers.Select(i => i.InstitutionId));
                if (string.IsNullOrEmpty(institutionIds))
                {
                    return;
                }
                var institutionDevices = await _institutionService.GetByInstitutionId(institutionIds);
                if (institutionDevices != null && institutionUsers != null)
                {
                    // Each membership is paired with the institution devices of the same
                    // institution. A device reachable through several memberships is visited more
                    // than once, and the Contains check below keeps it from being added twice.
                    foreach (var user in institutionUsers)
                    {
                        //遍历 机构设备
                        foreach (var institutionDevice in institutionDevices)
                        {
                            if (user.InstitutionId == institutionDevice.InstitutionId)
                            {
                                //管理员有权限的审核--存在机构设备列表中 符合当前设备  
                                if (licDevices.Any(l => l.SerialNumber == institutionDevice.SerialNumber && l.IsValid && institutionDevice.IsValid))
                                {
                                    //找到符合的设备
                                    Device validD = targetDevice.Where(t =>
                                     (t.SerialNumber == institutionDevice.SerialNumber
                                    && ConfigTargetDevices.Contains(institutionDevice.SerialNumber) && Equals(true, t.Active)) ||
                                    (t.SerialNumber == institutionDevice.SerialNumber
                                    && Equals(false, institutionUsers.Skip(1).Any())
                                    && Equals(false, institutionDevices.Skip(1).Any()))).FirstOrDefault();//绑定的特定设备
                                    if (validD != null && !validDevice.Contains(validD))
                                    {
                                        validDevice.Add(validD);
                                    }
                                }


                            }
                        }
                    }
                }
                // The list is replaced as a whole. SelectDevice is then chosen by the same
                // preference and single-device rules as in LoadDevice.
                TargetDevices = new ObservableCollection<Device>(validDevice);
                if (!string.IsNullOrWhiteSpace(ConfigTargetDevices))
                {
                    var device = ConfigTargetDevices.Split(',')[0].ToString();
                    SelectDevice = (TargetDevices.Where(d => d.SerialNumber == device )).FirstOrDefault();
                }
                if (TargetDevices.Count == 1)
                {
                    SelectDevice = TargetDevices[0];
                }
            }


        }
        /// <summary>
        /// Together with IsEnableIndicationReport, this decides whether the indication items shown
        /// are those whose key contains "new" or the others.
        /// </summary>
        public bool IsEnableNewIndicationValue => GetValue<bool>("OtherSetting.IsEnableNewIndicationValue");

        public bool IsEnableIndicationReport => GetValue<bool>("Plugin.IsEnableIndicationReport");

        /// <summary>
        /// IndicationKey and IndicationValue are index-aligned: position i in each comes from the
        /// same dictionary item. getSelectIndicationByValue depends on this alignment.
        /// </summary>
        private ObservableCollection<string> indicationKey;
        public ObservableCollection<string> IndicationKey
        {
            get { return indicationKey; }
            set { SetProperty(ref indicationKey, value, () => IndicationKey); }
        }
        private ObservableCollection<string> indicationValue;
        public ObservableCollection<string> IndicationValue
        {
            get { return indicationValue; }
            set { SetProperty(ref indicationValue, value, () => IndicationValue); }
        }
        /// <summary>
        /// 根据DictionaryName 获取其中的所有DictionaryItem
        /// </summary>
        /// <param name="DicItemName">DictionaryName</param>
        /// <param name="olist">要加载DictionaryItem的集合</param>
        private async void GetItem(string DicItemName, ObservableCollection<string> olist)
        {
            Dictionary dic = (await _dictionaryService.Query(d => d.Name == DicItemName)).SingleOrDefault();
            if (dic != null)
            {
                List<DictionaryItem> items = dic.Items;
                if (items?.Count > 0)
                {
                    foreach (var item in items)
                    {
                        olist.Add(item.DisplayValue);
                    }
                }
            }

        }

        /// <summary>
        /// Appends whole dictionary items to the given list. For the dictionary with ID 1 it also
        /// filters what Indication shows and builds the key and value lists used to map selections.
        /// </summary>
        private async void GetDictionaryItem(string DicItemName, ObservableCollection<DictionaryItem> olist)
        {
            Dictionary dic = (await _dictionaryService.Query(d => d.Name == DicItemName)).SingleOrDefault();
            if (dic != null)
            {
                List<DictionaryItem> items = dic.Items;
                if (items?.Count > 0)
                {
                    foreach (var item in items)
                    {
                        olist.Add(item);
                    }
                    // Only the dictionary with ID 1 gets the filtering and the key and value
                    // lists. For any other dictionary, IndicationKey stays as created in the
                    // constructor and IndicationValue stays null.
                    if (dic.ID == 1)
                    {
                        //根据选项第二次配置过滤
                        if (IsEnableIndicationReport && IsEnableNewIndicationValue)
                        {
                            //根据key筛选 indication=new
                            Indication = new ObservableCollection<DictionaryItem>(Indication.Where(i => i.Key.Contains("new")));
                        }
                        else
                        {
                            // Indication is replaced by a filtered copy. With both flags on, only
                            // items whose key contains "new" remain; otherwise only items without
                            // it remain. The match is case-sensitive.
                            Indication = new ObservableCollection<DictionaryItem>(Indication.Where(i => !i.Key.Contains("new")));
                        }
                        // These lists are built from olist, the original unfiltered collection.
                        // They therefore cover every item even when Indication shows a subset. For
                        // example, with keys a and a_new and both flags on, Indication shows only
                        // a_new, but both pairs stay available for mapping.
                        IndicationValue = new ObservableCollection<string>(olist.Select(o => o.DisplayValue));
                        IndicationKey = new ObservableCollection<string>(olist.Select(o => o.Key));
                    }

                }

            }
        }

        /// <summary>
        /// Runs the save sequence in order: gate, name check, birth-date derivation,
        /// duplicate-patient prompt, duplicate-Uid check, patient creation, worklist creation,
        /// audit log, close. Every early return happens before anything is created. Any exception
        /// in the sequence, including one thrown by a service, is written as a failed audit entry
        /// and shown to the user.
        /// </summary>
        private async void SavePatient()
        {
            // Returns at once, with no message, when the shared controller reports that it cannot
            // execute now.
            if (!EventResponseController.Instance.CanExecute())
            {
                return;
            }
            Worklist worklist = null;
            Patient patient = null;
            try
            {
                // At least one of FirstName or LastName must be non-blank. If both are blank, an
                // info notification is shown and the save stops.
                if (string.IsNullOrWhiteSpace(FirstName)
               && string.IsNullOrWhiteSpace(LastName))
                {
                    ShowNotification(NotificationType.Info, Telvevan.FSConnect.Localization.Resources.Label_PatientInfoIncomplete);
                    return;
                }
                // Age holds either date text, as written by the BirthDate setter, or a plain
                // number of years. Empty Age skips the derivation and keeps the current BirthDate.
                if (!string.IsNullOrEmpty(Age))
                {
                    DateTime dateValue;
                    // The range check applies only when the text parses as a date. A date earlier
                    // than the fixed lower bound, or later than the current local time, is
                    // rejected with a message.
                    if (DateTime.TryParse(Age, out dateValue))
                    {
                        if (dateValue < new DateTime(1900, 1, 1))
                        {
                            ShowMessage("出生日期必须大于等于1900年1月1日");
                            return;
                        }
                        if (dateValue > DateTime.Now)
                        {
                            ShowMessage("出生日期必须小于等于当前日期");
                            return;
                        }
                    }
                    DateTime dt;
                    // This is a second parse of the same text. When it succeeds, the range checks
                    // above have already passed.
                    if (DateTime.TryParse(Age.ToString(), out dt))
                    {
                        // BirthDate is replaced only when the date differs. Assigning it rewrites
                        // Age as "yyyy/MM/dd".
                        if (BirthDate?.Date != dt.Date)
                        {
                            BirthDate = dt.Date;
                        }
                    }
                    else
                    {
                        // Text that is not a date is read as a whole number of years. For example,
                        // Age "30" in year Y gives the text (Y-30)-01-01. Text that is neither a
                        // date nor an integer makes Convert.ToInt32 throw, which lands in the
                        // catch block.
                        int year = DateTime.Now.Year - Convert.ToInt32(_age);
                        var birthDateText = year + "-01-01";
                        // BirthDate is replaced only when the year differs, so a birth date
                        // already in that year keeps its month and day. Replacing it also rewrites
                        // Age as date text through the setter.
                        if (_birthDate?.Year != Convert.ToDateTime(birthDateText).Year)
                        {
                            BirthDate = DateTime.ParseExact(birthDateText, "yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture);
                            this.OnPropertyChanged("BirthDate");
                        }
                    }

                }
                // A duplicate is an exact match on first name, last name, gender and code. Yes
                // returns the existing patient as the dialog result, Cancel aborts, and No
                // continues and creates a new patient anyway.
                var ps = await _patientService.Query(p => p.FirstName == FirstName && p.Gender == Gender && p.LastName == LastName && p.Code == Code);
                var existPatient = ps.FirstOrDefault();
                if (existPatient != null)
                {
                    var result = CustomMessageBox.Show(string.Format(Telvevan.FSConnect.Localization.Resources.Message_Existed_Patient, existPatient?.FullName + " " + existPatient.Code), string.Empty, MessageBoxButton.YesNoCancel, MessageBoxImage.Asterisk);
                    if (result == MessageBoxResult.Yes)
                    {
                        this.ViewContainer.Payload = existPatient;
                        this.ViewContainer.Close(true);
                        return;
                    }
                    else if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }
                worklist = new Worklist();
                worklist.CheckupPatientNo = CheckUpPatientNo;
                // A non-empty check-up number becomes the worklist Uid and must not already exist.
                // When it is empty, no Uid is assigned here and no uniqueness check runs.
                if (!string.IsNullOrEmpty(CheckUpPatientNo))
                {
                    worklist.Uid = CheckUpPatientNo;
                    var workLists = await _worklistService.Query(w => w.Uid == CheckUpPatientNo);
                    if (workLists.FirstOrDefault() != null)
                    {
                        string.Format(Telvevan.FSConnect.Localization.Resources.Message_Existed_WL);
                        ShowNotification(NotificationType.Error, Telvevan.FSConnect.Localization.Resources.Message_Existed_WL);
                        return;
                    }
                }

                patient = new Patient();
                patient.FirstName = FirstName;
                // ToUniversalTime treats a date whose kind is unspecified as local time. The
                // stored value is therefore local midnight of the birth date expressed in UTC.
                patient.DateOfBirth = BirthDate?.Date.ToUniversalTime();
                patient.LastName = LastName;
                patient.Code = Code;
                patient.Contact = Contact;
                patient.Weight = Weight;
                patient.Height = Height;
                patient.Gender = Gender;
                patient.Doctor = SelectDoctor;
                patient.Remark = Remark;
                patient.DM_New = DM_New;
                patient.DMDate = DMDate;
                // The patient must be created first, because the worklist needs the ID returned by
                // the service.
                patient = await _patientService.Create(patient);
                //新创建检查预约信息
                worklist.Patient = patient;
                worklist.PatientId = patient.ID;
                worklist.SendingApplication = this.SelectDoctor;
                // SelectIndication already holds the mapped keys, not the display values chosen in
                // the form.
                worklist.Indication = this.SelectIndication;
                worklist.ApplyDocName = this.SelectDoctor;
                worklist.OutPatientNo = OutPatientCode;
                worklist.InPatientNo = InPatientCode;
                worklist.BedNo = BedCode;
                worklist.Active = true;
                // TargetDevice is null when no device is selected.
                worklist.TargetDevice = SelectDevice?.SerialNumber;
                worklist.ApplyDeptName = this.SelectApplyDept;
                worklist.ApplyDocName = this.SelectDoctor;
                // The entry is recorded as already arrived. Arrival, begin, end and timestamp are
                // each set to the current UTC time.
                worklist.IsArrived = true;
                worklist.Status = WorklistStatus.Initial;
                worklist.TimeArrival = DateTime.UtcNow;
                worklist.TimeBegin = DateTime.UtcNow;
                worklist.TimeEnd = DateTime.UtcNow;
                worklist.Ts = DateTime.UtcNow;
                // Origin falls back to MANUAL only when it is still null on the newly created
                // Worklist.
                worklist.Origin = worklist.Origin ?? Telvevan.Core.Data.Model.Enum.WorkOrderOrigin.MANUAL.ToString();
                if (!string.IsNullOrEmpty(_userManager?.CurrentUser?.InstitutionId))
                {
                    // The user's InstitutionId can list several IDs separated by commas, and only
                    // the last one is used. If the lookup finds no institution, the worklist's
                    // InstitutionId is set to null.
                    var institutionId = _userManager?.CurrentUser?.InstitutionId.Split(',').LastOrDefault();
                    var institution = await _institutionService.QueryByInstitutionIdAsync(institutionId);
                    worklist.InstitutionId = institution?.ID;
                }
                // The worklist returned by Create replaces the local one, so the audit text and
                // the dialog result use the service's version, including its Uid.
                worklist = await _worklistService.Create(worklist);
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "检查预约管理",
                    Operate = string.Format("快速创建一条预约信息,预约ID:{0},患者ID:{1},患者姓名:{2}{3}", worklist.Uid, patient.ID,patient.FirstName,patient.LastName),
                    Result = "成功",
                });

                ShowMessage(Telvevan.FSConnect.Localization.Resources.Save_Succeed);

                // The created worklist is handed to the host as the dialog result before the view
                // closes with true.
                this.ViewContainer.Payload = worklist;
                this.ViewContainer.Close(true);

                worklist = null;
                patient = null;
            }
            catch (Exception ex)
            {
                // The failure entry records the names as typed and the exception message.
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "检查预约管理",
                    Operate = $"快速创建预约信息失败,患者姓名:{this.FirstName}{this.LastName},失败信息:{ex.Message}",
                    Result = "失败",
                });
                this.ShowErrorMessage(ex);
            }
        }
        /// <summary>
        /// Reads a typed setting from the clone in _copy, so these reads never touch the
        /// configuration object resolved in the constructor.
        /// </summary>
        private T GetValue<T>(string key)
        {
            return _copy.GetValue<T>(key);
        }

        #region Properties

        /// <summary>
        /// Every assignment, even of the same value or of null, restamps DMDate with the current
        /// time converted to UTC.
        /// </summary>
        public IsOrNotEnum? DM_New
        {
            get
            {
                return dm_New;
            }
            set
            {
                dm_New = value;
                base.RaisePropertyChanged("DM_New");
                DMDate = DateTime.Now.ToUniversalTime();
            }
        }



        public DateTime? DMDate
        {
            get
            {
                return dmDate;
            }
            set
            {
                dmDate = value;
                base.RaisePropertyChanged("DMDate");
            }
        }

        /// <summary>
        /// The "/" in the format is replaced by the current culture's date separator, so Age may
        /// show a different separator. SavePatient parses Age back with DateTime.TryParse under the
        /// current culture. Exceptions raised while setting are shown to the user instead of
        /// propagating.
        /// </summary>
        public DateTime? BirthDate
        {
            get
            {
                return _birthDate;
            }
            set
            {
                try
                {
                    this._birthDate = value;
                    // A null value clears Age.
                    this.Age = value?.ToString("yyyy/MM/dd");
                    OnPropertyChanged(nameof(Age));
                    OnPropertyChanged(nameof(BirthDate));
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(ex);
                }
            }
        }
        /// <summary>
        /// Stores the raw text without validation, and SavePatient decides whether it is a date or
        /// a count of years. The setter raises a notification on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public string Age
        {
            get
            {
                return _age;
            }
            set
            {
                try
                {
                    _age = value;
                    OnPropertyChanged(nameof(Age));
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(ex);
                }
            }
        }




        /// <summary>
        /// This setter and the text setters that follow up to Gender raise a notification only when
        /// the value actually changes.
        /// </summary>
        public string FirstName
        {
            get
            {
                return _firstName;
            }
            set
            {
                if (this._firstName != value)
                {
                    this._firstName = value;
                    OnPropertyChanged(nameof(FirstName));
                }
            }
        }

        public string LastName
        {
            get
            {
                return _lastName;
            }
            set
            {
                if (this._lastName != value)
                {
                    this._lastName = value;
                    OnPropertyChanged(nameof(LastName));
                }
            }
        }

        public string Code
        {
            get
            {
                return _code;
            }
            set
            {
                if (this._code != value)
                {
                    this._code = value;
                    OnPropertyChanged(nameof(Code));
                }
            }
        }

        public string Contact
        {
            get
            {
                return _contact;
            }
            set
            {
                if (this._contact != value)
                {
                    this._contact = value;
                    OnPropertyChanged(nameof(Contact));
                }
            }
        }

        /// <summary>
        /// Non-null values are rounded to one decimal before storing; for example, 70.26 is stored
        /// as 70.3. A value that rounds to the current value leaves the field unchanged and raises
        /// no notification.
        /// </summary>
        public double? Weight
        {
            get
            {
                return _weight;
            }
            set
            {
                if (this._weight != value)
                {
                    if (value != null)
                    {
                        var v = Math.Round(value.Value, 1);
                        if (this._weight != v)
                        {
                            this._weight = v;
                            OnPropertyChanged(nameof(Weight));
                        }

                    }
                    else
                    {
                        _weight = null;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Weight, Height is stored as given, without rounding.
        /// </summary>
        public double? Height
        {
            get
            {
                return _height;
            }
            set
            {
                if (this._height != value)
                {
                    this._height = value;
                    OnPropertyChanged(nameof(Height));
                }
            }
        }

        public Gender Gender
        {
            get
            {
                return _gender;
            }
            set
            {
                if (this._gender != value)
                {
                    this._gender = value;
                    OnPropertyChanged(nameof(Gender));
                }
            }

        }


        /// <summary>
        /// 门诊编号
        /// </summary>
        public string OutPatientCode
        {
            // These code, remark and check-up number setters raise a notification on every
            // assignment, with no change check.
            get => _outPatientCode;
            set
            {
                _outPatientCode = value;
                OnPropertyChanged(nameof(OutPatientCode));
            }
        }

        /// <summary>
        /// 住院编号
        /// </summary>
        public string InPatientCode
        {
            get => _inPatientCode;
            set
            {
                _inPatientCode = value;
                OnPropertyChanged(nameof(InPatientCode));
            }
        }

        /// <summary>
        /// 床位号
        /// </summary>
        public string BedCode
        {
            get => _bedCode;
            set
            {
                _bedCode = value;
                OnPropertyChanged(nameof(BedCode));
            }
        }
        public string Remark
        {
            get => _Remark;
            set
            {
                _Remark = value;
                OnPropertyChanged(nameof(Remark));
            }
        }
        public string CheckUpPatientNo
        {
            get => _checkUpPatientNo;
            set
            {
                _checkUpPatientNo = value;
                OnPropertyChanged(nameof(CheckUpPatientNo));
            }
        }


        /// <summary>
        /// 适应症列表
        /// </summary>
        private ObservableCollection<DictionaryItem> _indication;

        public ObservableCollection<DictionaryItem> Indication
        {
            get => _indication;
            set
            {
                _indication = value;
                OnPropertyChanged(nameof(Indication));
            }
        }

        /// <summary>
        /// 已选适应症
        /// </summary>
        string _selectIndication;

        /// <summary>
        /// Takes comma-separated display values and stores the matching keys, so the getter returns
        /// keys rather than the text that was set.
        /// </summary>
        public string SelectIndication
        {
            get => _selectIndication;
            set
            {
                _selectIndication = getSelectIndicationByValue(value);
                OnPropertyChanged(nameof(SelectIndication));

            }
        }
        /// <summary>
        /// 根据适应症value值获取key值
        /// </summary>
        public string getSelectIndicationByValue(string value)
        {
            // Maps each display value to the key at the same index. Values that are not found are
            // dropped, and null or empty input returns an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // For example, with values [A, B] and keys [k1, k2], "B,A" maps to "k2,k1", and "B,X"
            // maps to "k2". Entries are not trimmed, so " A" does not match.
            string[] strValue = value.Split(',');
            List<string> listValue = new List<string>();
            foreach (var item in strValue)
            {
                var index = indicationValue.IndexOf(item);
                // The index must also fit within IndicationKey, because the two lists are separate
                // collections.
                if (index > -1 && index < indicationKey.Count)
                {
                    listValue.Add(indicationKey[index]);
                }
            }
            return string.Join(",", listValue);
        }


        /// <summary>
        /// 所属科室模板
        /// </summary>
        ObservableCollection<string> _applyDept = new ObservableCollection<string>();
        public ObservableCollection<string> ApplyDept
        {
            get => _applyDept;
            set
            {
                _applyDept = value;
                OnPropertyChanged(nameof(ApplyDept));
            }
        }

        /// <summary>
        /// 已选科室
        /// </summary>
        private string _selectApplyDept;

        public string SelectApplyDept
        {
            get => _selectApplyDept;
            set
            {
                _selectApplyDept = value;
                OnPropertyChanged(nameof(SelectApplyDept));
            }
        }


        /// <summary>
        /// 已选医生
        /// </summary>
        private string _selectDoctor;

        public string SelectDoctor
        {
            get => _selectDoctor;
            set
            {
                _selectDoctor = value;
                OnPropertyChanged(nameof(SelectDoctor));
            }

        }
        /// <summary>
        /// 医生模板
        /// </summary>
        ObservableCollection<string> _doctors = new ObservableCollection<string>();
        public ObservableCollection<string> Doctors
        {
            get => _doctors;
            set
            {
                _doctors = value;
                OnPropertyChanged(nameof(Doctors));
            }

        }


        ObservableCollection<Device> targetDevices;
        /// <summary>
        /// TargetDevices is replaced as a whole by LoadDevice and GetDevice rather than edited in
        /// place, so bindings depend on this change notification.
        /// </summary>
        public ObservableCollection<Device> TargetDevices
        {
            get
            {
                return targetDevices;
            }
            set
            {
                targetDevices = value;
                RaisePropertyChanged("TargetDevices");
            }
        }

        private Device selectDevice;
        /// <summary>
        /// The selected device's serial number becomes the worklist's TargetDevice.
        /// </summary>
        public Device SelectDevice
        {
            get
            {
                return selectDevice;
            }
            set
            {
                selectDevice = value;
                OnPropertyChanged("SelectDevice");
            }
        }

        /// <summary>
        /// 保存病人
        /// </summary>
        public RelayCommand SavePatientCommand { get; set; }

        #endregion


        #region Private
        /// <summary>
        /// Backing fields for the form properties. _age and _birthDate are linked only through the
        /// BirthDate setter and the derivation in SavePatient.
        /// </summary>
        private DateTime? _birthDate;

        private string _firstName;

        private string _lastName;

        private string _code;

        private string _contact;

        private double? _weight;

        private double? _height;

        private Gender _gender;

        private IsOrNotEnum? dm_New;

        private DateTime? dmDate;
        private string _age;

        private string _outPatientCode;
        private string _inPatientCode;
        private string _bedCode;
        private string _Remark;
        private string _checkUpPatientNo;



        #endregion

    }



}
