/*
 * Drives the license activation screen. A license arrives either as text read from a .lic file or
 * as raw text fetched from an online activation endpoint with an access code, and is passed to the
 * service manager's ApplyLicense. The resulting ActivationInfo drives the activated flag, the
 * licensed message and the error text shown to the user. After a successful activation an audit
 * entry is written, a JSON payload carried in the license Version may update configuration values,
 * and the application restart is queued on the UI thread. When opened with the payload string
 * QueryActivationInfoOnOpen, the screen first loads the current activation state on a background
 * thread.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using static Telvevan.FSConnect.Localization.Resources;
using Garvoza.FSConnect.LogManagementModule.Interface;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class ActivationViewModel : ViewModelBase
    {
        private IViewContainer _childWindow;
        private string _licenseText;
        private string _licenseCode;
        private string _errorMessage;
        private ActivationInfo _activationInfo;
        private bool _showLicenseMention;

        /// <summary>
        /// Open-file dialog filter used by OpenLicenseFileCommand, so only .lic files are offered.
        /// </summary>
        const string licenseFileFilter = "License File (*.lic)|*.lic";
        /// <summary>
        /// Command parameter values the view sends to ApplyLicenseCommand; ApplyLicenseAsync and
        /// CanApplyLicense compare against them to pick the access-code path or the license-file
        /// path, and any other value applies nothing.
        /// </summary>
        const string licenseType_Code = "Code";
        const string licenseType_File = "File";

        /// <summary>
        /// Read once from the configuration key OnlineActivationUrl in the constructor;
        /// GetLicenseByCode posts access codes to it.
        /// </summary>
        private readonly string _onlineActivationUrl;
        private readonly ILogManagementService _logManagementService;
        private Client.IConfigurationService _configService;
        private Telvevan.FibroViewLite.ExpertInstitution.Client.IInstitutionService _institutionService;
        private Telvevan.FibroViewLite.Client.IUserManager _userManager;

        /// <summary>
        /// Resolves every collaborator from the scope up front; because the activation URL is read
        /// here, a later change to that setting is not seen by this instance.
        /// </summary>
        public ActivationViewModel(IServiceContainer scope)
            : base(scope)
        {
            _serviceManager = scope.Resolve<IServiceManager>();
            _configService = scope.Resolve<Telvevan.FibroViewLite.Client.IConfigurationService>();
            _institutionService = scope.Resolve<Telvevan.FibroViewLite.ExpertInstitution.Client.IInstitutionService>();
            _userManager = scope.Resolve<Telvevan.FibroViewLite.Client.IUserManager>();
            _onlineActivationUrl = _configuration.GetStringValue("OnlineActivationUrl");
            _logManagementService = scope.Resolve<ILogManagementService>();
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // Only a payload whose ToString is exactly QueryActivationInfoOnOpen triggers the
            // lookup; a null container or payload skips it.
            if(this.ViewContainer?.Payload?.ToString()== "QueryActivationInfoOnOpen")
            {
                // The query runs off the UI thread; QueryActivationInfo sets ShowLicenseMention
                // and then ActivationInfo, whose setter raises the notifications for the derived
                // properties.
                this.ExecuteOnBackgroundThread(() => {
                    QueryActivationInfo();
                });
            }
        }
        /// <summary>
        /// Request body for the online activation POST, serialized as JSON with a single AccessCode
        /// property.
        /// </summary>
        private class ActivateRequest
        {
            public string AccessCode { get; set; }
        }

        /// <summary>
        /// Response body of a successful activation call; GetLicenseByCode reads only Raw, the
        /// license text that is then handed to ApplyLicense.
        /// </summary>
        private class ActivateResponse
        {
            public string Raw { get; set; }
            public string Message { get; set; }
        }
        /// <summary>
        /// Expression-bodied properties, so each read builds a new command instance;
        /// ApplyLicenseCommand's parameter is the licenseType_Code or licenseType_File string.
        /// </summary>
        public ICommand OpenLicenseFileCommand => new OpenFileCommand(OpenLicenseFile, licenseFileFilter);
        public ICommand ApplyLicenseCommand => new RelayCommand<string>(ApplyLicenseAsync, CanApplyLicense);
        public ICommand StartUseAppCommand => new RelayCommand(StartApp);

        /// <summary>
        /// False while no activation info has been loaded, so LicenseMention shows the not-licensed
        /// text until a query or an apply returns.
        /// </summary>
        public bool AppIsActivated => ActivationInfo?.IsActivated ?? false;
        public string ServiceEndpoint => _serviceManager?.GetServiceEndpoint();
        public string LicenseMention => AppIsActivated ? Telvevan.FSConnect.Localization.Resources.Activation_Message_Licensed : Telvevan.FSConnect.Localization.Resources.Activation_Message_NotLicensed;

        /// <summary>
        /// 许可文本内容
        /// </summary>
        public string LicenseText
        {
            get
            {
                return _licenseText;
            }
            set
            {
                if (_licenseText != value)
                {
                    _licenseText = value;
                    this.OnPropertyChanged("LicenseText");
                }
            }
        }

        /// <summary>
        /// 许可代码
        /// </summary>
        public string LicenseCode
        {
            get
            {
                return _licenseCode;
            }
            set
            {
                if (_licenseCode != value)
                {
                    _licenseCode = value;
                    this.OnPropertyChanged("LicenseCode");
                }
            }
        }

        /// <summary>
        /// 应用授权错误消息
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    this.OnPropertyChanged("ErrorMessage");
                }
            }
        }

        /// <summary>
        /// 激活信息
        /// </summary>
        public ActivationInfo ActivationInfo
        {
            get
            {
                return _activationInfo;
            }
            set
            {
                // Reference comparison, so assigning a new ActivationInfo object always notifies.
                // AppIsActivated and LicenseMention are computed from this value, so they are
                // raised here too; otherwise their bound text would stay stale.
                if (_activationInfo != value)
                {
                    _activationInfo = value;
                    this.OnPropertyChanged("ActivationInfo");
                    this.OnPropertyChanged("AppIsActivated");
                    this.OnPropertyChanged("LicenseMention");
                }
            }
        }

        public string VersionString => GetDeploymentVersion();


        public bool ShowLicenseMention
        {
            get
            {
                return _showLicenseMention;
            }
            set
            {
                if (_showLicenseMention != value)
                {
                    _showLicenseMention = value;
                    this.OnPropertyChanged("ShowLicenseMention");
                }
            }
        }

        /// <summary>
        /// Runs the whole activation on a thread-pool task so the HTTP call, license application
        /// and restart delay do not block the UI. StartNew with an async lambda returns once the
        /// lambda reaches its first await, but IsBusy is cleared only by the finally inside the
        /// lambda, after every step has finished or failed. Exceptions not handled deeper end up as
        /// ErrorMessage.
        /// </summary>
        private void ApplyLicenseAsync(string arg)
        {
            this.IsBusy = true;
            System.Threading.Tasks.Task.Factory.StartNew(async () =>
            {
                try
                {
                    AuditLog log = new AuditLog()
                    {
                        Place = "关于设置",
                    };
                    // Code path: GetLicenseByCode returns null on any failure after setting
                    // ErrorMessage itself, which is why the null branch below can put that message
                    // into the log.
                    if (arg == licenseType_Code)
                    {
                        string lic = await GetLicenseByCode(this.LicenseCode);
                        if (lic != null)
                        {
                            this.ActivationInfo = await _serviceManager.ApplyLicense(lic);
                            this.ErrorMessage = ActivationInfo.Message;
                            // RestarAPP only queues the restart and returns, so execution
                            // continues into the audit log and payload handling below.
                            if (ActivationInfo?.IsActivated is true)
                            {
                                RestarAPP("VelmeTecApplication");
                                log.Operate =  "在线激活应用授权成功";
                                log.Result = "成功";
                            }
                            else
                            {
                                log.Operate = "在线激活应用授权失败,错误信息:"+ this.ErrorMessage;
                                log.Result = "失败";
                            }
                        }
                        else
                        {
                            log.Operate = "在线激活应用授权失败,错误信息:" + this.ErrorMessage;
                            log.Result = "失败";
                        }
                    }
                    else if (arg == licenseType_File)
                    {
                        // File path: the text loaded by OpenLicenseFile is applied as is, with no
                        // network call.
                        this.ActivationInfo = await _serviceManager.ApplyLicense(this.LicenseText);
                        this.ErrorMessage = ActivationInfo.Message;

                        if (ActivationInfo?.IsActivated is true)
                        {
                            RestarAPP("VelmeTecApplication");
                            log.Operate = "离线激活应用授权成功";
                            log.Result = "成功";
                        }
                        else
                        {
                            log.Operate = "离线激活应用授权失败,错误信息:" + this.ErrorMessage;
                            log.Result = "失败";
                        }
                    }
                    // Operate stays empty only when arg matched neither license type, and then no
                    // audit entry is written.
                    if (!string.IsNullOrEmpty(log.Operate))
                    {
                        await _userManager.CreateAuditLog(log);
                    }
                    //授权成功后 开启CDS 扫分功能
                    if (ActivationInfo?.IsActivated is true && !string.IsNullOrEmpty(ActivationInfo.License.Version) && ActivationInfo.License.Version.StartsWith("{"))
                    {
                        // Errors here are only logged, so a malformed payload does not overwrite
                        // the activation message already shown.
                        try
                        {
                            // Collects the reporting settings sent to the configuration service
                            // under Desktop; it stays empty when the payload carries
                            // InstitutionInfos.
                            System.Collections.Generic.IDictionary<string, object> changes = new System.Dynamic.ExpandoObject();
                            var payload = JsonConvert.DeserializeObject<LicensePayload>(ActivationInfo.License.Version);
                            if (payload != null)
                            {
                                //开启机构信息设置 因为之前既然需要独立授权 则该信息不允许再人为设置， 如果新授权机构信息为空，则沿用之前的机构信息
                                if (payload.InstitutionInfos == null)
                                {
                                    // An empty name or ID keeps the earlier local value, while the
                                    // changes entries below are written even when the values are
                                    // null or empty.
                                    if (!string.IsNullOrEmpty(payload.InstitutionName))
                                        _configuration.SetValue("Institution", payload.InstitutionName);
                                    if (!string.IsNullOrEmpty(payload.InstitutionId))
                                        _configuration.SetValue("InstitutionId", payload.InstitutionId);

                                    changes[$"Reporting.Standard.InstitutionName"] = payload.InstitutionName;
                                    changes[$"Reporting.Standard.LicInstitutionName"] = payload.InstitutionName;
                                    changes[$"Reporting.Standard.InstitutionId"] = payload.InstitutionId;
                                }
                                // The Can-prefixed key and the plain key both receive the same
                                // license value for each feature.
                                _configuration.SetValue("CanEnableScores", payload.EnableScores);
                                _configuration.SetValue("EnableScores", payload.EnableScores);
                                _configuration.SetValue("CanEnableUSView", payload.EnableUSView);
                                _configuration.SetValue("EnableUSView", payload.EnableUSView);
                                // Save, the settings push and the restart happen only if one of
                                // the SetValue calls marked the configuration dirty; they run on
                                // the UI thread at ApplicationIdle so pending UI work is processed
                                // first.
                                if (_configuration.IsDirty)
                                {
                                    this.ExecuteOnUIThread(() =>
                                    {
                                         _configuration.Save();
                                        _configService.Set("Desktop", changes);

                                        System.Windows.Forms.Application.Restart();
                                        System.Windows.Application.Current.Shutdown();
                                    }, DispatcherPriority.ApplicationIdle);
                                }
                            }
                                
                        }
                        catch(Exception ex) { _log.Error(ex); }
                    }
                }
                catch (Exception ex)
                {
                    // Failures from ApplyLicense or the audit log are shown through the bound
                    // error text rather than rethrown.
                    this.ErrorMessage = ex.Message;
                }
                finally
                {
                    this.IsBusy = false;
                }
            });
        }
        /// <summary>
        /// 重启应用程序
        /// </summary>
        public void RestarAPP(string appName)
        {
            try
            {
                // RebootService is started without awaiting its result; the fixed 2000 ms wait
                // below is the only time given to it before the restart is queued. The Wait blocks
                // the calling thread, which in ApplyLicenseAsync is the worker task, not the UI
                // thread.
                Task.Run(async () =>
                {
                    await _logManagementService.RebootService();
                });
                Task.Delay(2000).Wait();
                // Windows Forms Application.Restart launches a new process and WPF Shutdown ends
                // this one; ApplicationIdle priority lets queued UI work finish before that.
                this.ExecuteOnUIThread(() =>
                {
                    System.Windows.Forms.Application.Restart();
                    System.Windows.Application.Current.Shutdown();
                }, DispatcherPriority.ApplicationIdle);
            }
            catch(Exception ex) { _log.Error(ex);
            }
     
        }

        /// <summary>
        /// Reads the default value of the velmetec-box DefaultIcon key in HKEY_CLASSES_ROOT and
        /// returns null when the key is missing. The exeName argument is not used.
        /// </summary>
        public static string GetAppPath(string exeName)
        {
            string regAppName = "velmetec-box\\DefaultIcon";
            using (Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(regAppName))
            {
                return subkey?.GetValue(null) as string;
            }
        }
        /// <summary>
        /// Enables the apply button only when the chosen mode has input, with whitespace-only
        /// counted as empty: for example arg Code with LicenseCode "  " gives false. A null or
        /// unknown arg gives false.
        /// </summary>
        private bool CanApplyLicense(string arg)
        {
            if (arg == licenseType_Code)
            {
                return !string.IsNullOrWhiteSpace(this.LicenseCode);
            }
            else if (arg == licenseType_File)
            {
                return !string.IsNullOrWhiteSpace(this.LicenseText);
            }
            return false;
        }

        /// <summary>
        /// Returns the current activation state to the opener through Payload; Close(true) signals
        /// a confirmed result.
        /// </summary>
        private void StartApp()
        {
            this.ViewContainer.Payload = this.ActivationInfo;
            this.ViewContainer.Close(true);
        }

        /// <summary>
        /// Returns the license text from a successful response, otherwise null with ErrorMessage
        /// set. A 404 gives the invalid-code message, and any other status is formatted as number
        /// and name, for example 503 becomes "503 ServiceUnavailable". An exception such as a
        /// connection failure uses its own message.
        /// </summary>
        private async Task<string> GetLicenseByCode(string licCode)
        {
            try
            {
                var request = new ActivateRequest { AccessCode = licCode };
                using (var client = new System.Net.Http.HttpClient())
                {
                    var response = await client.PostAsJsonAsync(_onlineActivationUrl, request);
                    if (response.IsSuccessStatusCode)
                    {
                        response.EnsureSuccessStatusCode();
                        var contents = await response.Content?.ReadAsAsync<ActivateResponse>();
                        return contents?.Raw;
                    }
                    else
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            this.ErrorMessage = Telvevan.FSConnect.Localization.Resources.Activation_InvalidCodeOrUnlicensed;
                        }
                        else
                        {
                            this.ErrorMessage = string.Format(Telvevan.FSConnect.Localization.Resources.Activation_OnlineActivationError, $"{(int)response.StatusCode} {response.StatusCode}");
                        }
                    }
                }
            }
            catch(Exception exp)
            {
                this.ErrorMessage = string.Format(Telvevan.FSConnect.Localization.Resources.Activation_OnlineActivationError, exp.Message);
            }
            return null;
        }

       
        /// <summary>
        /// Callback from OpenFileCommand; result is true only when the user confirmed a file. The
        /// whole file becomes LicenseText and any earlier error is cleared; a cancel leaves both
        /// unchanged. A read failure is not caught here.
        /// </summary>
        private void OpenLicenseFile(bool? result, string filename)
        {
            if (result == true)
            {
                string contents = System.IO.File.ReadAllText(filename);
                this.LicenseText = contents;
                this.ErrorMessage = null;
            }
        }

        private string GetDeploymentVersion()
        {
            string deploymentVersion = Telvevan.Core.Common.VersionHelper.GetClickOnceAppVersion();
            if(!string.IsNullOrEmpty(deploymentVersion))
                return "Version " + deploymentVersion;

            deploymentVersion = Telvevan.Core.Common.VersionHelper.GetInstalledAppVersion("VelmeTec CONNECT 数据管理软件");
            if (!string.IsNullOrEmpty(deploymentVersion))
                return "Version " + deploymentVersion;

            return string.Format("Version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
        }
        /// <summary>
        /// async void, so an exception from GetActivationInfoAsync is not observed by OnViewLoaded.
        /// ShowLicenseMention is switched on before the await, while the query is still running.
        /// </summary>
        private async void QueryActivationInfo()
        {
            ShowLicenseMention = true;
            ActivationInfo = await _serviceManager.GetActivationInfoAsync();
        }
    }
}
