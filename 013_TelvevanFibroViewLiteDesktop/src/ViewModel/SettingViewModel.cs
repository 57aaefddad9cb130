/*
 * Backs a settings screen that edits a cloned configuration, reads some settings from a server
 * configuration service and writes them back, and records audit log entries for changes. Most
 * properties read and write the clone _copy through GetValue and SetValue. Each write records the
 * property's name in _dirtyCheck and may queue an audit entry, while a few backup and login
 * properties keep their value only in a field and are marked through SetServerValue. When the view
 * loads, server values, devices, doctor names and indications are fetched on background tasks and
 * applied on the UI thread, and _dirtyCheck is then cleared so loaded values don't count as edits.
 * SaveChangesCore copies the clone into the live configuration and saves it, then sends only the
 * dirty server-side keys in one call through SaveServerChange; Reset discards the clone. Report
 * template lists come from the template manager and the license mode, and indication report images
 * are rendered from grids and uploaded as base64 PNG.
 */
using Autofac;
using Telvevan.Core;
using Telvevan.Core.Common;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.BarCodeScanner;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.DataManagement.ViewModel;
using Telvevan.FSConnect.Localization;
using Telvevan.FSConnect.UserManagement.View;
using IdentityModel.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Deployment.Application;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Edits made here stay in memory until a save. The live configuration changes only when
    /// SaveChangesCore applies _copy, and server-side settings change only when SaveServerChange
    /// sends them. Reset throws the clone away and closes the view without doing either.
    /// </summary>
    public class SettingViewModel : ViewModelBase
    {
        /// <summary>
        /// Orders template language codes so that templates with no language come first, then those
        /// in the current UI culture, then every other language. Other codes are ranked by the
        /// absolute value of their string hash, so their order is consistent within a run but not
        /// alphabetical.
        /// </summary>
        public class TemplateLanguageComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                string currentCulture = CultureInfo.CurrentCulture.Name;
                // Each side maps to a rank: null gives -1, the current culture name gives 0, and
                // anything else gives a non-negative hash value. For example, with current culture
                // zh-CN, comparing zh-CN to en-US compares 0 with a hash that is at least 0, so
                // zh-CN never sorts after it. Comparing null to zh-CN compares -1 with 0, so the
                // template with no language sorts before both.
                int codeX = x == null ? -1 : x == currentCulture ? 0 : Math.Abs(x.GetHashCode());
                int codeY = y == null ? -1 : y == currentCulture ? 0 : Math.Abs(y.GetHashCode());
                return codeX.CompareTo(codeY);
            }
        }

        /// <summary>
        /// The working clone of the configuration. Every GetValue and SetValue in this class goes
        /// through it, so bindings show unsaved edits. Reset replaces it with a fresh clone, and
        /// SaveChangesCore merges it back into the live configuration.
        /// </summary>
        private IConfiguration _copy;
        private IDeviceService _deviceService;
        private readonly FSConnect.Localization.ILanguageManager _langManager;
        private ActivationInfo _ai;
        private IConfigurationService _configService;
        private IReportTemplateManager _reportTemplateManager;
        private IClientWorkspace _clientWorkSpace;
        private IDictionaryItemService _dictionaryItemService;
        private readonly IReportingService _reportApiService;
        private const string ReportTemplatesSourceConfigKey = "ReportTemplatesSource";
        private const string ShowBottomInfoState = "ShowBottomInfoState";
        private IUserManager _userManager;
        private IInstitutionUserServiceProxy _institutionUserService;
        private IInstitutionService _institutionService;
        private IDictionaryService _dictionaryService;
        private IDevicePropertyProxy _devicePropertyService;
        /// <summary>
        /// Shown at the end of every SaveChangesCore run that gets past the auto-export check,
        /// whether or not the server step succeeded.
        /// </summary>
        private const string savePrompt = "新设置已保存!\r\n为了确保所有功能（如权限、环境变量更新）正常应用，建议您重新登录一次,或重启应用程序。";
        private bool enabledExamLazyLoad;
        private IEnumerable<EnumMemberViewModel> _qrcodeVersions;
        private IEnumerable<EnumMemberViewModel> _scoreQrcodeVersions;
        private IEnumerable<EnumMemberViewModel> _personNameStyles;
        private IEnumerable<EnumMemberViewModel> _displayLanguages;
        private ActivationInfo _activationInfo;
        private ChildWindowCommand _activationWindowCommand;
        private ChildWindowCommand _eulaWindowCommand;
        private readonly IBackupFileServiceProxy _backupFileService;
        /// <summary>
        /// Keyed by property name, taken from the caller name passed to SetValue or SetServerValue.
        /// The stored value is always true; only the presence of a key matters to IsDirty.
        /// SaveServerChange uses these keys to decide which settings to send and audit. The map is
        /// cleared after server values load and after a successful save.
        /// </summary>
        private IDictionary<string, bool> _dirtyCheck = new Dictionary<string, bool>();

        /// <summary>
        /// Choices for the message clean-up interval, in minutes: 0, 60, 90, 180, 360 (6 * 60), 720
        /// (12 * 60) and 1440 (24 * 60, one day).
        /// </summary>
        public int[] RetentionCheckIntervalMinutesItems { get; set; } = new int[] { 0, 60, 90, 180, 6 * 60, 12 * 60, 1 * 24 * 60 };
        /// <summary>
        /// Choices for how many days channel messages are kept; they are bound alongside
        /// RetentionInDays.
        /// </summary>
        public int[] RetentionInDaysItems { get; set; } = new int[] { 7, 30, 60, 90 };
        public SettingViewModel(IServiceContainer scope, IMessageService messageService)
            : base(scope)
        {
            // The clone is taken first because the report template manager below receives it as
            // its conf parameter and _serverUrl is read from it, so both depend on this line
            // running earlier.
            _copy = _configuration.Clone();
            _langManager = scope.Resolve<FSConnect.Localization.ILanguageManager>();
            _configService = scope.Resolve<IConfigurationService>();
            _serviceManager = scope.Resolve<IServiceManager>();
            _reportTemplateManager = scope.Resolve<IReportTemplateManager>(new Telvevan.Core.NamedParameter("conf", _copy));
            _deviceService = scope.Resolve<IDeviceService>();
            _clientWorkSpace = scope.Resolve<IClientWorkspace>();
            _dictionaryItemService = _container.Resolve<IDictionaryItemService>();
            _reportApiService = _container.Resolve<IReportingService>();
            _userManager = _container.Resolve<IUserManager>();
            _institutionUserService = _container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService = _container.Resolve<IInstitutionService>();
            _dictionaryService = _container.Resolve<IDictionaryService>();
            _backupFileService = _container.Resolve<IBackupFileServiceProxy>();
            _devicePropertyService = scope.Resolve<IDevicePropertyProxy>();
            _messageService = messageService;
            // Commands
            SaveCommand = new RelayCommand(SaveChanges, OnSaveCanExecute, false);
            ChoseBackupPathCommand = new RelayCommand(ChoseBackupPath, false);
            RefreshTokenCommand = new RelayCommand(RefreshToken, false);
            CheckFTPCommand = new RelayCommand(OnCheckFTP, OnCanCheckFTP, false);
            _barCodeScannerService = scope.Resolve<BarCodeScannerService>();
            // Port names are read once, when the view model is built, so serial ports attached
            // later appear only in a new instance.
            PortNames = new ObservableCollection<string>(_barCodeScannerService.GetPortNames());
            SelectedTargerName = new ObservableCollection<string>();
            SelectedCheckVisibleName = new ObservableCollection<string>();
            checkVisibles = new ObservableCollection<ItemViewModel>();
            ApplyDoctors = new ObservableCollection<string>();
            IndicationsDictionary = new ObservableCollection<SearchDictionary>();
            // The command receives the settings view itself, because SaveReportIndications looks
            // up named grids in it to render the E and CAP images.
            SaveReportIndicationsCommand = new RelayCommand<UserControl>((UserControl v) => { SaveReportIndications(v); }, false);
            // Read from the clone at construction time; later edits to Server.EndPoint do not
            // change it.
            _serverUrl = _copy.GetStringValue("Server.EndPoint");
            ConfigReportTmplForServerView = scope.Resolve<ConfigureReportTemplateForServerView>();
            // Runs last because it needs the template manager and service manager resolved above.
            // It queues its loading on the thread pool and returns at once.
            Init();
        }

        /// <summary>
        /// Asks the service manager for a new API token on a background task. An empty or null
        /// result leaves both the cache and the displayed token untouched. Otherwise the token is
        /// cached and then pushed to APIToken on the UI thread.
        /// </summary>
        private void RefreshToken()
        {
            Task.Run(async () =>
            {
                var result = await _serviceManager.RefreshAPIToken();
                var token = result;
                if (string.IsNullOrEmpty(token)) return;
                // Uses the same cache key and three-hour TimeSpan as LoadServerSetting, so a
                // refreshed token replaces the one loaded from the server.
                FSCache.Set("APIToken", token, TimeSpan.FromHours(3));
                this.ExecuteOnUIThread(() =>
                {
                    this.APIToken = token;
                });
            });
        }
        /// <summary>
        /// Snapshot of the TargetDevices setting, taken when server settings load. SaveServerChange
        /// compares against it so that a device-binding audit entry is written only when the joined
        /// list really differs. Because it is static, every instance of this view model shares it.
        /// </summary>
        public static string InitTargetDevices;
        private string apiToken;
        public string APIToken
        {
            get
            {
                return apiToken;
            }
            set
            {
                this.SetProperty(ref apiToken, value);
            }
        }
        public RelayCommand ChoseBackupPathCommand { get; set; }
        public RelayCommand RefreshTokenCommand { get; set; }
        /// <summary>
        /// Lets the user pick a backup folder. On OK the path goes through BackupPath, which marks
        /// it dirty so SaveServerChange sends ExamMonitor.BackupPath. Cancelling leaves the current
        /// path as it was.
        /// </summary>
        private void ChoseBackupPath()
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "请选择文件夹";
            dialog.RootFolder = Environment.SpecialFolder.Desktop;
            // 判断用户是否点击了确定按钮 
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string path = dialog.SelectedPath;
                BackupPath = path;
                RaisePropertyChanged(nameof(BackupPath));
            }
        }
        /// <summary>
        /// Starts all loading when the view appears, without waiting for any of it. Server
        /// settings, activation info followed by doctor names, and the device and visibility lists
        /// each run on their own background task, so their results arrive in no fixed order.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // The indication list is reset before LoadServerSetting refills it. Until the server's
            // ReportInfos arrive, SelectedIndicationChanged returns early.
            reportIndicationsInfos = new List<ReportIndicationsInfo>();
            Task.Factory.StartNew(LoadServerSetting);
            // Activation info is awaited before doctor names are fetched. These two run in order
            // within one task, but alongside LoadServerSetting and Load.
            _ = Task.Run(async () =>
            {
                await LoadIsNotLicDevice();
                await SetDoctorUserData();
            });
            // Turns the saved bool into a length string: "*" when the bottom info is shown, "0"
            // when it is not.
            this.HeightShowBottomInfo = Properties.Settings.Default.SettingShowBottomInfo ? "*" : "0";
            Task.Factory.StartNew(Load);
            // Both flags read FSCache and the current user on every get, so they are announced
            // here to make bindings read them again at load time.
            OnPropertyChanged("IsServerControlVisibility");
            OnPropertyChanged("IsSyncButtonVisibility");
        }

        /// <summary>
        /// Builds the list of doctor names from the users returned by GetCheckUser; a null result
        /// gives an empty list. Names are collected on the background thread, and the
        /// ObservableCollection is replaced on the UI thread. Any failure is only logged and leaves
        /// the previous list in place.
        /// </summary>
        private async Task SetDoctorUserData()
        {
            try
            {
                var doctorNames = new List<string>();
                var allUser = await _userManager.GetCheckUser();
                if (allUser != null)
                {
                    foreach (var user in allUser)
                    {
                        doctorNames.Add(user.Name);
                    }
                }
                this.ExecuteOnUIThread(() =>
                {
                    ApplyDoctors = new ObservableCollection<string>(doctorNames);
                });
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        /// <summary>
        /// Reads the server-held settings one after another, then applies them all in one UI-thread
        /// block. It is async void and started through Task.Factory.StartNew, so callers cannot
        /// await it. Its errors are handled here and shown with ShowErrorMessage.
        /// </summary>
        private async void LoadServerSetting()
        {
            try
            {
                IsBusy = true;
                // Each Get awaits the one before it. A failure in any read skips the rest, and
                // nothing from this method is then applied to the properties.
                var institution = await _configService.Get<string>("Reporting.Standard.InstitutionId");
                var qrcodeVersion = await _configService.Get<string>("Reporting.Standard.QRCodeVersion");
                var scoreQrcodeVersion = await _configService.Get<string>("Reporting.Standard.ScoreQRCodeVersion");
                var saveRawMessageToDisk = await _configService.Get<bool>("ChannelMessage.SaveRawMessageToDisk");
                var retentionCheckIntervalMinutes = await _configService.Get<int>("ChannelMessage.RetentionCheckIntervalMinutes");
                var retentionInDays = await _configService.Get<int>("ChannelMessage.RetentionInDays");
                var reportInfos = await _configService.Get<List<ReportIndicationsInfo>>("ReportInfos");
                var backupPath = await _configService.Get<string>("ExamMonitor.BackupPath");
                var backupPathDay = await _configService.Get<int>("ExamMonitor.BackupDay");
                var hddSpacePercentage = await _configService.Get<double>("ExamMonitor.HDDSpacePercentage");
                var isEnableBackup = await _configService.Get<bool>("ExamMonitor.IsEnableBackup");
                var loginCheckInstitution = await _configService.Get<bool>("EnableLoginCheckInstitution");
                var isAnonymous = await _configService.Get<bool>("IsAnonymous");
                var apiToken = await _configService.Get<string>("APIToken");

                // The token is cached as soon as it is read, independent of the UI update below.
                FSCache.Set("APIToken", apiToken, TimeSpan.FromHours(3));

                var enableExamLazyLoad = await _configService.Get<bool>("ServerOtherSetting.EnableExamLazyLoad");
                // Kept as the baseline for the device-binding audit in SaveServerChange.
                InitTargetDevices = _copy.GetValue<string>("TargetDevices");

                // 加载预警设置
                EValueWarnEnable = _copy.GetValue<bool>("OtherSetting.EValueWarnEnable");
                // These warning values are local settings only. They are read from the clone and
                // assigned through properties whose setters write the same value back into the
                // clone and mark it dirty. The _dirtyCheck.Clear below undoes that marking.
                EMaxValue = _copy.GetValue<double>("OtherSetting.EMaxValue");
                EQCWarnEnable = _copy.GetValue<bool>("OtherSetting.EQCWarnEnable");
                EPOSWarnEnable = _copy.GetValue<bool>("OtherSetting.EPOSWarnEnable");

                // Assigning through the properties makes their setters write the server values
                // into the clone or into backing fields, and each one is recorded as dirty. The
                // block therefore ends with _dirtyCheck.Clear, so values that came from the server
                // are not sent back as user edits on save.
                this.ExecuteOnUIThread(() => {
                    if (reportInfos != null)
                    {
                        // reportIndicationsInfos is a separate list from the one handed to
                        // ReportInfos. SaveReportIndications and SaveReportIndicationSetting edit
                        // this list and then hand a fresh copy to ReportInfos. When the server has
                        // no ReportInfos, both keep their previous content.
                        reportIndicationsInfos = new List<ReportIndicationsInfo>(reportInfos);
                        ReportInfos = reportInfos;
                    }
                    EnableLoginCheckInstitution = loginCheckInstitution;
                    IsEnableBackup = isEnableBackup;
                    HDDSpacePercentage = hddSpacePercentage;
                    BackupPath = backupPath;
                    BackupPathDay = backupPathDay;
                    InstitutionId = institution;
                    QRCodeVersion = qrcodeVersion;
                    ScoreQRCodeVersion = scoreQrcodeVersion;
                    RetentionInDays = retentionInDays;
                    RetentionCheckIntervalMinutes = retentionCheckIntervalMinutes;
                    SaveRawMessageToDisk = saveRawMessageToDisk;
                    EnableExamLazyLoad = enableExamLazyLoad;
                    IsAnonymous = isAnonymous;
                    APIToken = apiToken;
                    IsBusy = false;
                    _dirtyCheck.Clear();
                });

                // Indications are loaded after the block above is queued, so the first indication
                // selected there can be matched against the reportIndicationsInfos filled in that
                // block.
                await GetIndicationsData();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
            finally
            {
                // IsBusy is also cleared here, so the busy indicator ends even when a read fails
                // before the UI block runs.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Hides license import from operators, but only when the cached IsObbeVik flag is set.
        /// With the flag unset, or with no role code, import is shown. The role check ignores case,
        /// so Operator and OPERATOR count as operator.
        /// </summary>
        public bool IsShowImportLicense
        {
            get
            {
                var isObbeVik = Telvevan.Core.FSCache.Get<bool>("IsObbeVik");
                if (isObbeVik)
                {
                    var roleCode = _userManager?.CurrentUser?.RoleCode?.ToLower();
                    if (!string.IsNullOrWhiteSpace(roleCode))
                    {
                        return !roleCode.Equals("operator");
                    }                   
                }
                return true;
            }
        }
        public string Role { get { return _userManager.CurrentUser?.RoleCode; } }
        /// <summary>
        /// Exact, case-sensitive comparison, unlike the lower-cased checks in IsShowImportLicense
        /// and GetIsServerControlVisibility. A null user gives false.
        /// </summary>
        public bool CanRefreshToken { get { return _userManager.CurrentUser?.RoleCode == "administrator"; } }
        /// <summary>
        /// Fills the target device choices and the check-visibility lists. It returns without
        /// touching either list when there is no current user or the user has no institution id.
        /// Device choices also need institution-bound devices, activated devices and a non-empty
        /// licensed-device string. The visibility lists are filled whenever a user with an
        /// institution is present.
        /// </summary>
        private async Task Load()
        {
            var user = this._userManager.CurrentUser;
            if (user == null)
                return;
            if (string.IsNullOrWhiteSpace(user?.InstitutionId))
                return;
            // Finds the devices bound to the user's institution by their BindInstitutionID
            // property value.
            var devices = await _devicePropertyService.GetDevicesByValue("BindInstitutionID", user.InstitutionId);
            var activateDevices = await _deviceService.GetActivated();

            // The license lists its devices as one string. ActivationInfo may still be null here
            // if Init has not finished, and then no device choices are built.
            var licensedDevices = this.ActivationInfo?.License?.VelmeTecDevices;

            if (devices?.Any() == true && activateDevices != null && activateDevices.Any() && !string.IsNullOrEmpty(licensedDevices))
            {
                // Both matches are substring tests on strings, not lookups in a parsed list. For
                // example, with licensed devices "SN1,SN2" and institution devices SN1 and SN3,
                // only SN1 passes and resultDevice becomes "SN1". An activated device is kept when
                // its serial number occurs inside that text.
                var checkVisibilityDevice = devices.Where(x => licensedDevices.Contains(x));
                var resultDevice = string.Join(",", checkVisibilityDevice);
                var currentUserActivatesDevice = activateDevices?.Where(p => resultDevice.Contains(p.SerialNumber));
                // Publishes the filtered activated devices in FSCache under
                // CurrentUserActivatesDevice, for code that reads that cache key.
                FSCache.Set("CurrentUserActivatesDevice", currentUserActivatesDevice);

                TargetDevicesName = currentUserActivatesDevice.Select(p => p.SerialNumber);
                // A saved TargetDevices list preselects only the names that are still offered; an
                // empty setting preselects every offered device. For example, TargetDevices "A,C"
                // with offered devices A and B selects just A.
                if (!string.IsNullOrEmpty(TargetDevices))
                {
                    var settingTargetDevice = TargetDevices.Split(',').ToList();
                    SelectedTargerName = new ObservableCollection<string>(TargetDevicesName.Where(vd => settingTargetDevice.Contains(vd)));
                }
                else
                {
                    SelectedTargerName = new ObservableCollection<string>(TargetDevicesName);
                }
                // TargetDevicesName has no notifying setter, so its change is announced here.
                RaisePropertyChanged("SelectedTargerName");
                RaisePropertyChanged("TargetDevicesName");
            }
            // Each visibility entry is added to checkVisibles, and also to the selected names when
            // its stored value is the text Visible. The adds are queued to the UI thread one entry
            // at a time. Entries with any other value, such as Collapsed, appear unselected.
            foreach (var item in this.CheckVisibilitySettings)
            {
                this.ExecuteOnUIThread(() =>
                {
                    checkVisibles.Add(new ItemViewModel() { Name = item.Key, Value = item.Value.ToString() });
                    if (item.Value.ToString() == "Visible")
                        SelectedCheckVisibleName.Add(item.Key);
                });
            }
        }

        /// <summary>
        /// Stores the activation info in _ai, fetched separately from the ActivationInfo property
        /// that Init and the Activated event maintain.
        /// </summary>
        private async Task LoadIsNotLicDevice()
        {
            _ai = await _serviceManager.GetActivationInfoAsync();
        }

        /// <summary>
        /// True only when activation info is present and the JSON in License.Version names the
        /// PublicWelfare license mode. A payload that deserializes to null counts as
        /// LicenseModeEnum.None and gives false. IsPublicWelfare, IsPublicWelfareModel and
        /// IsPublicWelfareModelString all recompute through here on every read.
        /// </summary>
        private bool GetLicenseModel()
        {
            if (_activationInfo == null)
            {
                return false;
            }
            var licensePayload = JsonConvert.DeserializeObject<LicensePayload>(_activationInfo?.License?.Version);
            var model = licensePayload == null ? LicenseModeEnum.None : licensePayload.LicenseMode;
            return LicenseModeEnum.PublicWelfare.Equals(model);
        }

        /// <summary>
        /// Switches the liver and score template pickers between the new-indication set and the
        /// standard set. Only when IsEnableIndicationReport and IsEnableNewIndicationValue are both
        /// true are the new-indication files used and only NewIndication templates listed. In every
        /// other case the standard ReportTemplate and ScoreReportTemplate are shown, without
        /// NewIndication templates. SaveCheckSetting writes the choice back under the same
        /// condition.
        /// </summary>
        public void ChangeLiverReportTemplate()
        {
            if (this.IsEnableIndicationReport && this.IsEnableNewIndicationValue)
            {
                this.TemplateReport = this.NewIndicationReport;
                this.ReportTemplateScore = this.NewIndicationScoreReport;
                ReportTemplatesLiver = new ObservableCollection<ReportTemplateModel>(this.reportTemplateModels?.Where(r => r.ReportOtherType == ReportOtherType.NewIndication));
                ScoreReportTemplates = new ObservableCollection<ReportTemplateModel>(this.scoreReportTemplateModels?.Where(r => r.ReportOtherType == ReportOtherType.NewIndication));
            }
            else
            {
                this.TemplateReport = this.ReportTemplate;
                this.ReportTemplateScore = this.ScoreReportTemplate;
                ReportTemplatesLiver = new ObservableCollection<ReportTemplateModel>(this.reportTemplateModels.Where(t => t.ReportOtherType != ReportOtherType.NewIndication));
                ScoreReportTemplates = new ObservableCollection<ReportTemplateModel>(this.scoreReportTemplateModels?.Where(r => r.ReportOtherType != ReportOtherType.NewIndication));
            }
            RaisePropertyChanged("TemplateReport");
            RaisePropertyChanged("ReportTemplateScore");
        }

        /// <summary>
        /// Loads activation info and the report template lists on a thread-pool thread and
        /// subscribes to activation changes. The subscription happens at once, but the lists are
        /// filled later, so ReportTemplates and the liver, spleen and score lists stay null until
        /// the queued work finishes.
        /// </summary>
        private void Init()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(async o =>
            {
                // Activation info is awaited first because the filters below call IsPublicWelfare,
                // which reads _activationInfo. Read any earlier, every template would be treated
                // as non-public-welfare.
                ActivationInfo = await _serviceManager.GetActivationInfoAsync();
                // Templates are sorted by language with TemplateLanguageComparer, then by display
                // name, and each gets a SelectionName for the pickers. For example, a template
                // with a language and DisplayName Standard is labelled "[ " + the language
                // description + " ] Standard", while one with no language is labelled just
                // Standard.
                var reportTemplates = _reportTemplateManager.GetReportTemplates().OrderBy(x => x.Language, new TemplateLanguageComparer()).ThenBy(x => x.DisplayName).Select(x =>
                {
                    if (!string.IsNullOrEmpty(x.Language))
                    {
                        var langDis = _enumHelper.GetEnumDescription(_langManager.GetLanguage(x.Language));
                        x.SelectionName = "[ " + langDis + " ] " + x.DisplayName;
                    }
                    else
                    {
                        x.SelectionName = x.DisplayName;
                    }
                    return x;
                });
                // reportTemplates is a deferred query. This line and each Where below enumerate it
                // again, and each pass calls GetReportTemplates, sorts and reassigns
                // SelectionName.
                ReportTemplates = new ObservableCollection<ReportTemplateModel>(reportTemplates);
                // Liver templates are those with the LiverModel usage flag whose license model
                // matches the current mode. Under a public-welfare license only PublicWelfare
                // templates qualify; otherwise only non-PublicWelfare ones do. A template with no
                // Usage never qualifies. The score list below uses the same rule with the Score
                // flag.
                reportTemplateModels = new List<ReportTemplateModel>(reportTemplates.Where(t => (IsPublicWelfare ? (t.Usage?.HasFlag(Usage.LiverModel) == true && t.LicenseModel == LicenseModeEnum.PublicWelfare) : (t.Usage?.HasFlag(Usage.LiverModel) == true && t.LicenseModel != LicenseModeEnum.PublicWelfare))));
                // The spleen list ignores license mode and takes every template that has the
                // Spleen flag.
                ReportTemplatesSpleen = new ObservableCollection<ReportTemplateModel>(reportTemplates.Where(t => t.Usage?.HasFlag(Usage.Spleen) == true));
                scoreReportTemplateModels = new List<ReportTemplateModel>(reportTemplates.Where(t => (IsPublicWelfare ? (t.Usage?.HasFlag(Usage.Score) == true && t.LicenseModel == LicenseModeEnum.PublicWelfare) : (t.Usage?.HasFlag(Usage.Score) == true && t.LicenseModel != LicenseModeEnum.PublicWelfare))));
                // Builds ReportTemplatesLiver and ScoreReportTemplates from the two filtered lists
                // and picks the files to show, so it must run after those lists are filled.
                ChangeLiverReportTemplate();
            });
            // Later activations replace ActivationInfo through ServiceManager_Activated. That
            // event does not rebuild the template lists built above.
            _serviceManager.Activated += ServiceManager_Activated;
        }

        /// <summary>
        /// Full candidate lists from which ChangeLiverReportTemplate picks either the
        /// new-indication or the standard templates. They start empty so ChangeLiverReportTemplate
        /// can run before Init fills them.
        /// </summary>
        private List<ReportTemplateModel> reportTemplateModels = new List<ReportTemplateModel>();
        private List<ReportTemplateModel> scoreReportTemplateModels = new List<ReportTemplateModel>();
        /// <summary>
        /// Loads the indication entries from dictionary 1, rebuilds IndicationsDictionary on the UI
        /// thread, then selects the first entry. A null query result leaves the current list
        /// untouched. Errors are shown as a notification.
        /// </summary>
        private async Task GetIndicationsData()
        {
            try
            {
                _log.Info("GetIndicationsData");
                _log.Info("GetIndicationsData Completed");
                var indications = await _dictionaryItemService.Query(d => d.DictionaryID == 1);
                if (indications != null)
                {
                    this.ExecuteOnUIThread(() =>
                    {
                        List<DictionaryItem> dictionaryItems = new List<DictionaryItem>();
                        IndicationsDictionary.Clear();
                        // Entries are added only when at least one indication flag is off, and
                        // then only those whose ExternalID is empty or does not contain the text
                        // new. With both flags on, dictionaryItems stays empty,
                        // IndicationsDictionary ends up empty and SelectedIndication becomes null.
                        if (IsEnableNewIndicationValue == false || IsEnableIndicationReport == false)
                        {
                            // For example, an ExternalID of null or "" is kept by the first test,
                            // "old_3" is kept because Contains gives false, and "new_3" is
                            // dropped. The check is case-sensitive, so "NEW_3" is kept.
                            dictionaryItems = new List<DictionaryItem>(indications?.Where(i => string.IsNullOrEmpty(i.ExternalID) || object.Equals(false, i.ExternalID?.Contains("new"))));
                        }
                        foreach (var indication in dictionaryItems)
                        {
                            IndicationsDictionary.Add(new SearchDictionary()
                            {
                                Key = indication.Key,
                                DisplayValue = indication.DisplayValue
                            });
                        }
                        // Choosing the first entry goes through the setter, which runs
                        // SelectedIndicationChanged and loads that indication's report settings.
                        // The RaisePropertyChanged that follows announces the selection again even
                        // when the setter saw no change, such as null to null.
                        SelectedIndication = IndicationsDictionary.FirstOrDefault();
                        RaisePropertyChanged(nameof(SelectedIndication));
                    });
                }
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
        }

        /// <summary>
        /// A new command is built on every read. It restarts the application only when the display
        /// language differs from the running one.
        /// </summary>
        public ICommand RestartAppCommand
        {
            get
            {
                return new RelayCommand(RestartOnLanguageChanged);
            }
        }

        /// <summary>
        /// Recomputed from the license payload on every read; Init reads it while filtering
        /// templates.
        /// </summary>
        public bool IsPublicWelfare
        {
            get
            {
                return GetLicenseModel();
            }
        }

        /// <summary>
        /// Replaces ActivationInfo whenever the service manager reports an activation. This changes
        /// the license mode seen by IsPublicWelfare and the licensed devices Load reads on its next
        /// run.
        /// </summary>
        private void ServiceManager_Activated(object sender, ActivationEventArgs e)
        {
            ActivationInfo = e.ActivationInfo;
        }

        /// <summary>
        /// 当前的仅用于适应症绑定
        /// </summary>
        private ObservableCollection<SearchDictionary> _indicationsDictionary;

        /// <summary>
        /// 当前的仅用于适应症绑定
        /// </summary>
        public ObservableCollection<SearchDictionary> IndicationsDictionary
        {
            get { return _indicationsDictionary; }
            set
            {
                _indicationsDictionary = value;
                RaisePropertyChanged(nameof(IndicationsDictionary));
            }
        }

        private SearchDictionary selectedIndication;
        /// <summary>
        /// Only a different reference updates the field. A change then notifies and loads the
        /// matching report indication settings through SelectedIndicationChanged, passing null when
        /// the selection is cleared.
        /// </summary>
        public SearchDictionary SelectedIndication
        {
            get { return selectedIndication; }
            set
            {
                if (selectedIndication != value)
                {
                    selectedIndication = value;
                    RaisePropertyChanged(nameof(SelectedIndication));
                    SelectedIndicationChanged(SelectedIndication?.Key);
                }
            }
        }
        /// <summary>
        /// 报告适应症设置
        /// </summary>
        public RelayCommand<UserControl> SaveReportIndicationsCommand { get; set; }
        private readonly string _serverUrl;
        private List<ReportIndicationsInfo> reportIndicationsInfos;
        /// <summary>
        /// Chooses the report indication settings shown for the selected key. With no stored infos
        /// at all, it returns and leaves ReportIndicationsInfo unchanged. A key with a stored entry
        /// shows that same entry object, and an unknown key gets a new default info with fixed E
        /// and CAP ranges. Errors are shown as a message.
        /// </summary>
        private void SelectedIndicationChanged(string key)
        {
            try
            {
                if (!reportIndicationsInfos.Any())
                {
                    return;
                }
                var info = reportIndicationsInfos.Where(i => i.Key == key).FirstOrDefault();
                if (info == null)
                {
                    // The default is not added to reportIndicationsInfos here;
                    // SaveReportIndications stores it when the user saves. Its Key and
                    // IndicationsName are placeholders that SaveReportIndications overwrites with
                    // the selected indication key.
                    ReportIndicationsInfo = new ReportIndicationsInfo()
                    {
                        Key = "key",
                        IndicationsName = "Default",
                        IsEnableDefaultEImage = true,
                        ReportEInfo = new ReportEInfo()
                        {
                            RangeValue1 = "7.3",
                            RangeValue2 = "9.7",
                            RangeValue3 = "12.4",
                            RangeValue4 = "17.5",
                            RangeDescription1 = "F0F1",
                            RangeDescription2 = "F2",
                            RangeDescription3 = "F2F3",
                            RangeDescription4 = "F3F4",
                            RangeDescription5 = "F4",
                            Unit = "E[kPa]"
                        },
                        ReportCAPInfo = new ReportCAPInfo()
                        {
                            RangeValue1 = "238",
                            RangeValue2 = "259",
                            RangeValue3 = "292",
                            RangeDescription1 = "脂肪变 ≤ 10%",
                            RangeDescription2 = "脂肪变 ≥ 11%",
                            RangeDescription3 = "脂肪变 ≥ 34%",
                            RangeDescription4 = "脂肪变 ≥ 67%",
                            Unit = "CAP[db/m]"
                        }
                    };
                }
                else
                {
                    ReportIndicationsInfo = info;
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
            }
        }

        /// <summary>
        /// Saves the edited indication settings. On a background thread, the selected key is copied
        /// into ReportIndicationsInfo and the stored entry is replaced. On the calling thread, the
        /// matching entry is updated and the E and CAP grids are rendered and uploaded, or a new
        /// entry is appended if none matches. An audit entry is written in both cases.
        /// </summary>
        private void SaveReportIndications(UserControl userControl)
        {
            try
            {
                // SaveReportIndicationSetting replaces the list entry with the matching key and
                // reassigns ReportInfos, which marks ReportInfos dirty for SaveServerChange.
                ExecuteOnBackgroundThread(() =>
                {
                    ReportIndicationsInfo.Key = SelectedIndication.Key;
                    ReportIndicationsInfo.IndicationsName = SelectedIndication.Key;
                    SaveReportIndicationSetting(ReportIndicationsInfo);
                });
                // When ReportIndicationsInfo came from the list in SelectedIndicationChanged, info
                // is that same object, so the copies below assign fields to themselves.
                ReportIndicationsInfo info = reportIndicationsInfos.FirstOrDefault(r => r.Key == ReportIndicationsInfo.Key);
                if (info != null)
                {
                    info.IndicationsName = ReportIndicationsInfo.Key;
                    info.ReportEInfo = ReportIndicationsInfo.ReportEInfo;
                    info.ReportCAPInfo = ReportIndicationsInfo.ReportCAPInfo;
                    info.IsEnableDefaultEImage = ReportIndicationsInfo.IsEnableDefaultEImage;
                    // The image paths are set to the text true after the copies, so they land on
                    // ReportIndicationsInfo, and also on the list when it is the stored entry.
                    ReportIndicationsInfo.CAPImagePath="true";
                    ReportIndicationsInfo.EImagePath="true";
                    string fullName = info.IndicationsName ?? "";
                    // The grids must be looked up in the view, so a null view ends the save with
                    // an exception after the list fields were already copied. The catch below
                    // rethrows it to the command.
                    if(userControl == null)
                    {
                        throw new Exception("发生了一个错误：无法保存 view is null");
                    }
                    // The casts expect the view to define these names as Grid elements. FindName
                    // returns null for a missing name, and using that null below throws.
                    var capImageGrid = (Grid)userControl.FindName("CAPReportGrid");
                    var EImageDefaultGrid = (Grid)userControl.FindName("E_DefaultImageGrid");
                    var eImageGrid = (Grid)userControl.FindName("E_ImageGrid");
                    string eBase64=string.Empty;
                    // The E image comes from whichever grid is on screen: the default-range grid
                    // when it is Visible, otherwise the custom grid. If the default grid is
                    // Collapsed or Hidden, the custom grid's picture is sent.
                    if(EImageDefaultGrid.Visibility==Visibility.Visible)
                    {
                        eBase64 = SaveGridToImage(EImageDefaultGrid);
                    }
                    else
                    {
                        eBase64 = SaveGridToImage(eImageGrid);
                    }
                    // Rendering happens on the calling thread because SaveGridToImage reads WPF
                    // visuals; only the finished base64 strings go to the background upload.
                    string capBase64 = SaveGridToImage(capImageGrid);
                    // Uploads run one after the other, E before CAP, both under the indication key
                    // held in fullName. They are not awaited, so the method returns before the
                    // server has either image, and upload errors do not reach this catch.
                    Task.Run(async () =>
                    {
                        //提交到api
                        await _reportApiService.SaveReportIndicationsImage(eBase64, fullName, "EReport");
                        await _reportApiService.SaveReportIndicationsImage(capBase64, fullName, "CAPReport");
                    });
                }
                else
                {
                    // An indication with no stored entry is appended, and ReportInfos is replaced
                    // by a new list so its setter writes it to the clone and marks it dirty. No
                    // images are uploaded for it in this pass.
                    reportIndicationsInfos.Add(this.ReportIndicationsInfo);
                    ReportInfos = new List<ReportIndicationsInfo>(reportIndicationsInfos);
                }
                // The audit text records the selected indication's display value and whether the
                // default E range is used.
                Task.Run(async () =>
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "报告模板设置",
                        Operate = $"适应症-模板设置,更改的模板类型为:{SelectedIndication.DisplayValue},是否使用默认的E值取值范围:{ReportIndicationsInfo.IsEnableDefaultEImage}",
                        Result = "成功"
                    });
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Replaces the stored entry that has the same key with the edited object and republishes
        /// ReportInfos as a new list; with no matching key, nothing changes. For example, an edited
        /// info with key K replaces the entry at K's index, so the list order is kept.
        /// </summary>
        private void SaveReportIndicationSetting(ReportIndicationsInfo reportIndicationsInfo)
        {
            ReportIndicationsInfo info = reportIndicationsInfos.FirstOrDefault(r => r.Key == reportIndicationsInfo.Key);
            if (info != null)
            {
                var index = reportIndicationsInfos.IndexOf(info);
                if (index >= 0)
                {
                    reportIndicationsInfos[index] = reportIndicationsInfo;
                    ReportInfos = new List<ReportIndicationsInfo>(reportIndicationsInfos);
                    RaisePropertyChanged(nameof(ReportInfos));
                }
            }
        }
        /// <summary>
        /// Renders a laid-out Grid to a PNG and returns it as base64. The bitmap size is the grid's
        /// actual size truncated to whole pixels at 96 DPI. For example, a grid 300.7 by 200.2
        /// units gives a 300 by 200 pixel image.
        /// </summary>
        public string SaveGridToImage(Grid grid)
        {
            var actualHeight = grid.ActualHeight;
            var actualWidth = grid.ActualWidth;
            RenderTargetBitmap render = new RenderTargetBitmap((int)actualWidth, (int)actualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            render.Render(grid);
            PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(render));
            using (var memoryStream = new MemoryStream())
            {
                pngEncoder.Save(memoryStream);
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// Fetches the dictionary with the given name and appends its item display values to olist.
        /// Because it is async void, the caller cannot wait for the items. With no dictionary or no
        /// items nothing is added, and two dictionaries with the same name make SingleOrDefault
        /// throw inside this method.
        /// </summary>
        private async void GetItem(string DicItemName, ObservableCollection<string> olist)
        {
            var dictionary = (await _dictionaryService.Query(d => d.Name == DicItemName)).SingleOrDefault();
            if (dictionary != null)
            {
                var dictionaryItems = dictionary.Items;
                if (dictionaryItems?.Count > 0)
                {
                    foreach (var dictionaryItem in dictionaryItems)
                    {
                        olist.Add(dictionaryItem.DisplayValue);
                    }
                }
            }
        }
        /// <summary>
        /// 备份磁盘空间的百分比(保留未用的盘空间)
        /// </summary>
        public double HDDSpacePercentage
        {
            get
            {
                return this.GetValue<double>("ExamMonitor.HDDSpacePercentage");
            }

            set
            {
                // Stored in the clone like most settings, but LoadServerSetting also loads it from
                // the server, and SaveServerChange sends it back as ExamMonitor.HDDSpacePercentage
                // when dirty.
                this.SetValue("ExamMonitor.HDDSpacePercentage", value, nameof(HDDSpacePercentage));
                this.OnPropertyChanged(nameof(HDDSpacePercentage));
            }
        }
        private int backupPathDay;
        /// <summary>
        /// BackupPathDay, BackupPath, IsEnableBackup and EnableLoginCheckInstitution keep their
        /// value only in a field. SetServerValue marks them dirty without writing the clone, so
        /// they are persisted only through the server call in SaveServerChange. They hold default
        /// values until LoadServerSetting fills them.
        /// </summary>
        public int BackupPathDay
        {
            get
            {
                return backupPathDay;
            }
            set
            {
                SetProperty(ref backupPathDay, value);
                // No caller name is passed, so CallerMemberName supplies BackupPathDay as the
                // dirty key that IsDirty(nameof(BackupPathDay)) later checks.
                SetServerValue("ExamMonitor.BackupDay", value);
            }
        }
        private string backupPath;
        public string BackupPath
        {
            get
            {
                return backupPath;
            }
            set
            {
                SetProperty(ref backupPath, value);
                SetServerValue("ExamMonitor.BackupPath", value);
            }
        }
        private bool isEnableBackup;
        /// <summary>
        /// Besides being sent when dirty, this flag decides on every save whether backup is started
        /// or ended. When it is true, a non-empty BackupPath is required or the save is refused.
        /// </summary>
        public bool IsEnableBackup
        {
            get
            {
                return isEnableBackup;
            }
            set
            {
                SetProperty(ref isEnableBackup, value);
                SetServerValue("ExamMonitor.IsEnableBackup", value);
            }
        }
        private bool enableLoginCheckInstitution;
        /// <summary>
        /// Loaded from the server key EnableLoginCheckInstitution and sent back under the same key
        /// when dirty.
        /// </summary>
        public bool EnableLoginCheckInstitution
        {
            get
            {
                return enableLoginCheckInstitution;
            }
            set
            {
                SetProperty(ref enableLoginCheckInstitution, value);
                SetServerValue("EnableLoginCheckInstitution", value);
            }
        }
        /// <summary>
        /// The four warning settings below read from their fields but write to the clone under
        /// OtherSetting keys. LoadServerSetting fills the fields from the clone. They are saved
        /// only locally, because SaveServerChange does not send them.
        /// </summary>
        private bool eValueWarnEnable;
        /// <summary>
        /// 启用E值预警
        /// </summary>
        public bool EValueWarnEnable
        {
            get
            {
                return eValueWarnEnable;
            }
            set
            {
                SetProperty(ref eValueWarnEnable, value);
                SetValue("OtherSetting.EValueWarnEnable", value);
            }
        }
        private bool eQCWarnEnable;
        /// <summary>
        /// 启用E值质控预警
        /// </summary>
        public bool EQCWarnEnable
        {
            get
            {
                return eQCWarnEnable;
            }
            set
            {
                SetProperty(ref eQCWarnEnable, value);
                SetValue("OtherSetting.EQCWarnEnable", value);
            }
        }
        private bool ePosWarnEnable;
        /// <summary>
        /// 启用E值Pos值预警
        /// </summary>
        public bool EPOSWarnEnable
        {
            get
            {
                return ePosWarnEnable;
            }
            set
            {
                SetProperty(ref ePosWarnEnable, value);
                SetValue("OtherSetting.EPOSWarnEnable", value);
            }
        }
        private double eMaxValue;
        /// <summary>
        /// 检查报告E值MaxValue
        /// </summary>
        public double EMaxValue
        {
            get
            {
                return eMaxValue;
            }
            set
            {
                SetProperty(ref eMaxValue, value);
                SetValue("OtherSetting.EMaxValue", value);
            }
        }
        private ReportIndicationsInfo reportIndicationsInfo;
        /// <summary>
        /// Raises change on every assignment, even of the same object, so bindings re-read the E
        /// and CAP fields after SelectedIndicationChanged picks an entry.
        /// </summary>
        public ReportIndicationsInfo ReportIndicationsInfo
        {
            get { return reportIndicationsInfo; }
            set
            {
                this.reportIndicationsInfo = value;
                this.RaisePropertyChanged("ReportIndicationsInfo");
            }
        }
        public bool IsAutoPublish
        {
            get
            {
                // Setting it writes the clone and triggers the Plugin.AutoPublish audit case in
                // SetValue. SaveServerChange also sends it to the server under the same key.
                return this.GetValue<bool>("Plugin.AutoPublish");
            }

            set
            {
                this.SetValue("Plugin.AutoPublish", value, nameof(IsAutoPublish));
                this.OnPropertyChanged(nameof(IsAutoPublish));
            }
        }
        private IEnumerable<string> targetDevicesName;
        /// <summary>
        /// The device names offered for selection. The setter does not notify, so Load raises
        /// TargetDevicesName itself after assigning it.
        /// </summary>
        public IEnumerable<string> TargetDevicesName
        {
            get { return this.targetDevicesName; }
            set { this.targetDevicesName = value; }
        }
        private ObservableCollection<string> selectedTargerName;
        /// <summary>
        /// The device names ticked in the view. SaveChangesCore joins them with commas into
        /// TargetDevices, but only when at least one is selected; an empty selection keeps the
        /// previous setting.
        /// </summary>
        public ObservableCollection<string> SelectedTargerName
        {
            get
            {
                return this.selectedTargerName;
            }
            set
            {
                this.selectedTargerName = value;
                this.RaisePropertyChanged("SelectedTargerName");
            }
        }
        private ObservableCollection<string> _portNames;

        /// <summary>
        /// Only a different collection object notifies. The constructor sets it once from the
        /// scanner service.
        /// </summary>
        public ObservableCollection<string> PortNames
        {
            get { return _portNames; }
            set
            {
                if (_portNames != value)
                {
                    _portNames = value;
                    OnPropertyChanged(nameof(PortNames));
                }
            }
        }
        private ObservableCollection<Core.Data.ReportTemplateModel> _reportTemplates;

        /// <summary>
        /// All templates in sorted order. NewReportTemplateCallback inserts new ones at the top and
        /// stores this whole collection under the ReportTemplatesSource key.
        /// </summary>
        public ObservableCollection<Core.Data.ReportTemplateModel> ReportTemplates
        {
            get { return _reportTemplates; }
            set
            {
                if (_reportTemplates != value)
                {
                    _reportTemplates = value;
                    OnPropertyChanged(nameof(ReportTemplates));
                }
            }
        }

        private ObservableCollection<Core.Data.ReportTemplateModel> _reportTemplatesLiver;

        /// <summary>
        /// Liver template choices. ChangeLiverReportTemplate replaces the collection, and
        /// NewReportTemplateCallback inserts into it when it exists.
        /// </summary>
        public ObservableCollection<Core.Data.ReportTemplateModel> ReportTemplatesLiver
        {
            get { return _reportTemplatesLiver; }
            set
            {
                if (_reportTemplatesLiver != value)
                {
                    _reportTemplatesLiver = value;
                    OnPropertyChanged(nameof(ReportTemplatesLiver));
                }
            }
        }

        private ObservableCollection<Core.Data.ReportTemplateModel> _reportTemplatesSpleen;

        public ObservableCollection<Core.Data.ReportTemplateModel> ReportTemplatesSpleen
        {
            get { return _reportTemplatesSpleen; }
            set
            {
                if (_reportTemplatesSpleen != value)
                {
                    _reportTemplatesSpleen = value;
                    OnPropertyChanged(nameof(ReportTemplatesSpleen));
                }
            }
        }

        private ObservableCollection<Core.Data.ReportTemplateModel> scoreReportTemplates;
        /// <summary>
        /// Score template choices, filtered by ChangeLiverReportTemplate the same way as
        /// ReportTemplatesLiver.
        /// </summary>
        public ObservableCollection<Core.Data.ReportTemplateModel> ScoreReportTemplates
        {
            get { return scoreReportTemplates; }
            set { SetProperty(ref scoreReportTemplates, value); }
        }

        /// <summary>
        /// Mirrors EnableAutoPrint. That setter also raises this name, so the option controls
        /// follow the checkbox.
        /// </summary>
        public bool ShowAutoPrintOptions
        {
            get
            {
                return EnableAutoPrint;
            }
        }

        private int _selectedIndex;

        /// <summary>
        /// Index checked by OnSaveCanExecute; the value 2 disables saving.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return _selectedIndex;
            }
            set
            {
                if (_selectedIndex != value)
                {
                    _selectedIndex = value;
                    OnPropertyChanged(nameof(SelectedIndex));
                }
            }
        }

        private string _heightShowBottomInfo = "0";
        /// <summary>
        /// Starts at "0". OnViewLoaded sets it from the saved SettingShowBottomInfo flag.
        /// </summary>
        public string HeightShowBottomInfo
        {
            get { return _heightShowBottomInfo; }
            set
            {
                if (_heightShowBottomInfo != value)
                {
                    _heightShowBottomInfo = value;
                    OnPropertyChanged(nameof(HeightShowBottomInfo));
                }
            }
        }
        /// <summary>
        /// Setting the port writes it to the clone, logs an audit entry, and opens the port on a
        /// background task at once, before any save. Opening errors appear as a notification and do
        /// not undo the change.
        /// </summary>
        public string BarCodeScannerPortName
        {
            get
            {
                return this.GetValue<string>("BarCodeScannerPortName");
            }

            set
            {
                this.SetValue("BarCodeScannerPortName", value, nameof(BarCodeScannerPortName));
                _ = Task.Run(() => { TryOpenPort(value); });
                this.OnPropertyChanged(nameof(BarCodeScannerPortName));
            }
        }

        private BarCodeScannerService _barCodeScannerService;
        private void TryOpenPort(string portname)
        {
            try
            {
                _barCodeScannerService.Open(portname);
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
        }

        /// <summary>
        /// Maps check field names to the text Visible or Collapsed. Load builds the check lists
        /// from it. SaveCheckSetting changes the entries of the dictionary this getter returns,
        /// through the indexer, without calling the setter.
        /// </summary>
        public Dictionary<string, object> CheckVisibilitySettings
        {
            get
            {
                return this.GetValue<Dictionary<string, object>>("ExamViewSetting.Visibility");
            }

            set
            {
                this.SetValue("ExamViewSetting.Visibility", value, nameof(CheckVisibilitySettings));
            }
        }

        /// <summary>
        /// Its audit entry comes from the EnableAutoCreatComment case in SetValue; it is not sent
        /// to the server.
        /// </summary>
        public bool EnableAutoCreatComment
        {
            get
            {
                return this.GetValue<bool>("EnableAutoCreatComment");
            }

            set
            {
                this.SetValue("EnableAutoCreatComment", value, nameof(EnableAutoCreatComment));
                this.OnPropertyChanged(nameof(EnableAutoCreatComment));
            }
        }
        private ObservableCollection<ItemViewModel> checkVisibles;
        /// <summary>
        /// Filled by Load from CheckVisibilitySettings; the setter does not notify.
        /// </summary>
        public ObservableCollection<ItemViewModel> CheckVisibles
        {
            get { return checkVisibles; }
            set { checkVisibles = value; }
        }
        private ObservableCollection<string> selectedCheckVisibleName;
        /// <summary>
        /// The names ticked among CheckVisibles. Load adds the ones whose value is Visible, and
        /// SaveCheckSetting turns the set back into Visible or Collapsed values.
        /// </summary>
        public ObservableCollection<string> SelectedCheckVisibleName
        {
            get { return this.selectedCheckVisibleName; }
            set
            {
                this.selectedCheckVisibleName = value;
            }
        }
        private string templateReport;
        /// <summary>
        /// The liver template file currently chosen in the view. ChangeLiverReportTemplate loads it
        /// from NewIndicationReport or ReportTemplate, and SaveCheckSetting stores it back into the
        /// same one, so this field itself is never persisted.
        /// </summary>
        public string TemplateReport
        {
            get { return templateReport; }
            set
            {
                SetProperty(ref templateReport, value);
            }
        }
        private string reportTemplateScore;
        /// <summary>
        /// Score counterpart of TemplateReport, paired with NewIndicationScoreReport or
        /// ScoreReportTemplate.
        /// </summary>
        public string ReportTemplateScore
        {
            get { return reportTemplateScore; }
            set
            {
                SetProperty(ref reportTemplateScore, value);
            }
        }
        /// <summary>
        /// Runs at the start of SaveChangesCore and pushes view-only selections into the clone
        /// before it is applied. The chosen template files go back to the new-indication or
        /// standard keys, and each visibility entry is set from the ticked names.
        /// </summary>
        private void SaveCheckSetting()
        {
            // For example, ticked names Age and Weight give visibility "Age,Weight".
            var visibility = string.Join(",", SelectedCheckVisibleName);
            var keys = CheckVisibilitySettings?.Keys?.ToList();

            // Uses the same condition as ChangeLiverReportTemplate. A file chosen while both
            // indication flags are on is saved as the new-indication template; otherwise it is
            // saved as the standard one.
            if (this.IsEnableIndicationReport && this.IsEnableNewIndicationValue)
            {
                this.NewIndicationReport = this.TemplateReport;
                this.NewIndicationScoreReport = this.ReportTemplateScore;
            }
            else
            {
                this.ReportTemplate = this.TemplateReport;
                this.ScoreReportTemplate = this.ReportTemplateScore;
            }

            if (keys != null)
            {
                foreach (var key in keys)
                {
                    // A substring test on the joined text. With "Age,Weight", key Age becomes
                    // Visible and key Height becomes Collapsed.
                    if (visibility.Contains(key))
                    {
                        CheckVisibilitySettings[key] = "Visible";
                    }
                    else
                    {
                        CheckVisibilitySettings[key] = "Collapsed";
                    }
                }
            }
        }

        /// <summary>
        /// DataFolder and the URL settings below live only in the clone and the local
        /// configuration. SaveServerChange neither sends nor audits them.
        /// </summary>
        public string DataFolder
        {
            get
            {
                return this.GetValue<string>("DataFolder");
            }

            set
            {
                this.SetValue("DataFolder", value, nameof(DataFolder));
                this.OnPropertyChanged(nameof(DataFolder));
            }
        }

        public string Url
        {
            get
            {
                return this.GetValue<string>("Url");
            }

            set
            {
                this.SetValue("Url", value, nameof(Url));
                this.OnPropertyChanged(nameof(Url));
            }
        }
        public string ServerUrl
        {
            get
            {
                return this.GetValue<string>("ServerUrl");
            }

            set
            {
                this.SetValue("ServerUrl", value, nameof(ServerUrl));
                this.OnPropertyChanged(nameof(ServerUrl));
            }
        }
        public string UrlPatientInfo
        {
            get { return this.GetValue<string>("UrlPatientInfo"); }
            set { this.SetValue("UrlPatientInfo", value, nameof(UrlPatientInfo)); this.OnPropertyChanged(nameof(UrlPatientInfo)); }
        }

        /// <summary>
        /// Sent to the server as Reporting.Standard.InstitutionName when dirty, with an audit
        /// entry.
        /// </summary>
        public string Institution
        {
            get
            {
                return this.GetValue<string>("Institution");
            }

            set
            {
                this.SetValue("Institution", value, nameof(Institution));
                this.OnPropertyChanged(nameof(Institution));
            }
        }
        /// <summary>
        /// Loaded from the server key Reporting.Standard.InstitutionId in LoadServerSetting and
        /// sent back under that key when dirty.
        /// </summary>
        public string InstitutionId
        {
            get { return this.GetValue<string>("InstitutionId"); }
            set { this.SetValue("InstitutionId", value, nameof(InstitutionId)); this.OnPropertyChanged(nameof(InstitutionId)); }
        }
        /// <summary>
        /// Saved only locally. SaveServerChange records a change in the audit log but does not send
        /// it to the server.
        /// </summary>
        public string Physician
        {
            get
            {
                return this.GetValue<string>("Physician");
            }

            set
            {
                this.SetValue("Physician", value, nameof(Physician));
                this.OnPropertyChanged(nameof(Physician));
            }
        }
        public string PhysicianCode
        {
            get
            {
                return this.GetValue<string>("PhysicianCode");
            }

            set
            {
                this.SetValue("PhysicianCode", value, nameof(PhysicianCode));
                this.OnPropertyChanged(nameof(PhysicianCode));
            }
        }

        public string InstitutionImagePath
        {
            get
            {
                return this.GetValue<string>("InstitutionImagePath");
            }

            set
            {
                this.SetValue("InstitutionImagePath", value, nameof(InstitutionImagePath));
                this.OnPropertyChanged(nameof(InstitutionImagePath));
            }
        }

        public string ImageSignature
        {
            get
            {
                return this.GetValue<string>("ImageSignature");
            }

            set
            {
                this.SetValue("ImageSignature", value, nameof(ImageSignature));
                this.OnPropertyChanged(nameof(ImageSignature));
            }
        }

        /// <summary>
        /// The standard liver template file. SetValue's ReportTemplate case audits each change at
        /// once, including changes made by SaveCheckSetting during a save.
        /// </summary>
        public string ReportTemplate
        {
            get
            {
                return this.GetValue<string>("ReportTemplate");
            }

            set
            {
                this.SetValue("ReportTemplate", value, nameof(ReportTemplate));
                this.OnPropertyChanged(nameof(ReportTemplate));
            }
        }

        /// <summary>
        /// Liver template used when both indication flags are on. NewReportTemplateCallback sets it
        /// for new templates of type NewIndication.
        /// </summary>
        public string NewIndicationReport
        {
            get
            {
                return this.GetValue<string>("NewIndicationReport");
            }

            set
            {
                this.SetValue("NewIndicationReport", value, nameof(NewIndicationReport));
                this.OnPropertyChanged(nameof(NewIndicationReport));
            }
        }

        public string NewIndicationScoreReport
        {
            get
            {
                return this.GetValue<string>("NewIndicationScoreReport");
            }

            set
            {
                this.SetValue("NewIndicationScoreReport", value, nameof(NewIndicationScoreReport));
                this.OnPropertyChanged(nameof(NewIndicationScoreReport));
            }
        }

        public string ReportTemplateSpleen
        {
            get
            {
                return this.GetValue<string>("ReportTemplateSpleen");
            }

            set
            {
                this.SetValue("ReportTemplateSpleen", value, nameof(ReportTemplateSpleen));
                this.OnPropertyChanged(nameof(ReportTemplateSpleen));
            }
        }

        public string ScoreReportTemplate
        {
            get
            {
                return this.GetValue<string>("ScoreReportTemplate");
            }

            set
            {
                this.SetValue("ScoreReportTemplate", value, nameof(ScoreReportTemplate));
                this.OnPropertyChanged(nameof(ScoreReportTemplate));
            }
        }

        /// <summary>
        /// Set only by NewReportTemplateCallback, when a public-welfare liver template is added.
        /// </summary>
        public string PublicWelfareReportTemplate
        {
            get
            {
                return this.GetValue<string>("PublicWelfareReportTemplate");
            }

            set
            {
                this.SetValue("PublicWelfareReportTemplate", value, nameof(PublicWelfareReportTemplate));
                this.OnPropertyChanged(nameof(PublicWelfareReportTemplate));
            }
        }

        public string ScorePublicWelfareReportTemplate
        {
            get
            {
                return this.GetValue<string>("ScorePublicWelfareReportTemplate");
            }

            set
            {
                this.SetValue("ScorePublicWelfareReportTemplate", value, nameof(ScorePublicWelfareReportTemplate));
                this.OnPropertyChanged(nameof(ScorePublicWelfareReportTemplate));
            }
        }

        /// <summary>
        /// Sent to the server as Reporting.Standard.Title when dirty.
        /// </summary>
        public string ReportTitle
        {
            get
            {
                return this.GetValue<string>("ReportTitle");
            }

            set
            {
                this.SetValue("ReportTitle", value, nameof(ReportTitle));
                this.OnPropertyChanged(nameof(ReportTitle));
            }
        }

        public string ReportSignature
        {
            get
            {
                return this.GetValue<string>("ReportSignature");
            }

            set
            {
                this.SetValue("ReportSignature", value, nameof(ReportSignature));
                this.OnPropertyChanged(nameof(ReportSignature));
            }
        }

        /// <summary>
        /// Audited by the PersonNameStyle case in SetValue and kept only in the local
        /// configuration.
        /// </summary>
        public string PersonNameStyle
        {
            get { return this.GetValue<string>("PersonNameStyle"); }
            set { this.SetValue("PersonNameStyle", value, nameof(PersonNameStyle)); this.OnPropertyChanged(nameof(PersonNameStyle)); }
        }
        /// <summary>
        /// Loaded from the server key Reporting.Standard.QRCodeVersion and sent back under it when
        /// dirty. The score version below does the same with its own key.
        /// </summary>
        public string QRCodeVersion
        {
            get { return this.GetValue<string>("QRCodeVersion"); }
            set { this.SetValue("QRCodeVersion", value, nameof(QRCodeVersion)); this.OnPropertyChanged(nameof(QRCodeVersion)); }
        }
        public string ScoreQRCodeVersion
        {
            get { return this.GetValue<string>("ScoreQRCodeVersion"); }
            set { this.SetValue("ScoreQRCodeVersion", value, nameof(ScoreQRCodeVersion)); this.OnPropertyChanged(nameof(ScoreQRCodeVersion)); }
        }
        /// <summary>
        /// The setter announces DisplayLanguageChanged instead of its own name, so controls that
        /// depend on a pending language change re-evaluate after each pick.
        /// </summary>
        public string DisplayLanguage
        {
            get { return this.GetValue<string>("DisplayLanguage"); }
            set { this.SetValue("DisplayLanguage", value, nameof(DisplayLanguage)); this.OnPropertyChanged(nameof(DisplayLanguageChanged)); }
        }
        /// <summary>
        /// Comma-joined device names. SaveChangesCore writes it from SelectedTargerName, and
        /// SaveServerChange compares it with InitTargetDevices for auditing.
        /// </summary>
        public string TargetDevices
        {
            get { return this.GetValue<string>("TargetDevices"); }
            set { this.SetValue("TargetDevices", value, nameof(TargetDevices)); this.RaisePropertyChanged(nameof(TargetDevices)); }
        }
        /// <summary>
        /// 是否启用 "根据适应症自动调整模板"
        /// </summary>
        public bool IsEnableIndicationReport
        {
            // Together with IsEnableNewIndicationValue, decides which template set
            // ChangeLiverReportTemplate, SaveCheckSetting and GetIndicationsData use. SetValue
            // audits its changes at once.
            get { return this.GetValue<bool>("Plugin.IsEnableIndicationReport"); }
            set { this.SetValue("Plugin.IsEnableIndicationReport", value, nameof(IsEnableIndicationReport)); this.RaisePropertyChanged(nameof(IsEnableIndicationReport)); }
        }
        /// <summary>
        /// Loaded from the server key IsAnonymous and sent back under it when dirty, with an audit
        /// entry.
        /// </summary>
        public bool IsAnonymous
        {
            get { return this.GetValue<bool>("IsAnonymous"); }
            set { this.SetValue("IsAnonymous", value, nameof(IsAnonymous)); this.RaisePropertyChanged(nameof(IsAnonymous)); }
        }
        /// <summary>
        /// DPI and QRCodeUrl are sent to the server under their own names when dirty, without an
        /// audit entry.
        /// </summary>
        public int DPI
        {
            get { return this.GetValue<int>("DPI"); }
            set { this.SetValue("DPI", value, nameof(DPI)); this.RaisePropertyChanged(nameof(DPI)); }
        }
        public string QRCodeUrl
        {
            get { return this.GetValue<string>("QRCodeUrl"); }
            set { this.SetValue("QRCodeUrl", value, nameof(QRCodeUrl)); this.RaisePropertyChanged(nameof(QRCodeUrl)); }
        }

        public bool IsEnableSupplementDate
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.IsEnableSupplementDate");
            }
            set
            {
                this.SetValue("OtherSetting.IsEnableSupplementDate", value, nameof(IsEnableSupplementDate));
                this.RaisePropertyChanged(nameof(IsEnableSupplementDate));
            }
        }

        /// <summary>
        /// Stored locally under OtherSetting.DefaultApplyDoctor but sent to the server under the
        /// shorter key DefaultApplyDoctor. DefaultCheckDoctor, IsEnableSupplementDate and
        /// EnableQRCodeLogin follow the same pattern.
        /// </summary>
        public string DefaultApplyDoctor
        {
            get
            {
                return this.GetValue<string>("OtherSetting.DefaultApplyDoctor");
            }
            set
            {
                this.SetValue("OtherSetting.DefaultApplyDoctor", value, nameof(DefaultApplyDoctor));
                this.RaisePropertyChanged(nameof(DefaultApplyDoctor));
            }
        }

        public string DefaultCheckDoctor
        {
            get
            {
                return this.GetValue<string>("OtherSetting.DefaultCheckDoctor");
            }
            set
            {
                this.SetValue("OtherSetting.DefaultCheckDoctor", value, nameof(DefaultCheckDoctor));
                this.RaisePropertyChanged(nameof(DefaultCheckDoctor));
            }
        }
        /// <summary>
        /// The four font sizes are kept as strings, not numbers. Each is sent to the server under
        /// its name without the OtherSetting prefix.
        /// </summary>
        public string ReportTitleFontSize
        {
            get
            {
                return this.GetValue<string>("OtherSetting.ReportTitleFontSize");
            }
            set
            {
                this.SetValue("OtherSetting.ReportTitleFontSize", value, nameof(ReportTitleFontSize));
                this.RaisePropertyChanged(nameof(ReportTitleFontSize));
            }
        }
        public string ReportInstitutionFontSize
        {
            get
            {
                return this.GetValue<string>("OtherSetting.ReportInstitutionFontSize");
            }
            set
            {
                this.SetValue("OtherSetting.ReportInstitutionFontSize", value, nameof(ReportInstitutionFontSize));
                this.RaisePropertyChanged(nameof(ReportInstitutionFontSize));
            }
        }

        public string ScoreReportTitleFontSize
        {
            get
            {
                return this.GetValue<string>("OtherSetting.ScoreReportTitleFontSize");
            }
            set
            {
                this.SetValue("OtherSetting.ScoreReportTitleFontSize", value, nameof(ScoreReportTitleFontSize));
                this.RaisePropertyChanged(nameof(ScoreReportTitleFontSize));
            }
        }
        public string ScoreReportInstitutionFontSize
        {
            get
            {
                return this.GetValue<string>("OtherSetting.ScoreReportInstitutionFontSize");
            }
            set
            {
                this.SetValue("OtherSetting.ScoreReportInstitutionFontSize", value, nameof(ScoreReportInstitutionFontSize));
                this.RaisePropertyChanged(nameof(ScoreReportInstitutionFontSize));
            }
        }

        public bool EnableQRCodeLogin
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnableQRCodeLogin");
            }
            set
            {
                this.SetValue("OtherSetting.EnableQRCodeLogin", value, nameof(EnableQRCodeLogin));
                this.RaisePropertyChanged(nameof(EnableQRCodeLogin));
            }
        }

        /// <summary>
        /// Sent to the server under its property name when dirty. The setter also announces
        /// IndicationVersionText, whose label depends on this value.
        /// </summary>
        public bool IsEnableNewIndicationValue
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.IsEnableNewIndicationValue");
            }
            set
            {
                this.SetValue("OtherSetting.IsEnableNewIndicationValue", value, nameof(IsEnableNewIndicationValue));
                this.RaisePropertyChanged(nameof(IsEnableNewIndicationValue));
                this.RaisePropertyChanged(nameof(IndicationVersionText));
            }
        }

        /// <summary>
        /// Label for the indication version in use: the Ver.2024 text when
        /// IsEnableNewIndicationValue is true, otherwise the Ver.2015 text.
        /// </summary>
        public string IndicationVersionText 
        { 
            get 
            {
                if (this.IsEnableNewIndicationValue)
                {
                    return "适应症Ver.2024(新)";
                }
                else
                {
                    return "适应症Ver.2015";                
                }
            }
        }

        public bool EnableQuickBOXWorklist
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnableQuickBOXWorklist");
            }
            set
            {
                this.SetValue("OtherSetting.EnableQuickBOXWorklist", value, nameof(EnableQuickBOXWorklist));
                this.RaisePropertyChanged(nameof(EnableQuickBOXWorklist));
            }
        }

        public bool EnabledScanQRCode
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnabledScanQRCode");
            }
            set
            {
                this.SetValue("OtherSetting.EnabledScanQRCode", value, nameof(EnabledScanQRCode));
                this.RaisePropertyChanged(nameof(EnabledScanQRCode));
            }
        }

        /// <summary>
        /// The available scan modes, read from the clone. ScanQRCodeMode falls back to the first
        /// one.
        /// </summary>
        public List<string> ScanQRCodeModes
        {
            get
            {
                return this.GetValue<List<string>>("OtherSetting.ScanQRCodeModeSource");
            }
        }

        private string _scanQRCodeMode;

        /// <summary>
        /// Read once and cached in _scanQRCodeMode. A null stored mode falls back to the first
        /// available mode, and that fallback is not written to the clone until the setter runs. The
        /// setter updates both the cache and the clone but raises no change notification.
        /// </summary>
        public string ScanQRCodeMode
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_scanQRCodeMode))
                {
                    _scanQRCodeMode = this.GetValue<string>("OtherSetting.ScanQRCodeMode") ?? this.ScanQRCodeModes[0];
                }
                return _scanQRCodeMode;
            }
            set
            {
                _scanQRCodeMode = value;
                this.SetValue("OtherSetting.ScanQRCodeMode", value, nameof(ScanQRCodeMode));
            }
        }

        public bool EnableSametimePublishScoreReport
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnableSametimePublishScoreReport");
            }
            set
            {
                this.SetValue("OtherSetting.EnableSametimePublishScoreReport", value, nameof(EnableSametimePublishScoreReport));
                this.RaisePropertyChanged(nameof(EnableSametimePublishScoreReport));
            }
        }

        public bool EnableAutoCreateScoreReport
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnableAutoCreateScoreReport");
            }
            set
            {
                this.SetValue("OtherSetting.EnableAutoCreateScoreReport", value, nameof(EnableAutoCreateScoreReport));
                this.RaisePropertyChanged(nameof(EnableAutoCreateScoreReport));
            }
        }

        public bool EnableClientSendFileToServer
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnableClientSendFileToServer");
            }
            set
            {
                this.SetValue("OtherSetting.EnableClientSendFileToServer", value, nameof(EnableClientSendFileToServer));
                this.RaisePropertyChanged(nameof(EnableClientSendFileToServer));
            }
        }
        public bool EnableDeleteBoxFibx
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnableDeleteBoxFibx");
            }
            set
            {
                this.SetValue("OtherSetting.EnableDeleteBoxFibx", value, nameof(EnableDeleteBoxFibx));
                this.RaisePropertyChanged(nameof(EnableDeleteBoxFibx));
            }
        }

        public bool EnableScanKeyBoardModelPatientArriver
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnableScanKeyBoardModelPatientArriver");
            }
            set
            {
                this.SetValue("OtherSetting.EnableScanKeyBoardModelPatientArriver", value, nameof(EnableScanKeyBoardModelPatientArriver));
                this.RaisePropertyChanged(nameof(EnableScanKeyBoardModelPatientArriver));
            }
        }

        private ObservableCollection<string> applyDoctors;

        /// <summary>
        /// Names from SetDoctorUserData, replaced as a whole on the UI thread.
        /// </summary>
        public ObservableCollection<string> ApplyDoctors
        {
            get
            {
                return applyDoctors;
            }
            set
            {
                SetProperty(ref applyDoctors, value);
            }
        }

        /// <summary>
        /// AutoLogoutMinutes and DeleteChannelLogDay are stored as text and saved locally.
        /// SaveServerChange only audits them, appending the minutes or days unit to the value.
        /// </summary>
        public string AutoLogoutMinutes
        {
            get
            {
                return this.GetValue<string>("OtherSetting.AutoLogoutMinutes");
            }
            set
            {
                this.SetValue("OtherSetting.AutoLogoutMinutes", value, nameof(AutoLogoutMinutes));
                this.RaisePropertyChanged(nameof(AutoLogoutMinutes));
            }
        }

        public string DeleteChannelLogDay
        {
            get
            {
                return this.GetValue<string>("OtherSetting.DeleteChannelLogDay");
            }
            set
            {
                this.SetValue("OtherSetting.DeleteChannelLogDay", value, nameof(DeleteChannelLogDay));
                this.RaisePropertyChanged(nameof(DeleteChannelLogDay));
            }
        }

        /// <summary>
        /// The two pie percentages are saved locally and audited with a percent sign appended.
        /// </summary>
        public string IndicationsPiePercentage
        {
            get
            {
                return this.GetValue<string>("OtherSetting.IndicationsPiePercentage");
            }
            set
            {
                this.SetValue("OtherSetting.IndicationsPiePercentage", value, nameof(IndicationsPiePercentage));
                this.RaisePropertyChanged(nameof(IndicationsPiePercentage));
            }
        }

        public string DeptPiePercentage
        {
            get
            {
                return this.GetValue<string>("OtherSetting.DeptPiePercentage");
            }
            set
            {
                this.SetValue("OtherSetting.DeptPiePercentage", value, nameof(DeptPiePercentage));
                this.RaisePropertyChanged(nameof(DeptPiePercentage));
            }
        }

        /// <summary>
        /// Setting this also announces ShowAutoPrintOptions, which mirrors it, and SetValue audits
        /// the change.
        /// </summary>
        public bool EnableAutoPrint
        {
            get
            {
                return this.GetValue<bool>("Plugin.AutoPrint.Enabled");
            }
            set
            {
                this.SetValue("Plugin.AutoPrint.Enabled", value, nameof(EnableAutoPrint));
                this.OnPropertyChanged(nameof(EnableAutoPrint));
                this.RaisePropertyChanged(nameof(ShowAutoPrintOptions));
            }
        }

        public bool EnableAutoExportImage
        {
            get
            {
                return this.GetValue<bool>("Plugin.AutoExport.ExportImage");
            }
            set
            {
                this.SetValue("Plugin.AutoExport.ExportImage", value, nameof(EnableAutoExportImage));
                this.OnPropertyChanged(nameof(EnableAutoExportImage));
            }
        }

        public bool EnableAutoExportXml
        {
            get
            {
                return this.GetValue<bool>("Plugin.AutoExport.ExportXml");
            }
            set
            {
                this.SetValue("Plugin.AutoExport.ExportXml", value, nameof(EnableAutoExportXml));
                this.OnPropertyChanged(nameof(EnableAutoExportXml));
            }
        }

        public bool EnableAutoExportJson
        {
            get
            {
                return this.GetValue<bool>("Plugin.AutoExport.ExportJson");
            }
            set
            {
                this.SetValue("Plugin.AutoExport.ExportJson", value, nameof(EnableAutoExportJson));
                this.OnPropertyChanged(nameof(EnableAutoExportJson));
            }
        }

        /// <summary>
        /// SaveChangesCore refuses to save while this is empty and any of the image, JSON or XML
        /// auto-export switches is on.
        /// </summary>
        public string AutoExportOutput
        {
            get
            {
                return this.GetValue<string>("Plugin.AutoExport.Output");
            }
            set
            {
                this.SetValue("Plugin.AutoExport.Output", value, nameof(AutoExportOutput));
                this.OnPropertyChanged(nameof(AutoExportOutput));
            }
        }

        public bool AutoExportOptionsNewExam
        {
            get
            {
                return this.GetValue<bool>("Plugin.AutoExport.OptionsNewExam");
            }
            set
            {
                this.SetValue("Plugin.AutoExport.OptionsNewExam", value, nameof(AutoExportOptionsNewExam));
                this.OnPropertyChanged(nameof(AutoExportOptionsNewExam));
            }
        }

        public bool AutoExportOptionsExamUpdated
        {
            get
            {
                return this.GetValue<bool>("Plugin.AutoExport.OptionsExamUpdated");
            }
            set
            {
                this.SetValue("Plugin.AutoExport.OptionsExamUpdated", value, nameof(AutoExportOptionsExamUpdated));
                this.OnPropertyChanged(nameof(AutoExportOptionsExamUpdated));
            }
        }

        public bool AutoExportOptionsExamAssigned
        {
            get
            {
                return this.GetValue<bool>("Plugin.AutoExport.OptionsExamAssigned");
            }
            set
            {
                this.SetValue("Plugin.AutoExport.OptionsExamAssigned", value, nameof(AutoExportOptionsExamAssigned));
                this.OnPropertyChanged(nameof(AutoExportOptionsExamAssigned));
            }
        }

        public bool AutoExportOptionsReportPublished
        {
            get
            {
                return this.GetValue<bool>("Plugin.AutoExport.OptionsReportPublished");
            }
            set
            {
                this.SetValue("Plugin.AutoExport.OptionsReportPublished", value, nameof(AutoExportOptionsReportPublished));
                this.OnPropertyChanged(nameof(AutoExportOptionsReportPublished));
            }
        }
        /// <summary>
        /// Sent to the server under the same key when dirty.
        /// </summary>
        public string UploadFibxFilePath
        {
            get
            {
                return this.GetValue<string>("UploadFibxFilePath");
            }
            set
            {
                this.SetValue("UploadFibxFilePath", value, nameof(UploadFibxFilePath));
                this.OnPropertyChanged(nameof(UploadFibxFilePath));
            }
        }

        public bool EnableEDC
        {
            get
            {
                return this.GetValue<bool>("EnableEDC");
            }
            set
            {
                this.SetValue("EnableEDC", value, nameof(EnableEDC));
                this.OnPropertyChanged(nameof(EnableEDC));
            }
        }

        public string EDCUrl
        {
            get
            {
                return this.GetValue<string>("EDCUrl");
            }
            set
            {
                this.SetValue("EDCUrl", value, nameof(EDCUrl));
                this.OnPropertyChanged(nameof(EDCUrl));
            }
        }

        /// <summary>
        /// EnableESCloud, EnableAutoFTP and EnableBindExamPatient are sent to the server under
        /// their plugin keys when dirty, without audit entries.
        /// </summary>
        public bool EnableESCloud
        {
            get
            {
                return this.GetValue<bool>("Plugin.ESCloud.Enabled");
            }
            set
            {
                this.SetValue("Plugin.ESCloud.Enabled", value, nameof(EnableESCloud));
                this.OnPropertyChanged(nameof(EnableESCloud));
            }

        }
        public bool EnableAutoFTP
        {
            get
            {
                return this.GetValue<bool>("Plugin.FTPUpload.Enabled");
            }
            set
            {
                this.SetValue("Plugin.FTPUpload.Enabled", value, nameof(EnableAutoFTP));
                this.OnPropertyChanged(nameof(EnableAutoFTP));
            }
        }

        public bool EnableBindExamPatient
        {
            get
            {
                return this.GetValue<bool>("Plugin.BindExamPatient.Enabled");
            }
            set
            {
                this.SetValue("Plugin.BindExamPatient.Enabled", value, nameof(EnableBindExamPatient));
                this.OnPropertyChanged(nameof(EnableBindExamPatient));
            }
        }

        /// <summary>
        /// OnCheckFTP reads this together with FTPDomain and FTPUsername to build the test
        /// credentials. The FTP fields are saved only locally.
        /// </summary>
        public string FTPPassword
        {
            get
            {
                return this.GetValue<string>("Plugin.FTPUpload.Password");
            }
            set
            {
                this.SetValue("Plugin.FTPUpload.Password", value, nameof(FTPPassword));
                this.OnPropertyChanged(nameof(FTPPassword));
            }
        }

        public string FTPServer
        {
            get
            {
                return this.GetValue<string>("Plugin.FTPUpload.Server");
            }
            set
            {
                this.SetValue("Plugin.FTPUpload.Server", value, nameof(FTPServer));
                this.OnPropertyChanged(nameof(FTPServer));
            }
        }

        public string FTPUsername
        {
            get
            {
                return this.GetValue<string>("Plugin.FTPUpload.Username");
            }
            set
            {
                this.SetValue("Plugin.FTPUpload.Username", value, nameof(FTPUsername));
                this.OnPropertyChanged(nameof(FTPUsername));
            }
        }

        public string FTPDomain
        {
            get
            {
                return this.GetValue<string>("Plugin.FTPUpload.Domain");
            }
            set
            {
                this.SetValue("Plugin.FTPUpload.Domain", value, nameof(FTPDomain));
                this.OnPropertyChanged(nameof(FTPDomain));
            }
        }

        /// <summary>
        /// MaxAttempts and ErrorRetryInterval are sent under their Connectivity keys when dirty,
        /// each with an audit entry.
        /// </summary>
        public int MaxAttempts
        {
            get
            {
                return this.GetValue<int>("Connectivity.MaxAttempts");
            }
            set
            {
                this.SetValue("Connectivity.MaxAttempts", value, nameof(MaxAttempts));
                this.OnPropertyChanged(nameof(MaxAttempts));
            }
        }

        public int ErrorRetryInterval
        {
            get
            {
                return this.GetValue<int>("Connectivity.ErrorRetryInterval");
            }
            set
            {
                this.SetValue("Connectivity.ErrorRetryInterval", value, nameof(ErrorRetryInterval));
                this.OnPropertyChanged(nameof(ErrorRetryInterval));
            }
        }

        /// <summary>
        /// An enum-typed setting. SetValue audits changes with the enum value in the text.
        /// </summary>
        public ReportPublishFormat ReportPublishFormat
        {
            get
            {
                return this.GetValue<ReportPublishFormat>("ReportPublishFormat");
            }
            set
            {
                this.SetValue("ReportPublishFormat", value, nameof(ReportPublishFormat));
                this.OnPropertyChanged(nameof(ReportPublishFormat));
            }
        }

        public bool EnableNewAppointment
        {
            get
            {
                return this.GetValue<bool>("EnableNewAppointment");
            }
            set
            {
                this.SetValue("EnableNewAppointment", value, nameof(EnableNewAppointment));
                this.OnPropertyChanged(nameof(EnableNewAppointment));
            }
        }

        public bool EnableWorklistFastCreation
        {
            get
            {
                return this.GetValue<bool>("EnableWorklistFastCreation");
            }
            set
            {
                this.SetValue("EnableWorklistFastCreation", value, nameof(EnableWorklistFastCreation));
                this.OnPropertyChanged(nameof(EnableWorklistFastCreation));
            }
        }

        /// <summary>
        /// Loaded from and sent to the server under ChannelMessage.RetentionCheckIntervalMinutes.
        /// The view offers the values in RetentionCheckIntervalMinutesItems.
        /// </summary>
        public int RetentionCheckIntervalMinutes
        {
            get
            {
                return this.GetValue<int>("ChannelMessage.RetentionCheckIntervalMinutes");
            }
            set
            {
                this.SetValue("ChannelMessage.RetentionCheckIntervalMinutes", value, nameof(RetentionCheckIntervalMinutes));
                this.OnPropertyChanged(nameof(RetentionCheckIntervalMinutes));
            }
        }

        public int RetentionInDays
        {
            get
            {
                return this.GetValue<int>("ChannelMessage.RetentionInDays");
            }
            set
            {
                this.SetValue("ChannelMessage.RetentionInDays", value, nameof(RetentionInDays));
                this.OnPropertyChanged(nameof(RetentionInDays));
            }
        }

        public bool SaveRawMessageToDisk
        {
            get
            {
                return this.GetValue<bool>("ChannelMessage.SaveRawMessageToDisk");
            }
            set
            {
                this.SetValue("ChannelMessage.SaveRawMessageToDisk", value, nameof(SaveRawMessageToDisk));
                this.OnPropertyChanged(nameof(SaveRawMessageToDisk));
            }
        }

        public bool EnableUSView
        {
            get
            {
                return this.GetValue<bool>("EnableUSView");
            }
            set
            {
                this.SetValue("EnableUSView", value, nameof(EnableUSView));
                this.OnPropertyChanged(nameof(EnableUSView));
            }
        }

        public bool EnableSearchHIS
        {
            get
            {
                return this.GetValue<bool>("EnableSearchHIS");
            }
            set
            {
                this.SetValue("EnableSearchHIS", value, nameof(EnableSearchHIS));
                this.OnPropertyChanged(nameof(EnableSearchHIS));
            }
        }

        /// <summary>
        /// Stored and audited under the key EnableScores, not under a key matching the property
        /// name.
        /// </summary>
        public bool EnableFASTScore
        {
            get
            {
                return this.GetValue<bool>("EnableScores");
            }
            set
            {
                this.SetValue("EnableScores", value, nameof(EnableFASTScore));
                this.OnPropertyChanged(nameof(EnableFASTScore));
            }
        }

        /// <summary>
        /// Stored under CanEnableScores; nothing in this class sends it to the server.
        /// </summary>
        public bool CanEnableFASTScore
        {
            get
            {
                return this.GetValue<bool>("CanEnableScores");
            }
            set
            {
                this.SetValue("CanEnableScores", value, nameof(CanEnableFASTScore));
                this.OnPropertyChanged(nameof(CanEnableFASTScore));
            }
        }

        public bool CanEnableUSView
        {
            get
            {
                return this.GetValue<bool>("CanEnableUSView");
            }
            set
            {
                this.SetValue("CanEnableUSView", value, nameof(CanEnableUSView));
                this.OnPropertyChanged(nameof(CanEnableUSView));
            }
        }

        /// <summary>
        /// The remaining-count and remaining-days values are read from and written to the clone
        /// only.
        /// </summary>
        public int RemainingCount
        {
            get
            {
                return this.GetValue<int>("OtherSetting.RemainingCount");
            }
            set
            {
                this.SetValue("OtherSetting.RemainingCount", value, nameof(RemainingCount));
                this.OnPropertyChanged(nameof(RemainingCount));
            }
        }

        public int PPERemainingNumberOfDay
        {
            get
            {
                return this.GetValue<int>("OtherSetting.PPERemainingNumberOfDay");
            }
            set
            {
                this.SetValue("OtherSetting.PPERemainingNumberOfDay", value, nameof(PPERemainingNumberOfDay));
                this.OnPropertyChanged(nameof(PPERemainingNumberOfDay));
            }
        }

        public int LicRemainingNumberOfDay
        {
            get
            {
                return this.GetValue<int>("OtherSetting.LicRemainingNumberOfDay");
            }
            set
            {
                this.SetValue("OtherSetting.LicRemainingNumberOfDay", value, nameof(LicRemainingNumberOfDay));
                this.OnPropertyChanged(nameof(LicRemainingNumberOfDay));
            }
        }

        public bool IsSingleElasticImage
        {
            get
            {
                return this.GetValue<bool>("IsSingleElasticImage");
            }
            set
            {
                this.SetValue("IsSingleElasticImage", value, nameof(IsSingleElasticImage));
                this.OnPropertyChanged(nameof(IsSingleElasticImage));
            }
        }

        /// <summary>
        /// Held in the clone under ServerOtherSetting.EnabledExamLazyLoad, while LoadServerSetting
        /// reads and SaveServerChange writes the server key ServerOtherSetting.EnableExamLazyLoad.
        /// </summary>
        public bool EnableExamLazyLoad
        {
            get
            {
                return this.GetValue<bool>("ServerOtherSetting.EnabledExamLazyLoad");
            }
            set
            {
                this.SetValue("ServerOtherSetting.EnabledExamLazyLoad", value, nameof(EnableExamLazyLoad));
                this.OnPropertyChanged(nameof(EnableExamLazyLoad));
            }
        }
        /// <summary>
        /// Replacing the list writes it to the clone and marks it dirty, and SaveServerChange then
        /// sends the whole list under ReportInfos. Changing items inside the returned list does not
        /// mark it dirty.
        /// </summary>
        public List<ReportIndicationsInfo> ReportInfos
        {
            get
            {
                return this.GetValue<List<ReportIndicationsInfo>>("ReportInfos");
            }
            set
            {
                this.SetValue("ReportInfos", value, nameof(ReportInfos));
                this.RaisePropertyChanged(nameof(ReportInfos));
            }
        }

        /// <summary>
        /// Saved locally; SaveServerChange only audits it.
        /// </summary>
        public string BatchExamFileName
        {
            get
            {
                return this.GetValue<string>("OtherSetting.BatchExamFileName");
            }
            set
            {
                this.SetValue("OtherSetting.BatchExamFileName", value, nameof(BatchExamFileName));
                this.OnPropertyChanged(nameof(BatchExamFileName));
            }
        }
        public RelayCommand CheckFTPCommand { get; private set; }

        public bool ShowSignature
        {
            get
            {
                return this.GetValue<bool>("ShowSignature");
            }
            set
            {
                this.SetValue("ShowSignature", value, nameof(ShowSignature));
                // Turning the signature on stores the text true in ReportSignature, and turning it
                // off sets it to null. One change therefore produces two audit entries: one for
                // ShowSignature and one for ReportSignature.
                this.ReportSignature = value ? "true" : null;
                this.OnPropertyChanged(nameof(ShowSignature));
            }
        }

        public bool UseImageSignature
        {
            get
            {
                return this.GetValue<bool>("UseImageSignature");
            }
            set
            {
                // Audited by the UseImageSignature case in SetValue. Clearing ImageSignature
                // writes the clone a second time.
                this.SetValue("UseImageSignature", value, nameof(UseImageSignature));
                //如果未使用图片，则清空已经设置的图片路径。避免后续导出仍使用该图片的可能性。
                if (!value)
                    ImageSignature = null;
                this.OnPropertyChanged(nameof(UseImageSignature));
            }
        }

        public bool IncludePhysicianCommentInQRCode
        {
            get
            {
                return this.GetValue<bool>("IncludePhysicianCommentInQRCode");
            }
            set
            {
                this.SetValue("IncludePhysicianCommentInQRCode", value, nameof(IncludePhysicianCommentInQRCode));
                this.OnPropertyChanged(nameof(IncludePhysicianCommentInQRCode));
            }
        }

        /// <summary>
        /// Sent to the server when dirty. It is the only setting whose change makes
        /// SaveServerChange offer a restart.
        /// </summary>
        public bool EnableClientCalling
        {
            get
            {
                return this.GetValue<bool>("EnableClientCalling");
            }
            set
            {
                this.SetValue("EnableClientCalling", value, nameof(EnableClientCalling));
                this.OnPropertyChanged(nameof(EnableClientCalling));
            }
        }

        /// <summary>
        /// CallingContent and CallingLocation are saved locally and audited on save; they are not
        /// sent to the server.
        /// </summary>
        public string CallingContent
        {
            get
            {
                return this.GetValue<string>("CallingContent");
            }
            set
            {
                this.SetValue("CallingContent", value, nameof(CallingContent));
                this.OnPropertyChanged(nameof(CallingContent));
            }
        }

        public bool EnableCalling
        {
            get
            {
                return this.GetValue<bool>("EnableCalling");
            }
            set
            {
                this.SetValue("EnableCalling", value, nameof(EnableCalling));
                this.OnPropertyChanged(nameof(EnableCalling));
            }
        }

        public string CallingLocation
        {
            get
            {
                return this.GetValue<string>("CallingLocation");
            }
            set
            {
                this.SetValue("CallingLocation", value, nameof(CallingLocation));
                this.OnPropertyChanged(nameof(CallingLocation));
            }
        }

        /// <summary>
        /// The FTP test is available only once a server address is filled in.
        /// </summary>
        private bool OnCanCheckFTP()
        {
            return !string.IsNullOrEmpty(FTPServer);
        }

        private async void OnCheckFTP()
        {
            try
            {
                var request = (System.Net.FtpWebRequest)System.Net.WebRequest.Create("ftp://" + FTPServer);
                // The user name is built as domain, backslash, user name. For example, FTPDomain
                // WORK and FTPUsername scan give WORK\scan, and an empty domain gives \scan.
                request.Credentials = new System.Net.NetworkCredential(FTPDomain + "\\" + FTPUsername, FTPPassword);

                await request.GetResponseAsync();
                this.ShowMessage(Telvevan.FSConnect.Localization.Resources.Message_Test_Succeed);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Built once on first read and reused. The other enum lists below follow the same pattern.
        /// </summary>
        public IEnumerable<EnumMemberViewModel> QRCodeVersions
        {
            get
            {
                if (_qrcodeVersions == null)
                {
                    _qrcodeVersions = EnumDataSource.FromType<QRCodeCreationOptions>();
                }
                return _qrcodeVersions;
            }
        }
        public IEnumerable<EnumMemberViewModel> ScoreQRCodeVersions
        {
            get
            {
                if (_scoreQrcodeVersions == null)
                {
                    _scoreQrcodeVersions = EnumDataSource.FromType<ScoreQRCOdeCreationOptions>();
                }
                return _scoreQrcodeVersions;
            }
        }
        public IEnumerable<EnumMemberViewModel> PersonNameStyles
        {
            get
            {
                if (_personNameStyles == null)
                {
                    _personNameStyles = EnumDataSource.FromType<Core.Enums.PersonNameStyle>();
                }
                return _personNameStyles;
            }
        }

        public IEnumerable<EnumMemberViewModel> DisplayLanguages
        {
            get
            {
                if (_displayLanguages == null)
                {
                    _displayLanguages = EnumDataSource.FromType<FSConnect.Localization.Language>();
                }
                return _displayLanguages;
            }
        }
        /// <summary>
        /// True when the language stored in the clone differs from the one the language manager is
        /// running with. With no clone, the comparison is against null and gives true.
        /// </summary>
        public bool DisplayLanguageChanged
        {
            get
            {
                var name = nameof(DisplayLanguage);
                return _copy?.GetEnumValue<FSConnect.Localization.Language>(name) != _langManager.CurrentLanguage;
            }
        }

        /// <summary>
        /// Only a different object notifies. GetLicenseModel reads the backing field directly.
        /// </summary>
        public ActivationInfo ActivationInfo
        {
            get { return _activationInfo; }
            set
            {
                if (_activationInfo != value)
                {
                    _activationInfo = value;
                    this.OnPropertyChanged(nameof(ActivationInfo));
                }
            }
        }

        public bool IsPublicWelfareModel
        {
            get
            {
                return GetLicenseModel();
            }
        }

        private string isPublicWelfareModelString;
        /// <summary>
        /// The getter recomputes the yes or no text from the license on every read, so a value
        /// stored through the setter is overwritten on the next read.
        /// </summary>
        public string IsPublicWelfareModelString
        {
            get
            {
                if (GetLicenseModel())
                {
                    isPublicWelfareModelString = "是";
                }
                else
                {
                    isPublicWelfareModelString = "否";
                }

                return isPublicWelfareModelString;
            }
            set
            {
                SetProperty(ref isPublicWelfareModelString, value);
            }
        }
        public IView ConfigReportTmplForServerView { get; set; }
        /// <summary>
        /// GetDeploymentVersion formats it on every read.
        /// </summary>
        public string VersionString
        {
            get
            {
                return GetDeploymentVersion();
            }
        }

        public bool IsServerControlVisibility
        {
            get
            {
                return GetIsServerControlVisibility();
            }
        }

        /// <summary>
        /// Server controls are shown only when the cached IsObbeVik flag is set and the current
        /// user has a role other than operator, compared without case. With the flag unset or no
        /// role it returns false, unlike IsShowImportLicense, which defaults to true.
        /// </summary>
        public bool GetIsServerControlVisibility()
        {
            var isObbeVik = Telvevan.Core.FSCache.Get<bool>("IsObbeVik");
            if (isObbeVik)
            {
                var roleCode = _userManager?.CurrentUser?.RoleCode?.ToLower();
                if (!string.IsNullOrWhiteSpace(roleCode))
                {
                    return !roleCode.Equals("operator");
                }
            }
            return false;
        }

        /// <summary>
        /// Visible exactly when the cached IsObbeVik flag is true.
        /// </summary>
        public bool IsSyncButtonVisibility
        {
            get
            {
                return Telvevan.Core.FSCache.Get<bool>("IsObbeVik");
            }
        }

        public bool IsSyncButtonChecked
        {
            get
            {
                // Stored as text, and anything bool.TryParse rejects, including null, reads as
                // false. For example, "True" and "true" give true and "yes" gives false. The
                // setter stores value.ToString(), which is True or False.
                return bool.TryParse(this.GetValue<string>("ReportTemplateSetting.IsSyncButtonChecked"), out bool value) ? value : false;
            }
            set
            {
                this.SetValue("ReportTemplateSetting.IsSyncButtonChecked", value.ToString(), nameof(IsSyncButtonChecked));
                this.OnPropertyChanged(nameof(IsSyncButtonChecked));
            }
        }

        /// <summary>
        /// Each read builds a new command. OpenImageSignature copies the picked image into the
        /// configuration folder.
        /// </summary>
        public ICommand OpenImageSignatureCommand
        {
            get
            {
                return new OpenFileCommand(OpenImageSignature, "Images(*.bmp,*.jpg,*.jpeg,*.png,*.tiff)|*.bmp;*.jpg;*.jpeg;*.png;*.tiff");
            }
        }

        public ICommand OpenInstitutionImagePathCommand
        {
            get
            {
                return new OpenFileCommand(OpenInstitutionImagePath, "Images(*.bmp,*.jpg,*.jpeg,*.png,*.tiff)|*.bmp;*.jpg;*.jpeg;*.png;*.tiff");
            }
        }
        public ICommand OpenOutputPathCommand
        {
            get
            {
                return new BrowseFolderCommand(OpenOutputFolder);
            }
        }

        /// <summary>
        /// No file filter is given here, unlike the image and new-template commands, and the picked
        /// path is stored as it is.
        /// </summary>
        public ICommand OpenReportTemplateCommand
        {
            get
            {
                return new OpenFileCommand(OpenReportTemplate);
            }
        }

        public ICommand NewReportTemplateCommand
        {
            get
            {
                return new OpenFileCommand(NewReportTemplate, "Report Template(*.trdp)|*.trdp");
            }
        }

        public ICommand LaunchDesignerCommand
        {
            get
            {
                return new RelayCommand(LaunchDesigner);
            }
        }
        public ICommand SaveCommand { get; }
        /// <summary>
        /// Cancel discards every unsaved edit by replacing the clone, and closes the view with a
        /// false result.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(Reset);
            }
        }

        /// <summary>
        /// Built once and cached, so the activation dialog options are fixed at first use. A
        /// successful activation runs ActivationCallback.
        /// </summary>
        public ICommand OpenActivationWindowCommand
        {
            get
            {
                if (_activationWindowCommand == null)
                {
                    _activationWindowCommand = _container.Resolve<ChildWindowCommand>(new Telvevan.Core.NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "ActivationView",
                        Size = new Size(600, 360),
                        Title = FSConnect.Localization.Resources.Title_ChildWindow_Activation_Wizard,
                        OpenModal = true,
                        CanClose = true,
                        Callback = ActivationCallback
                    }));
                }
                return _activationWindowCommand;
            }
        }
        /// <summary>
        /// After a successful activation the view resets, which drops unsaved edits and closes the
        /// view.
        /// </summary>
        private void ActivationCallback(ChildWindowResult obj)
        {
            if (obj.Result == true)
            {
                Reset();
            }
        }
        /// <summary>
        /// Saves and restarts only when the chosen language differs from the running one. The
        /// restart is requested after SaveChangesCore finishes, whatever its outcome, and then the
        /// current application shuts down.
        /// </summary>
        private async void RestartOnLanguageChanged()
        {
            if (DisplayLanguageChanged)
            {
                await SaveChangesCore();
                System.Windows.Forms.Application.Restart();
                Application.Current.Shutdown();
            }
        }

        public string EulaUrl
        {
            get
            {
                return GetEulaUrl();
            }
        }

        /// <summary>
        /// Builds the EULA page address on the service endpoint, preferring the resource culture
        /// and falling back to the current culture. Only the exact name zh-CHS selects the Chinese
        /// page. For example, en-US or zh-CN gives endpoint + /eula/eula_en.html.
        /// </summary>
        private string GetEulaUrl()
        {
            var endpoint = _serviceManager.GetServiceEndpoint();
            var lang = (FSConnect.Localization.Resources.Culture?.Name ?? CultureInfo.CurrentCulture?.Name);
            switch (lang)
            {
                case @"zh-CHS":
                    {
                        return endpoint + "/eula/eula_cn.html";
                    }
                default:
                    {
                        return endpoint + "/eula/eula_en.html";
                    }
            }
        }

        /// <summary>
        /// Built once, like the activation command. It opens a modal web view with no callback.
        /// </summary>
        public ICommand OpenEulaWindowCommand
        {
            get
            {
                if (_eulaWindowCommand == null)
                {
                    _eulaWindowCommand = _container.Resolve<ChildWindowCommand>(
                    new Telvevan.Core.NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "WebView",
                        Size = new Size(600, 500),
                        Title = FSConnect.Localization.Resources.Activation_EULA_Title,
                        OpenModal = true,
                        CanClose = true
                    }));
                }
                return _eulaWindowCommand;
            }
        }

        /// <summary>
        /// File and folder pickers report through these callbacks. Any result other than true,
        /// including a cancelled dialog, leaves the setting unchanged.
        /// </summary>
        private void OpenOutputFolder(bool? result, string fileName)
        {
            if (result == true)
            {
                this.AutoExportOutput = fileName;
            }
        }
        /// <summary>
        /// The signature image is copied into the configuration folder under the fixed name
        /// img_signature, with no extension. Each new pick therefore overwrites the previous copy,
        /// and the setting points at the copy, not the original file.
        /// </summary>
        private void OpenImageSignature(bool? result, string fileName)
        {
            if (result == true)
            {
                this.ImageSignature = CopyFileToWorkspace(fileName, "img_signature");
                this.OnPropertyChanged("ImageSignature");
            }
        }

        private void OpenInstitutionImagePath(bool? result, string fileName)
        {
            if (result == true)
            {
                this.InstitutionImagePath = CopyFileToWorkspace(fileName, "img_institution");
                this.OnPropertyChanged("InstitutionImagePath");
            }
        }

        /// <summary>
        /// Unlike the image callbacks, this stores the chosen template path as picked, without
        /// copying the file into the workspace.
        /// </summary>
        private void OpenReportTemplate(bool? result, string fileName)
        {
            if (result == true)
            {
                this.ReportTemplate = fileName;
            }
        }

        /// <summary>
        /// Copies the picked template into the template folder, then opens a dialog for its
        /// details; the dialog's result goes to NewReportTemplateCallback. The audit entry names
        /// the copied file and is written whatever the dialog result.
        /// </summary>
        private void NewReportTemplate(bool? result, string fileName)
        {
            if (result == true)
            {
                fileName = CopyReportTemplate(fileName);
                this.OpenChildWindow(
                    "NewReportTemplateView",
                    FSConnect.Localization.Resources.Title_ChildWindow_Add_ReportTemplate,
                    340, 300,
                    NewReportTemplateCallback,
                    new ReportTemplateModel() { File = fileName });
                Task.Run(async () =>
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "报告模板",
                        Operate = "导入了一份报告模板,模板文件名:" + fileName,
                        Result = "成功"
                    });
                });
            }
        }
        //导入模板、图片等 复制到本地工作目录
        private string CopyFileToWorkspace(string srcFile, string fileNameWithoutExten)
        {
            var fileName = _clientWorkSpace.ConfigRoot.FullName;
            var destFile = Path.Combine(fileName, fileNameWithoutExten);
            // File.Copy throws when copying a file onto itself, so picking the file already in
            // place just returns its path. The comparison ignores case, as Windows paths do.
            if (!String.Equals(srcFile, destFile, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(srcFile, destFile, true);
            }
            return destFile;
        }
        /// <summary>
        /// Returns the path of the copy in the template folder. If the name is already taken there,
        /// an underscore and a twelve-digit yyMMddHHmmss stamp of the current local time go before
        /// the extension. For example, liver.trdp becomes liver_ plus the stamp plus .trdp, and the
        /// existing file is kept.
        /// </summary>
        private string CopyReportTemplate(string fileName)
        {
            FileInfo srcFileInfo = new FileInfo(fileName);
            //导入模板 复制到本地工作目录
            var rootPath = _clientWorkSpace.TemplateRoot.FullName;
            var destFileName = Path.Combine(rootPath, Path.GetFileName(fileName));

            //如果重名的文件已经存在。就追加时间戳
            if (File.Exists(destFileName))
            {
                var destFileNamePostfix = string.Format("{0}_{1:yyMMddHHmmss}{2}", Path.GetFileNameWithoutExtension(fileName), DateTime.Now, Path.GetExtension(fileName));
                destFileName = Path.Combine(rootPath, destFileNamePostfix);
            }
            FileInfo destFileInfo = new FileInfo(destFileName);
            if (!String.Equals(srcFileInfo.FullName, destFileInfo.FullName, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(fileName, destFileName, true);
            }
            return destFileName;
        }
        /// <summary>
        /// Registers a template confirmed in the dialog; nothing happens unless the result is true
        /// and the payload is a ReportTemplateModel. The template is added to the manager and to
        /// the full list, then to exactly one picker, chosen by license model and usage flags. The
        /// first matching flag wins, and the template becomes the selected file.
        /// </summary>
        private void NewReportTemplateCallback(ChildWindowResult obj)
        {
            ReportTemplateModel temp;
            if (obj.Result == true && (temp = obj.Payload as ReportTemplateModel) != null)
            {

                temp.SelectionName = temp.DisplayName;

                string source = "";
                // The source key uses exact equality. A template whose Usage is only Spleen or
                // only LiverModel goes under ReportTemplatesSource, one with only Score goes under
                // ScoreReportTemplate, and any combined or missing usage passes an empty source.
                if (temp.Usage == Usage.Spleen || temp.Usage == Usage.LiverModel)
                {
                    source = SettingViewModel.ReportTemplatesSourceConfigKey;
                }
                else if (temp.Usage == Usage.Score)
                {
                    source = nameof(ScoreReportTemplate);
                }

                this._reportTemplateManager.Add(temp, source);

                ReportTemplates?.Insert(0, temp);
                // The whole ReportTemplates collection, with the new item first, is written into
                // the clone under the ReportTemplatesSource key, so it is saved with the other
                // settings.
                this.SetValue<IList<ReportTemplateModel>>(ReportTemplatesSourceConfigKey, ReportTemplates);
                // Public-welfare templates go only to the liver or score lists and set the
                // public-welfare file keys. A public-welfare template with only the Spleen flag is
                // added to ReportTemplates but to no picker.
                if (temp.LicenseModel == LicenseModeEnum.PublicWelfare)
                {
                    if (temp.Usage?.HasFlag(Usage.LiverModel) == true)
                    {
                        ReportTemplatesLiver?.Insert(0, temp);
                        PublicWelfareReportTemplate = temp.File;
                        return;
                    }
                    if (temp.Usage?.HasFlag(Usage.Score) == true)
                    {
                        ScoreReportTemplates?.Insert(0, temp);
                        ScorePublicWelfareReportTemplate = temp.File;
                        return;
                    }
                }
                else
                {
                    // For other templates the order Spleen, LiverModel, Score decides. For
                    // example, a template flagged Spleen and LiverModel goes only to the spleen
                    // list and sets ReportTemplateSpleen.
                    if (temp.Usage?.HasFlag(Usage.Spleen) == true)
                    {
                        ReportTemplatesSpleen?.Insert(0, temp);
                        ReportTemplateSpleen = temp.File;
                        return;
                    }
                    if (temp.Usage?.HasFlag(Usage.LiverModel) == true)
                    {
                        // A new-indication liver template becomes NewIndicationReport, and any
                        // other liver template becomes ReportTemplate. Either way it is also made
                        // the current TemplateReport, which SaveCheckSetting later stores under
                        // whichever key the indication flags choose.
                        if (temp.ReportOtherType == ReportOtherType.NewIndication)
                        {
                            this.NewIndicationReport = temp.File;
                        }
                        else
                        {
                            this.ReportTemplate = temp.File;
                        }
                        ReportTemplatesLiver?.Insert(0, temp);
                        this.TemplateReport = temp.File;
                        this.RaisePropertyChanged("TemplateReport");
                        return;
                    }
                    if (temp.Usage?.HasFlag(Usage.Score) == true)
                    {
                        ScoreReportTemplates?.Insert(0, temp);
                        ScoreReportTemplate = temp.File;
                    }
                }
            }

        }

        /// <summary>
        /// All setting reads go to the clone, so the view shows edits that are not yet saved.
        /// </summary>
        private T GetValue<T>(string key)
        {
            return _copy.GetValue<T>(key);
        }

        /// <summary>
        /// 标记变动项
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="caller"></param>
        private void SetServerValue<T>(string key, T value, [CallerMemberName] string caller = "")
        {
            // Marks the calling property as changed without writing anything to the clone; key and
            // value are not used here. The property's own field holds the value until
            // SaveServerChange sends it.
            if (_dirtyCheck.TryGetValue(caller, out bool old))
            {
                _dirtyCheck[caller] = true;
            }
            else
            {
                _dirtyCheck.Add(caller, true);
            }
        }

        /// <summary>
        /// Writes the value into the clone and marks the calling property dirty. For keys listed in
        /// the switch, it also queues an audit entry at once on a background task, so an entry is
        /// written for each change even if the edits are later cancelled. The caller argument must
        /// be the property name that SaveServerChange checks with IsDirty.
        /// </summary>
        private void SetValue<T>(string key, T value, [CallerMemberName] string caller = "")
        {
            _copy.SetValue(key, value);
            if (_dirtyCheck.TryGetValue(caller, out bool old))
            {
                _dirtyCheck[caller] = true;
            }
            else
            {
                _dirtyCheck.Add(caller, true);
            }
            Task.Run(async () =>
            {
                var audit = new AuditLog()
                {
                    Place = "功能设置",
                    Result = "成功"
                };
                // Keys without a case leave Operate empty and produce no audit entry. The report
                // template keys also move the entry to the report template place.
                switch (key)
                {
                    case "ReportTemplate":
                        audit.Place = "报告模板设置";
                        audit.Operate = $"更改报告模板(FS超声引导),更改模板为:{value}";
                        break;
                    case "ReportTemplateSpleen":
                        audit.Place = "报告模板设置";
                        audit.Operate = $"更改报告模板(脾脏检查),更改模板为:{value}";
                        break;
                    case "PersonNameStyle":
                        audit.Place = "报告模板设置";
                        audit.Operate = $"更改人名格式,更改为:{value}";
                        break;
                    case "ShowSignature":
                        audit.Place = "报告模板设置";
                        audit.Operate = $"更改显示审核医生签名状态,更改状态为:{value}";
                        break;
                    case "UseImageSignature":
                        audit.Place = "报告模板设置";
                        audit.Operate = $"更改使用图片签名状态,更改状态为:{value}";
                        break;
                    case "ReportSignature":
                        audit.Place = "报告模板设置";
                        audit.Operate = $"更改报告签名,更改为:{value}";
                        break;
                    case "Plugin.IsEnableIndicationReport":
                        audit.Place = "报告模板设置";
                        audit.Operate = $"更改开启根据适应症调整模板状态,更改状态为:{value}";
                        break;
                    case "Plugin.AutoPrint.Enabled":
                        audit.Operate = $"更改开启自动打印功能状态,更改状态为:{value}";
                        break;
                    case "Plugin.AutoExport.OptionsExamUpdated":
                        audit.Operate = $"更改检查报告被更新状态,更改状态为:{value}";
                        break;
                    case "Plugin.AutoExport.OptionsExamAssigned":
                        audit.Operate = $"更改检查报告被绑定到病人状态,更改状态为:{value}";
                        break;
                    case "Plugin.AutoExport.OptionsReportPublished":
                        audit.Operate = $"更改检查报告发布后状态,更改状态为:{value}";
                        break;
                    case "ReportPublishFormat":
                        audit.Operate = $"更改报告发布格式,更改格式为:{value}";
                        break;
                    case "EnableWorklistFastCreation":
                        audit.Operate = $"更改启用快速创建预约状态,更改状态为:{value}";
                        break;
                    case "EnableNewAppointment":
                        audit.Operate = $"更改新建预约功能状态,更改状态为:{value}";
                        break;
                    case "IncludePhysicianCommentInQRCode":
                        audit.Operate = $"更改在报告二维码中包含医师意见状态,更改状态为:{value}";
                        break;
                    case "Plugin.AutoPublish":
                        audit.Operate = $"更改开启自动发布报告状态,更改状态为:{value}";
                        break;
                    case "EnableSearchHIS":
                        audit.Operate = $"更改启用从HIS查找状态,更改状态为:{value}";
                        break;
                    case "EnableCalling":
                        audit.Operate = $"更改启用叫号状态,更改状态为:{value}";
                        break;
                    case "EnableClientCalling":
                        audit.Operate = $"更改使用本客户端叫号状态,更改状态为:{value}";
                        break;
                    case "EnableAutoCreatComment":
                        audit.Operate = $"更改自动生成医生建议状态,更改状态为:{value}";
                        break;
                    case "EnableEDC":
                        audit.Place = "EDC设置";
                        audit.Operate = $"更改启用Telvevan EDC状态,更改状态为:{value}";
                        break;
                    case "DisplayLanguage":
                        audit.Place = "通用设置";
                        audit.Operate = $"更改显示语言设置,更改为:{value}";
                        break;
                    case "BarCodeScannerPortName":
                        audit.Place = "通用设置";
                        audit.Operate = $"更改扫码设备设置,更改为:{value}";
                        break;
                    case "EnableUSView":
                        audit.Place = "通用设置";
                        audit.Operate = $"更改开启超声定位状态,更改状态为:{value}";
                        break;
                    case "EnableScores":
                        audit.Place = "通用设置";
                        audit.Operate = $"开启FAST评分状态,更改状态为:{value}";
                        break;
                }

                if (!string.IsNullOrEmpty(audit.Operate))
                {
                    await _userManager.CreateAuditLog(audit);
                }
            });
        }

        /// <summary>
        /// Replaces the clone with a fresh one from the live configuration and closes the view with
        /// a false result. Values held only in fields, such as BackupPath, are not reset.
        /// </summary>
        private void Reset()
        {
            _copy = _configuration.Clone();
            ViewContainer?.Close(false);
        }

        /// <summary>
        /// Save is unavailable while SelectedIndex is 2 and available for any other index.
        /// </summary>
        private bool OnSaveCanExecute()
        {
            return this.SelectedIndex != 2;
        }

        /// <summary>
        /// 检查是否有改动
        /// </summary>
        /// <param name="property">属性名称</param>
        /// <returns></returns>
        private bool IsDirty(string property)
        {
            // Only the presence of the key counts. LoadServerSetting and a successful save clear
            // the map.
            return this._dirtyCheck.ContainsKey(property);
        }

        /// <summary>
        /// An async void wrapper, so the save command can start SaveChangesCore without awaiting
        /// it.
        /// </summary>
        private async void SaveChanges()
        {
            await SaveChangesCore();
        }

        /// <summary>
        /// Saves in a fixed order: view selections into the clone, the clone into the live
        /// configuration on disk, then the dirty server settings. The local save is not undone when
        /// the server step fails; the view then stays open and shows the error.
        /// </summary>
        private async Task SaveChangesCore()
        {
            // Refuses to save when any auto-export format is on but no output folder is set. For
            // example, EnableAutoExportJson true with an empty AutoExportOutput shows the message
            // and saves nothing.
            if (string.IsNullOrEmpty(AutoExportOutput)
                && (EnableAutoExportImage || EnableAutoExportJson || EnableAutoExportXml))
            {
                _messageService.ShowMessage(Telvevan.FSConnect.Localization.Resources.Message_AutoExportOutputEmpty, 2000, 80);
                return;
            }

            // Must run before ApplyChanges, because this is the step that copies TemplateReport,
            // ReportTemplateScore and the visibility choices into the clone.
            SaveCheckSetting();
            // TargetDevices is written after SaveCheckSetting and before ApplyChanges, so the
            // joined names are part of the saved clone.
            if (SelectedTargerName?.Any() == true)
            {
                TargetDevices = string.Join(",", SelectedTargerName);
            }
            _configuration.ApplyChanges(_copy);
            _configuration.Save();
            _copy.IsDirty = false;
            // Activation info is requested again after saving; the result is discarded here.
            await _serviceManager.GetActivationInfoAsync();

            var result = await SaveServerChange();

            // Only a successful server step clears the dirty map and closes the view with true. On
            // failure the returned text is shown and the edits stay marked, so the next save sends
            // them again.
            if (result.Item1)
            {
                this._dirtyCheck.Clear();
                ViewContainer?.Close(true);
            }
            else
            {
                _messageService.ShowMessage(result.Item2, 2000, 80);
            }

            // The save notice appears after every run that reaches this point, including one where
            // the server step failed.
            _messageService.ShowMessage(savePrompt, 2000, 100);
        }

        /// <summary>
        /// 用于各个页面设置保存按钮功能使用
        /// </summary>
        /// <param name="field">传入参数的key</param>
        /// <returns></returns>
        private async Task<Tuple<bool, string>> SaveServerChange(string field = null)
        {
            // Collects the dirty server-side settings into one ExpandoObject, used as a key-value
            // map, and sends them with a single Set call under the Desktop name. Settings kept
            // only locally are audited but not sent. Returns true with null, or false with a
            // message.
            try
            {
                IDictionary<string, object> changes = new ExpandoObject();
                bool dirty = false;
                bool restartRequired = false;

                // A backup without a path is rejected before anything is sent or logged.
                if (IsEnableBackup)
                {
                    if (string.IsNullOrEmpty(BackupPath))
                    {
                        return Tuple.Create(false, "额外备份路径未填写，请填写备份路径");
                    }
                }
                // Backup is started or stopped on every save, whether or not the flag changed.
                if (IsEnableBackup)
                {
                    _log.Info("开始自动迁移备份检查文件");
                    await _backupFileService.BeginBackUp();
                }
                else
                {
                    _log.Info("关闭自动迁移备份检查文件");
                    await _backupFileService.EndBackUp();
                }

                // Each block below follows one pattern: when the property's name is in
                // _dirtyCheck, its current value is added to changes under the server key and
                // dirty is set, usually followed by an awaited audit entry. The audit calls run
                // one at a time, so a failure in any of them ends the method with false before the
                // Set call.
                if (IsDirty(nameof(EnableExamLazyLoad)))
                {
                    changes["ServerOtherSetting.EnableExamLazyLoad"] = EnableExamLazyLoad;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "功能设置",
                        Operate = $"更改启用检查报告多页加载,更改状态为:{EnableExamLazyLoad}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(IsAnonymous)))
                {
                    changes["IsAnonymous"] = IsAnonymous;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "功能设置",
                        Operate = $"更改启用匿名状态,更改状态为:{IsAnonymous}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(QRCodeVersion)))
                {
                    changes["Reporting.Standard.QRCodeVersion"] = QRCodeVersion;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "报告模板设置",
                        Operate = "更改QRCode版本,更改为:" + QRCodeVersion,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(ScoreQRCodeVersion)))
                {
                    changes["Reporting.Standard.ScoreQRCodeVersion"] = ScoreQRCodeVersion;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "报告模板设置",
                        Operate = "更改QRCode版本,更改为:" + ScoreQRCodeVersion,
                        Result = "成功"
                    });
                }
                // Settings saved only in the local configuration, like this one, are audited here
                // but not added to changes.
                if (IsDirty(nameof(AutoLogoutMinutes)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = "更改无操作自动退出登录时间,更改为:" + AutoLogoutMinutes + "分钟",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(DeleteChannelLogDay)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = "更改自动清除通道信息和日志记录间隔,更改为:" + DeleteChannelLogDay + "天",
                        Result = "成功"
                    });
                }
                // The device-binding entry needs both a change mark and a value different from the
                // snapshot taken at load. TargetDevices is rewritten on every save that has a
                // selection, so this comparison is what filters out unchanged lists. For example,
                // changing "A,B" to "B" and back to "A,B" writes no entry.
                if (IsDirty(nameof(TargetDevices)) && InitTargetDevices != TargetDevices)
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = "更改客户端设备绑定,更改为:" + TargetDevices,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(IsEnableBackup)))
                {
                    changes["ExamMonitor.IsEnableBackup"] = IsEnableBackup;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = $"更改开启额外备份状态,更改状态为:{IsEnableBackup}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(EnableLoginCheckInstitution)))
                {
                    changes["EnableLoginCheckInstitution"] = EnableLoginCheckInstitution;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = $"更改开启登录选择机构状态,更改状态为:{EnableLoginCheckInstitution}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(RetentionInDays)))
                {
                    changes["ChannelMessage.RetentionInDays"] = RetentionInDays;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = $"更改通道消息保存期限(日),更改为:{RetentionInDays}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(SaveRawMessageToDisk)))
                {
                    changes["ChannelMessage.SaveRawMessageToDisk"] = SaveRawMessageToDisk;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = $"更改保存原始消息到硬盘状态，更改状态为:{SaveRawMessageToDisk}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(RetentionCheckIntervalMinutes)))
                {
                    changes["ChannelMessage.RetentionCheckIntervalMinutes"] = RetentionCheckIntervalMinutes;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = $"更改通道消息清理任务运行间隔(分钟),更改为:{RetentionCheckIntervalMinutes}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(IndicationsPiePercentage)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = "更改适应症百分比,更改为:" + IndicationsPiePercentage + "%",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(DeptPiePercentage)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = "更改科室显示百分比,更改为:" + DeptPiePercentage + "%",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(BackupPath)))
                {
                    changes["ExamMonitor.BackupPath"] = BackupPath;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = "更改额外备份路径,更改路径为:" + BackupPath,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(BackupPathDay)))
                {
                    changes["ExamMonitor.BackupDay"] = BackupPathDay;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = $"更改额外备份天数,更改天数为:{BackupPathDay}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(HDDSpacePercentage)))
                {
                    changes["ExamMonitor.HDDSpacePercentage"] = HDDSpacePercentage;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "通用设置",
                        Operate = $"更改额外备份-数据盘空间百分比,更改为:{HDDSpacePercentage}%",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(MaxAttempts)))
                {
                    changes["Connectivity.MaxAttempts"] = MaxAttempts;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "错误重试设置",
                        Operate = $"更改最大错误重试次数,更改次数为:{MaxAttempts}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(ErrorRetryInterval)))
                {
                    changes["Connectivity.ErrorRetryInterval"] = ErrorRetryInterval;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "错误重试设置",
                        Operate = $"更改错误间隔(秒),更改为:{ErrorRetryInterval}",
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(EDCUrl)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "EDC设置",
                        Operate = "更改EDC服务器地址,更改内容为:" + EDCUrl,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(CallingContent)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "功能设置",
                        Operate = "更改叫号内容,更改为:" + CallingContent,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(CallingLocation)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "功能设置",
                        Operate = "更改叫号地点,更改为:" + CallingLocation,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(ReportTitle)))
                {
                    changes["Reporting.Standard.Title"] = ReportTitle;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "报告模板设置",
                        Operate = "更改报告抬头,更改为:" + ReportTitle,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(BatchExamFileName)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "报告模板设置",
                        Operate = "更改批量导出文件名格式,更改为:" + BatchExamFileName,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(Institution)))
                {
                    changes["Reporting.Standard.InstitutionName"] = Institution;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "机构信息设置",
                        Operate = "更改机构名称,更改为:" + Institution,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(InstitutionId)))
                {
                    changes["Reporting.Standard.InstitutionId"] = InstitutionId;
                    dirty = true;
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "机构信息设置",
                        Operate = "更改机构唯一编码,更改为:" + InstitutionId,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(Physician)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "机构信息设置",
                        Operate = "更改医师姓名,更改为:" + Physician,
                        Result = "成功"
                    });
                }
                if (IsDirty(nameof(InstitutionImagePath)))
                {
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "机构信息设置",
                        Operate = "更改机构图标,新的图标地址为:" + InstitutionImagePath,
                        Result = "成功"
                    });
                }
                // From here on, settings are sent without audit entries.
                if (IsDirty(nameof(EnableESCloud)))
                {
                    changes["Plugin.ESCloud.Enabled"] = EnableESCloud;
                    dirty = true;
                }
                if (IsDirty(nameof(UploadFibxFilePath)))
                {
                    changes["UploadFibxFilePath"] = UploadFibxFilePath;
                    dirty = true;
                }
                if (IsDirty(nameof(EnableBindExamPatient)))
                {
                    changes["Plugin.BindExamPatient.Enabled"] = EnableBindExamPatient;
                    dirty = true;
                }
                if (IsDirty(nameof(EnableAutoFTP)))
                {
                    changes["Plugin.FTPUpload.Enabled"] = EnableAutoFTP;
                    dirty = true;
                }
                if (IsDirty(nameof(IsAutoPublish)))
                {
                    changes["Plugin.AutoPublish"] = IsAutoPublish;
                    dirty = true;
                }
                if (IsDirty(nameof(ReportInfos)))
                {
                    changes["ReportInfos"] = ReportInfos;
                    dirty = true;
                }
                if (IsDirty(nameof(DPI)))
                {
                    changes["DPI"] = DPI;
                    dirty = true;
                }
                if (IsDirty(nameof(QRCodeUrl)))
                {
                    changes["QRCodeUrl"] = QRCodeUrl;
                    dirty = true;
                }

                if (IsDirty(nameof(DefaultCheckDoctor)))
                {
                    changes["DefaultCheckDoctor"] = DefaultCheckDoctor;
                    dirty = true;
                }
                if (IsDirty(nameof(DefaultApplyDoctor)))
                {
                    changes["DefaultApplyDoctor"] = DefaultApplyDoctor;
                    dirty = true;
                }
                if (IsDirty(nameof(IsEnableSupplementDate)))
                {
                    changes["IsEnableSupplementDate"] = IsEnableSupplementDate;
                    dirty = true;
                }
                if (IsDirty(nameof(EnableQRCodeLogin)))
                {
                    changes["EnableQRCodeLogin"] = EnableQRCodeLogin;
                    dirty = true;
                }
                if (IsDirty(nameof(EnableQuickBOXWorklist)))
                {
                    changes["OtherSetting.EnableQuickBOXWorklist"] = EnableQuickBOXWorklist;
                    dirty = true;
                }
                if (IsDirty(nameof(EnableSametimePublishScoreReport)))
                {
                    changes["OtherSetting.EnableSametimePublishScoreReport"] = EnableSametimePublishScoreReport;
                    dirty = true;
                }
                if (IsDirty(nameof(EnabledScanQRCode)))
                {
                    changes["OtherSetting.EnabledScanQRCode"] = EnabledScanQRCode;
                    dirty = true;
                }
                // The server key is the property name itself.
                if (IsDirty(nameof(IsEnableNewIndicationValue)))
                {
                    changes[nameof(IsEnableNewIndicationValue)] = IsEnableNewIndicationValue;
                    dirty = true;
                }
                if (IsDirty(nameof(ReportTitleFontSize)))
                {
                    changes["ReportTitleFontSize"] = ReportTitleFontSize;
                    dirty = true;
                }
                if (IsDirty(nameof(ReportInstitutionFontSize)))
                {
                    changes["ReportInstitutionFontSize"] = ReportInstitutionFontSize;
                    dirty = true;
                }
                if (IsDirty(nameof(ScoreReportInstitutionFontSize)))
                {
                    changes["ScoreReportInstitutionFontSize"] = ScoreReportInstitutionFontSize;
                    dirty = true;
                }
                if (IsDirty(nameof(ScoreReportTitleFontSize)))
                {
                    changes["ScoreReportTitleFontSize"] = ScoreReportTitleFontSize;
                    dirty = true;
                }
                // Switching client calling asks for a restart on the UI thread, once the server
                // write below has run.
                if (IsDirty(nameof(EnableClientCalling)))
                {
                    changes["EnableClientCalling"] = EnableClientCalling;
                    dirty = true;
                    restartRequired = true;
                }
                // When nothing server-side is dirty, no Set call is made, so a save with only
                // local changes makes no server write.
                if (dirty)
                {
                    await _configService.Set(nameof(Desktop), changes);
                }
                if (restartRequired)
                {
                    this.ExecuteOnUIThread(() =>
                    {
                        if (CustomMessageBox.Show("此操作需要重启客户端程序。确认是否重启？", FSConnect.Localization.Resources.UserConfirm, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            System.Windows.Forms.Application.Restart();
                            Application.Current.Shutdown();
                        }
                    });
                }

                // Success also covers the case where nothing was sent.
                return Tuple.Create(true, (string)null);
            }
            catch (Exception ex)
            {
                // Any exception, whether from the backup service, an audit call or the Set call,
                // becomes a false result carrying the full exception text, which SaveChangesCore
                // shows to the user.
                return Tuple.Create(false, ex.ToString());
            }
        }

        /// <summary>
        /// Starts the report designer maximized, unless a process with that name is found; then a
        /// message is shown instead.
        /// </summary>
        private void LaunchDesigner()
        {
            if (Process.GetProcessesByName("Telerik.ReportDesigner.exe").Length > 0)
            {
                _messageService.ShowMessage(Telvevan.FSConnect.Localization.Resources.Message_DesignerIsRunning, 2000, 80);
            }
            else
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "Telerik.ReportDesigner.exe",
                    WindowStyle = ProcessWindowStyle.Maximized,
                });
            }
        }

        /// <summary>
        /// Tries three sources in turn and takes the first non-empty one: the ClickOnce version,
        /// the version recorded for the installed application under its display name, and finally
        /// the executing assembly's version. Each result is prefixed with Version.
        /// </summary>
        private string GetDeploymentVersion()
        {
            string version = VersionHelper.GetClickOnceAppVersion();
            if (!string.IsNullOrEmpty(version))
            {
                return "Version " + version;
            }

            version = VersionHelper.GetInstalledAppVersion("VelmeTec CONNECT 数据管理软件");
            if (!string.IsNullOrEmpty(version))
            {
                return "Version " + version;
            }

            return string.Format("Version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// Reads the version from the assembly identity in the .manifest file next to the executing
        /// assembly, using the asm.v1 XML namespace. A missing file skips the read, and a missing
        /// element or attribute or an unparsable version is swallowed by the empty catch. In every
        /// such case the assembly's own version is returned.
        /// </summary>
        private static Version GetClientVersion()
        {
            try
            {
                string myPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string manifestPath = myPath + ".manifest";
                if (File.Exists(manifestPath))
                {
                    System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Load(manifestPath);

                    string asm = "urn:schemas-microsoft-com:asm.v1";
                    return new Version(doc.Element(System.Xml.Linq.XName.Get("assembly", asm)).
                    Element(System.Xml.Linq.XName.Get("assemblyIdentity", asm)).
                    Attribute("version").Value);
                }
            }
            catch
            {
            }
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }
    }

}
