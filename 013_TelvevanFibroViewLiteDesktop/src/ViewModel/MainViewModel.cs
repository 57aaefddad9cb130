/*
 * Drives the main desktop window. The constructor resolves its services from the container, and
 * InitView builds the tab views into named regions and starts the hourly and per-minute dispatcher
 * timers. Handlers for the user manager, service manager, notification service, web client and
 * barcode scanner then feed bindable properties. Login and forced logout go through
 * OpenLoginCommand and LogoutCommand, and the _isLoginView flag they set gates the timers and the
 * reconnect logic. When EnableClientSendFileToServer is on at construction, a background task
 * uploads .fibx and .fibx2 files from UploadFibxFilePath in 512 KiB base64 chunks, then deletes or
 * moves each one. Scanned QR codes become a patient and a worklist, which may be handed to an
 * external handler through a shell URI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using Telvevan.Core;
using Telvevan.Core.Common;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model.Enum;
using Telvevan.Core.MessageEvent;
using Telvevan.Core.Presentation;
using Telvevan.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.BarCodeScanner;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FibroViewLite.SendMessage.Interfaces;
using Telvevan.FSConnect.DataManagement.View;
using Telvevan.FSConnect.DictionaryManagement;
using Telvevan.FSConnect.Localization;
using Telvevan.FSConnect.PPEManagement.View;
using Telvevan.FSConnect.ServerManagementModule.Http;
using Garvoza.FSConnect.LogManagementModule;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Also acts as its own IViewContainer: FindViewContainer returns this instance, so
    /// notifications raised through the container land in the Notifications collection bound by the
    /// window.
    /// </summary>
    public class MainViewModel : ViewModelBase, IViewContainer
    {
        /// <summary>
        /// Region names are keys into _regions. Views added under the same key are switched
        /// together by ActiveView: the selected one becomes active and every other one in that key
        /// becomes inactive.
        /// </summary>
        private const string REGION_CONFIGURATION = "Configuration";
        private const string REGION_CONNECTIVITY = "Connectivity";
        private const string REGION_MAIN = "Main";
        /// <summary>
        /// Passed as the argument whenever OpenLoginCommand is executed, from logout, from the
        /// network window callback and when the child window service becomes ready.
        /// </summary>
        private const string State_Login = "Login";
        private const string REGION_LogMagr = "LogMagr";
        private const string REGION_DataMagr = "DataManagement";
        private const string REGION_DataStat = "DataStatistics";
        private const string REGION_DataReport = "DataStatisticsReport";
        private const string REGION_USER = "UserManagement";
        private const string REGION_PPE = "PPEManagement";
        private const string REGION_Institution = "InstitutionManagement";
        private const string REGION_ReportStat = "ReportStatistics";
        private const string REGION_ReportPassStat = "ReportPassStatistics";

        /// <summary>
        /// Its ScanDataReceived event is handled by ScannerService_ScanDataReceived, which either
        /// parses the scan as a QR code or opens the registration view with the scanned text.
        /// </summary>
        private BarCodeScannerService _scannerService;

        /// <summary>
        /// Bound list of transient notifications. Entries are added by the explicit
        /// IViewContainer.ShowNotification and removed by AutoRemove after a delay, or earlier
        /// through RemoveNotification.
        /// </summary>
        private ObservableCollection<Notification> _notifications = new ObservableCollection<Notification>();
        /// <summary>
        /// Filled only by AddView during InitView. A view instance may sit in more than one list,
        /// and a property such as LogManagementView can later point at a different instance while
        /// the first one stays in its original region.
        /// </summary>
        private IDictionary<string, IList<IView>> _regions = new Dictionary<string, IList<IView>>();
        private IView logMgrView;
        private IView userManagementView;
        private IView institutionManagementView;
        private IView ppeManagementView;
        private IView _dataManagementView;
        private IView _reportStatisticsView;
        private IView _reportPassStatisticsView;
        private IView _dataStatisticsView;
        private IView _dataStatisticsReportView;
        private IView _deviceMgrView;
        private IView _dictionaryMgrView;
        private IView _worklistView;
        private IView _edcView;
        private IView _clinicalStudyView;
        private IView _editPatientView;

        private IWebClient _webClient;
        private IChildWindowService _childWindowService;
        private IExamService _examService;
        private IConfigurationService _configService;
        private ILanguageManager _langManager;
        public IUserManager _userManager;
        private Telvevan.Core.Data.INotificationService _notification;
        /// <summary>
        /// These dispatcher timers tick on the dispatcher of the thread that runs InitView, so
        /// their handlers can close windows and set bound properties without marshalling.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dispatcherTimer;
        private System.Windows.Threading.DispatcherTimer migrateDataDisTimer;
        private System.Windows.Threading.DispatcherTimer mysqlConnDisTimer;
        private System.Windows.Threading.DispatcherTimer monitorSystemDisTimer;
        private System.Windows.Threading.DispatcherTimer deleteChannelLogDisTimer;
        public readonly IMessageManager _messageEvent;
        private readonly IServiceContainer scope;
        private ISendMessageService _sendMessageService;
        private IUserManagementService _userManagementService;
        private IDictionaryService _dictionaryService;
        private IInstitutionService _institutionService;
        /// <summary>
        /// Holds a clone of the configuration, refreshed in _configuration_Changed whenever the
        /// event comes from an IConfiguration sender.
        /// </summary>
        private Telvevan.Core.IConfiguration _copy;
        private IPatientClientService _patientService;
        private IWorklistService _worklistSvc;
        /// <summary>
        /// Its Root folder is the parent of the BOXFibxBackup folder, which receives uploaded fibx
        /// files when EnableDeleteBoxFibx is off.
        /// </summary>
        private readonly IWorkspace _clientWorkSpace;

        /// <summary>
        /// Reads and writes the configuration entry directly, with no backing field.
        /// CheckLicenseMode sets it to true when the license payload reports trial mode.
        /// </summary>
        public bool EnableQRCodeLogin
        {
            get { return _configuration.GetValue<bool>("OtherSetting.EnableQRCodeLogin"); }
            set { _configuration.SetValue<bool>("OtherSetting.EnableQRCodeLogin", value); }
        }
        /// <summary>
        /// Read at construction by SProcessUploadFibx to decide whether the folder watcher starts.
        /// UploadFile reads it after each successful upload to decide whether the file is then
        /// deleted or moved. Its change notification is raised from _configuration_Changed.
        /// </summary>
        public bool EnableClientSendFileToServer
        {
            get { return _configuration.GetValue<bool>("OtherSetting.EnableClientSendFileToServer"); }
        }

        /// <summary>
        /// Only consulted by UploadFile after a successful upload while
        /// EnableClientSendFileToServer is on. True deletes the source file; false moves it into
        /// BOXFibxBackup under the workspace root.
        /// </summary>
        public bool EnableDeleteBoxFibx
        {
            get { return _configuration.GetValue<bool>("OtherSetting.EnableDeleteBoxFibx"); }
        }

        /// <summary>
        /// Folder that MonitorAndUploadFiles creates if needed, scans once and then watches. An
        /// empty or null value makes that method return at once.
        /// </summary>
        public string UploadFibxFilePath
        {
            get { return _configuration.GetValue<string>("UploadFibxFilePath"); }
        }

        /// <summary>
        /// Most view properties raise PropertyChanged only when the reference changes. The data and
        /// report view properties further down raise it on every set.
        /// </summary>
        public IView LogManagementView
        {
            get { return logMgrView; }
            set
            {
                if (logMgrView != value)
                {
                    logMgrView = value;
                    RaisePropertyChanged("LogManagementView");
                }
            }
        }

        public IView UserManagementView
        {
            get { return userManagementView; }
            set
            {
                if (userManagementView != value)
                {
                    userManagementView = value;
                    RaisePropertyChanged("UserManagementView");
                }
            }
        }

        public IView InstitutionManagementView
        {
            get { return institutionManagementView; }
            set
            {
                if (institutionManagementView != value)
                {
                    institutionManagementView = value;
                    RaisePropertyChanged("InstitutionManagementView");
                }
            }
        }

        public IView PPEManagementView
        {
            get { return ppeManagementView; }
            set
            {
                if (ppeManagementView != value)
                {
                    ppeManagementView = value;
                    RaisePropertyChanged("PPEManagementView");
                }
            }
        }
        /// <summary>
        /// Assigned twice in InitView when the named data management module view resolves: first
        /// the built-in view, then the module view. Both instances stay registered in their
        /// regions.
        /// </summary>
        public IView DataManagementView
        {
            get { return _dataManagementView; }
            set
            {
                _dataManagementView = value;
                RaisePropertyChanged("DataManagementView");
            }
        }
        public IView ReportStatisticsView
        {
            get { return _reportStatisticsView; }
            set
            {
                _reportStatisticsView = value;
                RaisePropertyChanged("ReportStatisticsView");
            }
        }

        public IView ReportPassStatisticsView
        {
            get { return _reportPassStatisticsView; }
            set
            {
                _reportPassStatisticsView = value;
                RaisePropertyChanged("ReportPassStatisticsView");
            }
        }
        public IView DataStatisticsView
        {
            get { return _dataStatisticsView; }
            set
            {
                _dataStatisticsView = value;
                RaisePropertyChanged("DataStatisticsView");
            }
        }

        public IView DataStatisticsReportView
        {
            get { return _dataStatisticsReportView; }
            set
            {
                _dataStatisticsReportView = value;
                RaisePropertyChanged("DataStatisticsReportView");
            }
        }

        public IView DeviceManagementView
        {
            get { return _deviceMgrView; }
            set
            {
                if (_deviceMgrView != value)
                {
                    _deviceMgrView = value;
                    RaisePropertyChanged("DeviceManagementView");
                }
            }
        }

        /// <summary>
        /// Both settings must be true. For example, EnableCalling true with EnableClientCalling
        /// false yields false.
        /// </summary>
        public bool IsClientCallingEnabled()
        {
            var enableCalling = _configuration.GetValue<bool>("EnableCalling");
            var clientCallingState = _configuration.GetValue<bool>("EnableClientCalling");
            var enableClientCalling = enableCalling && clientCallingState;
            return enableClientCalling;
        }

        /// <summary>
        /// The local configuration is changed and saved before the server call. If the server call
        /// fails, the exception is only logged and the local value stays false. Because the method
        /// is async void, callers cannot await or observe completion.
        /// </summary>
        public async void DisableClientCalling()
        {
            try
            {
                _configuration.SetValue<bool>("EnableClientCalling", false);
                _configuration.Save();
                await _configService.SetBool("EnableClientCalling", false);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Called when another main tab is opened: the exam report list reloads when its tab is
        /// shown again (ExamReportDetailViewModel.RefreshFilterList reads the flag).
        /// </summary>
        public void UpdateRefreshState(bool isNeedRefresh)
        {
            _serviceManager.IsNeedRefresh = isNeedRefresh;
        }

        /// <summary>
        /// Only acts when the EDC module resolved to a BrowserView. A null EDCView or any other
        /// view type makes this a no-op.
        /// </summary>
        public void RefreshEDC(string url)
        {
            if (EDCView is BrowserView)
            {
                ((BrowserView)EDCView).Refresh(url);
            }
        }

        public IView DictionaryManagementView
        {
            get { return _dictionaryMgrView; }
            set
            {
                if (_dictionaryMgrView != value)
                {
                    _dictionaryMgrView = value;
                    RaisePropertyChanged("DictionaryManagementView");
                }
            }
        }

        public IView WorklistView
        {
            get { return _worklistView; }
            set
            {
                if (_worklistView != value)
                {
                    _worklistView = value;
                    RaisePropertyChanged("WorklistView");
                }
            }
        }
        public IView EDCView
        {
            get { return _edcView; }
            set
            {
                if (_edcView != value)
                {
                    _edcView = value;
                    RaisePropertyChanged("EDCView");
                }
            }
        }
        public IView ClinicalStudyView
        {
            get { return _clinicalStudyView; }
            set
            {
                if (_clinicalStudyView != value)
                {
                    _clinicalStudyView = value;
                    RaisePropertyChanged("ClinicalStudyView");
                }
            }
        }
        public IView EditPatientView
        {
            get { return _editPatientView; }
            set
            {
                if (_editPatientView != value)
                {
                    _editPatientView = value;
                    RaisePropertyChanged("EditPatientView");
                }
            }
        }

        private bool _canDropFile;
        /// <summary>
        /// Enabled on login and disabled on logout. UploadFile also clears it while it runs and
        /// sets it back to true in its finally block.
        /// </summary>
        public bool CanDropFile
        {
            get { return _canDropFile; }
            set
            {
                if (_canDropFile != value)
                {
                    _canDropFile = value;
                    RaisePropertyChanged("CanDropFile");
                }
            }
        }

        public string AppName
        {
            get { return _configuration.GetStringValue("AppName"); }
        }

        private string _drviceName;
        public string DrviceName
        {

            get { return _drviceName; }
            set
            {
                _drviceName = value;
                RaisePropertyChanged("DrviceName");
            }
        }

        /// <summary>
        /// DiskSpace, DrviceName and Percentage are filled together from the server's disk info
        /// response in DispatcherTimer_Tick.
        /// </summary>
        private string _DiskSpace;
        public string DiskSpace
        {
            get { return _DiskSpace; }
            set
            {
                _DiskSpace = value;
                RaisePropertyChanged("DiskSpace");
            }
        }

        private double percentage;
        public double Percentage
        {
            get { return percentage; }
            set
            {
                percentage = value;
                RaisePropertyChanged("Percentage");
            }
        }

        /// <summary>
        /// Refreshed from the user manager both on the hourly disk-info tick and once the child
        /// window service is ready.
        /// </summary>
        private string _CurrentDBType;
        public string CurrentDBType
        {
            get { return _CurrentDBType; }
            set
            {
                _CurrentDBType = value;
                RaisePropertyChanged("CurrentDBType");
            }
        }

        /// <summary>
        /// Resolved from the container in InitView but not added to any region.
        /// </summary>
        public DashboardViewModel DashboardViewModel { get; set; }

        /// <summary>
        /// The first view registered in the Main region.
        /// </summary>
        public IView ExamReportDetailView { get; set; }

        /// <summary>
        /// Uses OnPropertyChanged rather than RaisePropertyChanged; the constructor writes the
        /// backing field directly, so no notification is raised there.
        /// </summary>
        public IChildWindowService ChildWindowService
        {
            get { return _childWindowService; }
            set
            {
                _childWindowService = value;
                this.OnPropertyChanged("ChildWindowService");
            }
        }

        /// <summary>
        /// The order matters. Services are resolved before InitView, because InitView subscribes to
        /// _userManager and its timer ticks call the user manager and web client straight away.
        /// SProcessUploadFibx comes last.
        /// </summary>
        public MainViewModel(IServiceContainer scope, IChildWindowService childWindowService)
            : base(scope)
        {

            this.scope = scope;
            _messageEvent = _container.Resolve<IMessageManager>();
            _examService = _container.Resolve<IExamService>();
            _childWindowService = _container.Resolve<IChildWindowService>();
            _serviceManager = _container.Resolve<IServiceManager>();
            _langManager = _container.Resolve<ILanguageManager>();
            // These two reads use the inherited _configuration, which is re-resolved from scope
            // just below; later reads in this class use the re-resolved instance.
            DisplayLanguage = _configuration.GetEnumValue<Language>("DisplayLanguage");
            IsTabletMode = _configuration.GetValue<bool>("TabletMode");
            _userManager = _container.Resolve<IUserManager>();
            _configService = scope.Resolve<IConfigurationService>();
            _configuration = scope.Resolve<Telvevan.Core.IConfiguration>();
            // When the child window service is ready, the login window opens and
            // WatchServiceStatus attaches the connection handlers.
            _childWindowService.Ready += ChildWindowService_Ready;

            _webClient = _container.Resolve<IWebClient>();
            // An unauthorized response from any web call runs LogoutCommand, which reopens login
            // and then restarts the process.
            _webClient.UnauthorizeAccessEvent += WebClient_UnauthorizeAccessEvent;
            _serviceManager.Activated += ServiceManager_Activated;
            _notification = _container.Resolve<Telvevan.Core.Data.INotificationService>();
            _notification.OnServerEventArrived += OnServerEventArrived;
            _notification.OnMessageArrived += _notification_OnMessageArrived;
            _scannerService = _container.Resolve<BarCodeScannerService>();
            _scannerService.ScanDataReceived += ScannerService_ScanDataReceived;
            _sendMessageService = _container.Resolve<ISendMessageService>();
            _userManagementService = _container.Resolve<IUserManagementService>();
            _dictionaryService = _container.Resolve<IDictionaryService>();
            _institutionService = _container.Resolve<IInstitutionService>();
            // The handler re-resolves and clones the configuration and re-raises the four
            // configuration-backed properties so bindings read fresh values.
            _configuration.Changed += _configuration_Changed;
            _patientService = _container.Resolve<IPatientClientService>();
            _worklistSvc = _container.Resolve<IWorklistService>();
            _clientWorkSpace = _container.Resolve<IWorkspace>();
            // InitView must finish first, so the regions, timers and login handlers exist before a
            // background upload touches IsBusy and CanDropFile. SProcessUploadFibx reads its
            // setting only here, so enabling it later starts no watcher until the next
            // construction.
            InitView();
            SProcessUploadFibx();
            
        }

        /// <summary>
        /// Raises change notifications for the four properties that read configuration on every
        /// get, so bound controls re-query them. Any failure, including one during re-resolution,
        /// is only logged.
        /// </summary>
        private void _configuration_Changed(object sender, Telvevan.Core.ConfigurationChangedEventArgs e)
        {
            try
            {
                if (sender is Telvevan.Core.IConfiguration)
                {
                    _configuration = scope.Resolve<Telvevan.Core.IConfiguration>();
                    _copy = _configuration.Clone();
                }
                RaisePropertyChanged("EnableClientSendFileToServer");
                RaisePropertyChanged("EnableDeleteBoxFibx");
                RaisePropertyChanged("EnabledScanQRCode");
                RaisePropertyChanged("EnableQuickBOXWorklist");
            }
            catch (Exception ee) 
            {
                _log.Error(ee);
            }
               
        }
        /// <summary>
        /// The task started here is neither awaited nor stored. The surrounding try covers only
        /// reading the setting and scheduling; failures inside the task are handled by
        /// MonitorAndUploadFiles itself.
        /// </summary>
        private void SProcessUploadFibx()
        {
            try
            {
                if(EnableClientSendFileToServer)
                {
                    _log.Info("开启监听指定目录的fibx文件 " + UploadFibxFilePath);
                     Task.Run(async () =>
                    {
                        await MonitorAndUploadFiles(UploadFibxFilePath);
                    });
                }
            }
            catch ( Exception ee) 
            {
                _log.Error(ee);
            } 
        }
        /// <summary>
        /// Existence checks and folder creation use UploadFibxFilePath, while listing and watching
        /// use folderPath; the only caller passes the same value for both. Files already present
        /// are uploaded first as one batch. After that the method waits forever with a watcher
        /// attached, so its task never completes.
        /// </summary>
        public async Task MonitorAndUploadFiles(string folderPath)
        {
            
            if (!string.IsNullOrEmpty(UploadFibxFilePath))
            {
                if (!Directory.Exists(UploadFibxFilePath))
                {
                    Directory.CreateDirectory(UploadFibxFilePath);
                }
                try
                {
                    // The pattern is case-sensitive and anchored at the end of the full path. For
                    // example, "a.fibx2" matches, while "a.FIBX" and "a.fibx.tmp" do not.
                    // UploadFile later applies its own case-insensitive extension check.
                    string[] fibxFiles = Directory.GetFiles(folderPath).Where(f => Regex.IsMatch(f, @"\.(fibx|fibx2)$")).ToArray();

                    if (fibxFiles.Any())
                    {
                        _log.Info($"目标文件夹{folderPath} - 中存在{fibxFiles.Length}个fibx文件,即将开始上传");
                        // The whole batch runs through one UploadFile call, so the files go up one
                        // after another under a single busy indicator.
                        await UploadFile(fibxFiles);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }


                // The using block keeps the watcher alive only while the method is suspended on
                // the endless delay below, so disposing it would require leaving that delay.
                using (var watcher = new FileSystemWatcher(folderPath))
                {
                    watcher.Filter = "*.*"; // 监听所有文件，我们再具体判断
                    // FileName is what lets the Created event fire. Size and LastWrite changes
                    // raise Changed events, which are not handled here.
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;

                    // Each Created event runs on a watcher thread and hands the work to the thread
                    // pool. semaphoreFileUpload lets at most three of these uploads run at the
                    // same time, and each takes the semaphore before checking the extension.
                    watcher.Created += (sender, e) =>
                    {
                        _log.Info("检测到文件" + e.Name + "生成");
                        // 使用后台任务异步处理文件上传
                        _ = Task.Run(async () =>
                        {
                            //控制并发上传
                            await semaphoreFileUpload.WaitAsync();
                            try
                            {
                                // The filter lets every name through, so this check is what drops
                                // non-fibx files. The comparison is case-sensitive, so a file
                                // ending in ".FIBX" is ignored here.
                                if (e.FullPath.EndsWith(".fibx") || e.FullPath.EndsWith(".fibx2"))
                                {
                                    _log.Info("开始上传 ：" + e.FullPath + "文件");
                                    // Waiting for a stable size keeps a file that is still being
                                    // copied from being chunked half-written. A
                                    // FileNotFoundException thrown there (file removed meanwhile)
                                    // lands in the catch below.
                                    await WaitForFileReady(e.FullPath);
                                    await UploadFile(new[] { e.FullPath });
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error(ex);
                            }
                            finally
                            {
                                // Released in finally, so a failed wait or upload still frees one
                                // of the three slots.
                                semaphoreFileUpload.Release();
                            }
                        });
                    };

                    watcher.EnableRaisingEvents = true;

                    // An infinite delay. It keeps the watcher referenced and its events flowing
                    // for the life of the process.
                    await Task.Delay(-1);
                }

            }
        }

        /// <summary>
        /// Polls the file size twice, 200 ms apart, until both readings match. For example, 1000
        /// then 1500 loops again, while 1500 then 1500 returns. An IOException is logged and the
        /// loop retries immediately without a pause. A FileNotFoundException is rethrown to the
        /// caller.
        /// </summary>
        private async Task WaitForFileReady(string filePath)
        {
            bool fileReady = false;
            while (!fileReady)
            {
                try
                {
                    long initialSize = new FileInfo(filePath).Length;
                    await Task.Delay(200); // 等待 200ms
                    long finalSize = new FileInfo(filePath).Length;

                    if (initialSize == finalSize)
                    {
                        fileReady = true; // 文件大小不再变化
                    }
                }
                catch (FileNotFoundException)
                {
                    throw;
                }
                catch (IOException)
                {
                    // 文件还在写入中
                    _log.Error("文件正在被写入，请等待");
                }
            }
        }


        /// <summary>
        /// Each incoming message gets CreateAt set to local time, is stored through the
        /// send-message service, and then appears as a popup whose action opens the message list
        /// window. Any failure is logged only.
        /// </summary>
        private async void _notification_OnMessageArrived(object sender, MessageEventArgs e)
        {
            try
            {
                SendMessages message = e.MessageMode;
                message.CreateAt = DateTime.Now;
                if (message != null)
                {
                    await _sendMessageService.Insert(message);

                    // The content is converted with ToString, and a null content passes null
                    // rather than throwing.
                    ShowSendMessage(message.FromName, message.ToName, message.MessageType, message.Title, message.Content?.ToString(), () =>
                    {
                        ShowSendMessageWindowCommand?.Execute(this);
                    });
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }
        /// <summary>
        /// Resolved once on first read and cached; the window options stay fixed after that.
        /// </summary>
        private RelayCommand _showSendMessageView;
        public RelayCommand ShowSendMessageWindowCommand
        {
            get
            {
                if (_showSendMessageView == null)
                {
                    _showSendMessageView = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                        new OpenWindowOptions()
                        {
                            View = "MessageListView",
                            Size = new System.Windows.Size(900, 630),
                            Title = "Message",
                            OpenModal = true,
                            CanClose = true,
                        }));
                }
                return _showSendMessageView;
            }
        }

        /// <summary>
        /// Do not use _userManager.Ping because in UserManager are some reference to WorklistService , ExamService etc.
        /// </summary>
        private async Task PingUserManager()
        {
            await _userManagementService.Ping();
        }


        /// <summary>
        /// Runs hourly, once from InitView and again on each login. It pings, then posts to the
        /// disk-info URL and copies the response into the status properties. A null response or
        /// value returns early, so CurrentDBType is then not refreshed. Errors are shown to the
        /// user, not only logged.
        /// </summary>
        private async void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                await PingUserManager();
                // The endpoint and the configured disk path are joined with a slash; the result is
                // passed unchanged to the web client's Post.
                string url = $" {_configuration.GetValue<string>("Server.EndPoint")}/{_configuration.GetStringValue("OtherSetting.Server.DiskUrl")}";

                var diskInfo = await _webClient.Post<DiskInfo>(url, null);
                if (diskInfo == null || diskInfo.Value == null)
                    return;
                DiskSpace = diskInfo.Value.DiskSpace;
                DrviceName = diskInfo.Value.DiskName;
                Percentage = diskInfo.Value.Percentage;
                CurrentDBType = await _userManager.GetCurrentDBType();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Runs every 60 seconds. It compares the configured idle limit with the seconds since the
        /// last click and forces a logout when the limit is exceeded and the login view is not
        /// showing.
        /// </summary>
        private async void monitorSystem_Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The setting is in minutes and is multiplied into seconds, so the variable holds
                // seconds. For example, "15" gives 900. A result of 0 or less disables the idle
                // check below.
                var autoLogoutMinutes = _configuration.GetStringValue("OtherSetting.AutoLogoutMinutes").ToInt() * 60;
                if (IsTrialLicense)
                {
                    //试用模式3小时
                    autoLogoutMinutes = 10800;
                }
                // Dialogs and message boxes are closed before LogoutCommand runs, which reopens
                // the login window and restarts the process; _userManager.Logout is then awaited
                // as well.
                if (autoLogoutMinutes > 0 && WindowsAPIHelp.GetLastClickSecondTime() > autoLogoutMinutes && !_isLoginView)
                {
                    WindowsAPIHelp.CloseOpenFileDialog();
                    //Close login view or other MessageBox will case exception
                    CheckAndCloseCustomMessageBox();

                    if (LogoutCommand != null)
                        LogoutCommand.Execute(null);
                    await _userManager.Logout();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowErrorMessage(ex);
            }
        }

        //Close login view or other MessageBox will case exception
        private void CheckAndCloseCustomMessageBox()
        {
            // Walks every open WPF window and closes CustomMessageBox and WebView instances. It
            // must run on the UI thread; every caller in this class is a dispatcher timer tick.
            foreach (Window window in System.Windows.Application.Current.Windows)
            {
                if (window is CustomMessageBox msgBox)
                {
                    msgBox.Close();
                }
                if (window is Telvevan.FibroViewLite.Desktop.View.WebView webView)
                {
                    webView.Close();
                }

            }
        }

        /// <summary>
        /// Built-in views are resolved and registered first. Optional module views follow and are
        /// registered only when the container has a view under that name. Login and logout handlers
        /// and the timers come last. Any exception is only logged and skips the remaining steps, so
        /// a failing resolve can leave the timers unstarted.
        /// </summary>
        private void InitView()
        {
            try
            {
                _log.Info("MainWindowsModel Init");
                ExamReportDetailView = _container.Resolve<ExamReportDetailView>();
                // The exam report view is the first view in the Main region; the worklist and
                // patient views follow in that order.
                AddView(REGION_MAIN, ExamReportDetailView);

                DashboardViewModel = _container.Resolve<DashboardViewModel>();
                WorklistView = _container.Resolve<WorklistView>();
                AddView(REGION_MAIN, WorklistView);
                EditPatientView = _container.Resolve<PatientManagementView>();
                AddView(REGION_MAIN, EditPatientView);
                DictionaryManagementView = _container.Resolve<DictionaryManagementView>();
                AddView(REGION_CONFIGURATION, DictionaryManagementView);
                LogManagementView = _container.Resolve<LogManagementView>();
                AddView(REGION_LogMagr, LogManagementView);
                DataStatisticsView = _container.Resolve<DataStatisticsView>();
                AddView(REGION_DataStat, DataStatisticsView);
                DataStatisticsReportView = _container.Resolve<DataStatisticsReportView>();
                AddView(REGION_DataReport, DataStatisticsReportView);
                DataManagementView = _container.Resolve<DataManagementView>();
                AddView(REGION_DataMagr, DataManagementView);
                ReportStatisticsView = _container.Resolve<ReportStatisticsView>();
                AddView(REGION_ReportStat, ReportStatisticsView);
                ReportPassStatisticsView = _container.Resolve<ReportPassStatisticsView>();
                AddView(REGION_ReportPassStat, ReportPassStatisticsView);
                UserManagementView = _container.Resolve<Telvevan.FSConnect.UserManagement.View.UserManagementView>();
                AddView(REGION_USER, UserManagementView);
                InstitutionManagementView = _container.Resolve<Telvevan.FibroViewLite.Connectivity.View.InstitutionManagementView>();
                AddView(REGION_Institution, InstitutionManagementView);
                PPEManagementView = _container.Resolve<PPEManagementView>();
                AddView(REGION_PPE, PPEManagementView);

                 
                // TryResolveNamed returns false when no view is registered under that name, so
                // these connectivity tabs exist only where that module is present.
                if (_container.TryResolveNamed<IView>("ConnectivityModuleConnectivityManagementView", out IView view))
                {
                    ConnectivityManagementView = view;
                    AddView(REGION_CONNECTIVITY, ConnectivityManagementView);
                }

                if (_container.TryResolveNamed<IView>("ConnectivityModuleMessageManagementView", out IView view1))
                {
                    MessageManagementView = view1;
                    AddView(REGION_CONNECTIVITY, MessageManagementView);
                }

                if (_container.TryResolveNamed<IView>("ConnectivityModuleMessageTemplateManagementView", out IView view2))
                {
                    MessageTemplateManagementView = view2;
                    AddView(REGION_CONNECTIVITY, MessageTemplateManagementView);
                }

                if (_container.TryResolveNamed<IView>("ConnectivityModuleQuartzTaskView", out IView view3))
                {
                    QuartzTaskView = view3;
                    AddView(REGION_CONNECTIVITY, QuartzTaskView);
                }

                if (_container.TryResolveNamed<IView>("DeviceManagementModuleDeviceManagementView", out IView view4))
                {
                    DeviceManagementView = view4;
                    AddView(REGION_CONFIGURATION, DeviceManagementView);
                }

                // Replaces the LogManagementView resolved earlier. The first instance stays in the
                // LogMagr region, and the module instance is added to Configuration.
                if (_container.TryResolveNamed<IView>("LogManagementModuleLogManagementView", out IView view5))
                {
                    LogManagementView = view5;
                    AddView(REGION_CONFIGURATION, LogManagementView);
                }

                // Likewise replaces DataManagementView. The built-in instance stays in the
                // DataManagement region, and the module view goes into Configuration.
                if (_container.TryResolveNamed<IView>("DataManagementModuleDataManagementView", out IView view6))
                {
                    DataManagementView = view6;
                    AddView(REGION_CONFIGURATION, DataManagementView);
                }

                if (_container.TryResolveNamed<IView>("DataManagementModuleDataStatisticsView", out IView view7))
                {
                    DataStatisticsView = view7;
                    AddView(REGION_CONFIGURATION, DataStatisticsView);
                }

                if (_container.TryResolveNamed<IView>("ClinicalResearchModuleClinicalResearchView", out IView view8))
                {
                    ClinicalStudyView = view8;
                    AddView(REGION_MAIN, ClinicalStudyView);
                }

                if (_container.TryResolveNamed<IView>("ClinicalResearchModuleEDCView", out IView view9))
                {
                    EDCView = view9;
                    AddView(REGION_MAIN, EDCView);
                }



                // Subscribed here, not in the constructor, so a failure earlier in InitView leaves
                // these handlers unattached.
                _userManager.LoginSuccessedEvent += UserManager_LoginSuccessedEvent;
                _userManager.LogoutSuccessedEvent += UserManager_LogoutSuccessedEvent;
                dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
                // Hourly disk-info and ping tick. The direct call just after it fills the status
                // bar now instead of after the first hour.
                dispatcherTimer.Interval = TimeSpan.FromMinutes(60);
                dispatcherTimer.Tick += DispatcherTimer_Tick;
                dispatcherTimer.Start();

                DispatcherTimer_Tick(null, null);
                // Hourly check of the MySQL connection, run once immediately as well. A reported
                // failure forces a logout unless the login view is showing.
                mysqlConnDisTimer = new System.Windows.Threading.DispatcherTimer();
                mysqlConnDisTimer.Interval = TimeSpan.FromMinutes(60);
                mysqlConnDisTimer.Tick += isMySqlConn_Timer_Tick;
                mysqlConnDisTimer.Start();
                isMySqlConn_Timer_Tick(null, null);
                // Hourly data-migration check, also run once immediately. When migration is
                // reported, the user is forced out the same way as on connection failure.
                migrateDataDisTimer = new System.Windows.Threading.DispatcherTimer();
                migrateDataDisTimer.Interval = TimeSpan.FromMinutes(60);
                migrateDataDisTimer.Tick += IsMigrateData_Timer_Tick;
                migrateDataDisTimer.Start();
                IsMigrateData_Timer_Tick(null, null);

                // Per-minute idle check for auto logout. Unlike the hourly timers, it is not
                // invoked immediately, so the first check happens one minute after start.
                monitorSystemDisTimer = new System.Windows.Threading.DispatcherTimer();
                monitorSystemDisTimer.Interval = TimeSpan.FromSeconds(60);
                monitorSystemDisTimer.Tick += monitorSystem_Timer_Tick;
                monitorSystemDisTimer.Start();

                _log.Info("MainWindowsModel Init Succeccfully");
            }
            catch (Exception exception)
            {
                _log.Error($"MainWindowsModel init filed.{exception}");
            }

        }

        /// <summary>
        /// Reads dictionary "4" and all users, then creates a user for each dictionary item whose
        /// Key matches no user Account. The creations start together, but the static semaphore
        /// serialises them one at a time. Failures are logged, never rethrown.
        /// </summary>
        private async Task MigrateUserDicItemsToUserDB()
        {
            try
            {
                _log.Info($"Begin migrate userDicItems to user Db.");
                var dic = await _dictionaryService?.GetById("4");
                var users = await _userManagementService?.GetAllUsersAsync();
                if (dic != null && dic.Items != null && dic.Items.Any() && users != null)
                {
                    var dictItems = dic.Items;
                    // The query is lazy and runs again on Any, Select and Count. Because users is
                    // fetched once beforehand, the logged count is the number of items attempted,
                    // including any whose creation failed.
                    var migrateDate = dictItems.Where(i => !users.Any(u => u.Account == i.Key));
                    if (migrateDate != null && migrateDate.Any())
                    {
                        await Task.WhenAll(migrateDate.Select(async m =>
                        {
                            _log.Info($"migrating user dictionary to user db. item key is {m.Key} ");
                            await CreateUserByDicItem(m);
                        }));
                        _log.Info($"migrate user dictionary successfully. count :{migrateDate.Count()}");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error($"migrate user dictionary items to user db fail:{e}");
            }
        }

        /// <summary>
        /// semaphore has one slot and is shared by every instance, so CreateUserByDicItem calls run
        /// one at a time. semaphoreFileUpload has three slots and limits watcher-triggered uploads.
        /// </summary>
        private static SemaphoreSlim semaphore = new SemaphoreSlim(1);
        private static SemaphoreSlim semaphoreFileUpload = new SemaphoreSlim(3);

        /// <summary>
        /// Only items of dictionary 4 are used, and only when at least one institution exists. Key
        /// becomes the account, DisplayValue the name, and Value every password field. The role is
        /// fixed as "operator". Success is logged only when the service returns the boolean true.
        /// </summary>
        private async Task CreateUserByDicItem(DictionaryItem dictItem)
        {
            try
            {
                await semaphore.WaitAsync();
                if (dictItem != null && Equals(4, dictItem.DictionaryID))
                {
                    var userData = new UserViewModel();
                    var institution = await _institutionService.QueryAsync();
                    if (institution != null && institution.Any())
                    {
                        userData.Institution = new List<Institution>(institution);
                        // A single institution gives its own id. Several give a comma-joined list;
                        // for example, ids A and B give "A,B".
                        userData.InstitutionId = institution.Count().Equals(1) ?
                            institution.First().InstitutionId :
                            string.Join(",", institution.Select(i => i.InstitutionId));
                        userData.Account = dictItem.Key;
                        userData.Name = dictItem.DisplayValue;
                        userData.Password = dictItem.Value;
                        userData.Password2 = dictItem.Value;
                        userData.ComfirmPassword = dictItem.Value;
                        userData.RoleCode = "operator";
                        userData.ExtendID = dictItem.ExternalID;
                        // ToLongDateString keeps only the date, in the current culture's long
                        // format, so no time of day is stored.
                        userData.CreateTime = DateTime.UtcNow.ToLongDateString();
                        userData.UpdateTime = DateTime.UtcNow.ToLongDateString();
                        userData.IsValid = true;
                        var result = await _userManagementService.CreateUserAsync(userData);
                        if (result is bool isSucceed && isSucceed)
                            _log.Info($"Create user by user dictionary items successfully.");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
            }
            finally
            {
                semaphore.Release();
            }

        }

        /// <summary>
        /// If the user manager reports a data migration while the user is past the login screen,
        /// the same close-dialogs-then-logout sequence as the idle check runs.
        /// </summary>
        private async void IsMigrateData_Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (await _userManager.IsMigrateData() && !_isLoginView)
                {
                    WindowsAPIHelp.CloseOpenFileDialog();
                    //Close login view or other MessageBox will case exception
                    CheckAndCloseCustomMessageBox();

                    if (LogoutCommand != null)
                        LogoutCommand.Execute(null);
                    await _userManager.Logout();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Same forced-logout sequence, triggered when the user manager reports a failed MySQL
        /// connection; it too is skipped while the login view is showing.
        /// </summary>
        private async void isMySqlConn_Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (await _userManager.GetMySqlConnIsFail() && !_isLoginView)
                {
                    WindowsAPIHelp.CloseOpenFileDialog();
                    //Close login view or other MessageBox will case exception
                    CheckAndCloseCustomMessageBox();

                    if (LogoutCommand != null)
                        LogoutCommand.Execute(null);
                    await _userManager.Logout();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Reads the retention period in days from configuration and asks the user manager to
        /// delete channel logs older than that. A value of zero or less skips the call.
        /// </summary>
        private async void deleteChannelLog_Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                int day = _configuration.GetStringValue("OtherSetting.DeleteChannelLogDay").ToInt();
                _log.Info($"deleteChannelLog_Timer_Tick day:{day}");
                if (day > 0)
                {
                    await _userManager.DeleteChannelLog(day);
                }
            }
            catch (Exception ex)
            {
                _log.Error($"deleteChannelLog_Timer_Tick error:{ex.Message}", ex);
                ShowErrorMessage(ex);
            }
        }


        /// <summary>
        /// Decides whether a scan is parsed as a QR code or opened in the registration view. Get
        /// and set go through the base configuration helpers; the change event re-raises it as
        /// well.
        /// </summary>
        public bool EnabledScanQRCode
        {
            get
            {
                return GetConfigValue<bool>("OtherSetting.EnabledScanQRCode");
            }
            set
            {
                this.SetConfigValue("OtherSetting.EnabledScanQRCode", value);
                this.RaisePropertyChanged("EnabledScanQRCode");
            }
        }
        /// <summary>
        /// Checked by OpenBoxProcess. While false, worklists are still created from scans, but the
        /// external handler is not started.
        /// </summary>
        public bool EnableQuickBOXWorklist
        {
            get
            {
                return GetConfigValue<bool>("OtherSetting.EnableQuickBOXWorklist");
            }
            set
            {
                this.SetConfigValue("OtherSetting.EnableQuickBOXWorklist", value);
                this.RaisePropertyChanged("EnableQuickBOXWorklist");
            }
        }

        /// <summary>
        /// The registration command is built on every scan, even when QR parsing is used instead.
        /// QR parsing runs on the thread pool so the scanner event returns immediately. The
        /// registration view opens at idle priority on the UI thread, and ReuseWindowIfOpened
        /// brings back a window that is already open.
        /// </summary>
        private void ScannerService_ScanDataReceived(object sender, ScanDataReceivedEventArgs e)
        {
            var cmd = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                                              new OpenWindowOptions
                                              {
                                                  FullScreen = false,
                                                  View = "MainDesktopModuleRegistrationView",
                                                  Size = new Size(600, 360),
                                                  Title = string.Empty,
                                                  OpenModal = true,
                                                  CanClose = true,
                                                  Callback = r => { },
                                                  ReuseWindowIfOpened = true,
                                              }));
            if (EnabledScanQRCode)
            {
                var qrCodeMode = GetConfigValue<string>("OtherSetting.ScanQRCodeMode");
                // An empty mode is treated as BriteVel. Any mode other than BriteVel or LORLAREN
                // is ignored.
                if (string.IsNullOrWhiteSpace(qrCodeMode) || Equals(qrCodeMode, "BriteVel"))
                {
                    // Fire-and-forget. Both scan methods catch their own exceptions and report
                    // them through ShowMessage.
                    _ = Task.Run(async () =>
                    {
                        await ScanBriteVelQRCode(e?.Content);
                    });
                }
                else if (Equals(qrCodeMode, "LORLAREN"))
                {
                    _ = Task.Run(async () =>
                    {
                        await ScanLORLAREN_QRCode(e?.Content);
                    });
                }
            }
            else
            {
                ExecuteOnUIThread(() =>
                {
                    cmd.Execute(e.Content);
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// The content is base64 text holding UTF-8 JSON. After decoding, the patient is matched or
        /// created by EhrSubjectID, a worklist is reused or created for EDCSubjectId, and the
        /// worklist may be forwarded to the external handler. Each exit shows a message except a
        /// failed patient creation, which instead falls through to the no-patient branch.
        /// </summary>
        private async Task ScanBriteVelQRCode(string content)
        {
            try
            {

                // 解析来自BriteVel的二维码数据
                if (!string.IsNullOrEmpty(content))
                {
                    try
                    {
                        // Invalid base64 throws a FormatException, and bad JSON throws from the
                        // deserializer. Both are caught by the inner catch, which shows the
                        // exception message.
                        string jsonStr = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(content));
                        _log.Info("BriteVel CheckQRCode:" + jsonStr);

                        BriteVelQRCode briteVelQRCode = JsonConvert.DeserializeObject<BriteVelQRCode>(jsonStr);

                        if (briteVelQRCode != null)
                        {
                            var worklist = new Worklist();
                            var patient = new Patient();
                            worklist.Origin = WorkOrderOrigin.Insurance.ToString();
                            // Both subject ids are required. If either is blank, nothing is
                            // created or updated and the user is told to refresh the code.
                            if (string.IsNullOrWhiteSpace(briteVelQRCode.EhrSubjectID) || string.IsNullOrWhiteSpace(briteVelQRCode.EDCSubjectId))
                            {
                                ShowMessage("二维码过期,请重新刷新!");
                                _log.Info("二维码信息不完整 EhrSubjectID:" + briteVelQRCode.EhrSubjectID + " ; EDCSubjectId:" + briteVelQRCode.EDCSubjectId);
                                
                                return;
                            }
                            patient.Code = briteVelQRCode.EhrSubjectID;
                            patient.ESPass = briteVelQRCode.ESPass;
                            patient.LastName = briteVelQRCode.Name;

                            // A missing gender becomes Unknown. Otherwise the text is parsed as an
                            // enum member name, or as numeric text taken as the underlying value.
                            // A name that matches no member throws ArgumentException and also
                            // becomes Unknown.
                            if (briteVelQRCode.Gender == null)
                            {
                                patient.Gender = (Telvevan.Core.Data.Gender?)Telvevan.Core.Data.Gender.Unknown;
                            }
                            else
                            {
                                try
                                {
                                    patient.Gender = (Telvevan.Core.Data.Gender?)Enum.Parse(typeof(Telvevan.Core.Data.Gender), briteVelQRCode.Gender.ToString());
                                }
                                catch (ArgumentException)
                                {
                                    patient.Gender = (Telvevan.Core.Data.Gender?)Telvevan.Core.Data.Gender.Unknown;
                                }
                            }

                            worklist.EDCFollowUpID = briteVelQRCode.EDCFollowUpId;
                            worklist.EDCProjectID = briteVelQRCode.EDCProjectId;
                            worklist.EDCSubjectID = briteVelQRCode.EDCSubjectId;
                            // OjbectParams is carried over unchanged into LongDataField.
                            worklist.LongDataField = briteVelQRCode.OjbectParams;

                            if (briteVelQRCode.BirthDate != null)
                            {
                                patient.DateOfBirth = briteVelQRCode.BirthDate.Value.ToDateTime().ToUniversalTime();
                            }
                            // 尝试通过 EhrSubjectID 查找患者信息
                            var patientsByCode = await _patientService.GetByCode(patient.Code);
                      

                            Patient matchedPatient = null;
                            if (patientsByCode != null && patientsByCode.Any())
                            {
                                // With several patients sharing the code, the one with the highest
                                // Ts is chosen. Only gender, code, ESPass, name and birth date are
                                // overwritten; other fields keep their stored values.
                                matchedPatient = patientsByCode.OrderByDescending(p => p.Ts).FirstOrDefault();
                                matchedPatient.Gender = patient.Gender;
                                matchedPatient.Code = patient.Code;
                                matchedPatient.ESPass = patient.ESPass;
                                matchedPatient.LastName = patient.LastName;
                                matchedPatient.DateOfBirth = patient.DateOfBirth;

                                // The worklist step below runs whether or not this update
                                // succeeds, because matchedPatient is already set.
                                var updateResult = await _patientService.Update(new Tuple<Patient, string>(matchedPatient, UserInfo.SessionID));
                                if (updateResult)
                                {
                                    _log.Info($"患者：{patient.LastName}已存在,已更新");
                                    ShowMessage($"患者：{patient.LastName}已存在,已更新");
                                }
                                else
                                {
                                    _log.Info($"患者：{patient.LastName} 已存在，但更新失败");
                                    ShowMessage($"患者：{patient.LastName} 已存在,但更新失败");
                                }
                            }
                            else
                            {
                                //创建患者
                                var result = await _patientService.Create(patient);
                                if (result != null)
                                {
                                    matchedPatient = result;
                                    _log.Info($"患者：{patient.LastName}已创建成功");
                                    ShowMessage($"患者：{patient.LastName}已创建成功");
                                }
                                else
                                {
                                    // The failure is audited here, and matchedPatient stays null,
                                    // so the branch at the end of this block audits and reports
                                    // the failure again.
                                    _log.Info($"扫码创建预约失败");
                                    await _userManager.CreateAuditLog(new AuditLog() { Place = "扫码创建预约", Operate = "扫码创建预约失败", Result = "失败" });

                                }
                            }



                            if (matchedPatient != null)
                            {
                                // The QR record's Id becomes the worklist Uid. All three time
                                // fields receive the same UTC instant.
                                worklist.Uid = briteVelQRCode.Id;
                                worklist.Patient = matchedPatient;
                                worklist.PatientId = matchedPatient.ID;
                                worklist.IsArrived = true;
                                worklist.Active = true;
                                worklist.TimeBegin = DateTime.UtcNow;
                                worklist.TimeEnd = DateTime.UtcNow;
                                worklist.TimeArrival = DateTime.UtcNow;

                                // The first serial of the cached devices activated for the current
                                // user becomes the target. With none cached, the scan stops here,
                                // but the patient created or updated above is kept.
                                IEnumerable<string> serialNumbers = FSCache.Get<IEnumerable<Device>>("CurrentUserActivatesDevice").Select(d => d.SerialNumber);
                                if (serialNumbers != null && serialNumbers.Any())
                                {
                                    worklist.TargetDevice = serialNumbers.First();
                                    _log.Info("绑定设备为:" + serialNumbers.First());
                                }
                                else
                                {
                                    ShowMessage("绑定设备为空,请绑定设备!");
                                    _log.Info("绑定设备为空,请绑定设备!");
                                  
                                    return;
                                }
                                if (!string.IsNullOrEmpty(_userManager?.CurrentUser?.InstitutionId))
                                {
                                    // Uses the last id of a comma-separated list; for example,
                                    // "A,B,C" looks up C. The worklist stores that institution's
                                    // ID field, or null when the lookup finds nothing.
                                    // GetLoginInfo uses the first id instead.
                                    string institutionIDStr = _userManager?.CurrentUser?.InstitutionId?.Split(',').LastOrDefault();
                                    var institution = await _institutionService.QueryByInstitutionIdAsync(institutionIDStr);
                                    worklist.InstitutionId = institution?.ID;
                                }

                                // The EDC subject id is used as the worklist id. A found worklist
                                // whose IsDeleted is not false and whose status is not Closed is
                                // reset to Waiting on the current device and forwarded. If that
                                // update fails, or the status is Closed, a new worklist is
                                // created. A found one with IsDeleted false counts as a duplicate
                                // scan and stops.
                                var existWl = await _worklistSvc.GetById(briteVelQRCode.EDCSubjectId);
                                if (existWl != null && existWl.IsDeleted != false)
                                {
                                    if (existWl.Status != WorklistStatus.Closed)
                                    {
                                        existWl.Active = true;
                                        existWl.IsArrived = true;
                                        existWl.Status = WorklistStatus.Waiting;
                                        existWl.TargetDevice = worklist.TargetDevice;
                                        existWl.TimeArrival = DateTime.UtcNow;
                                        var updateResult = await _worklistSvc.Update(existWl);
                                        if (updateResult)
                                        {
                                            ShowMessage($"预约更新成功，预约ID{existWl.Uid}");
                                            _log.Info($"预约更新成功，预约ID{existWl.Uid}");
                                            try
                                            {
                                                // The try only covers scheduling the task.
                                                // Exceptions thrown inside SendWorklistToBOX are not
                                                // caught by this block.
                                                _ = Task.Run(() => SendWorklistToBOX(existWl));
                                            }
                                            catch (Exception ex)
                                            {
                                                _log.Error("SendWorklistToBOX Error：", ex);
                                            }
                                            return;
                                        }
                                    }

                                }
                                else if (existWl != null)
                                {
                                    ShowMessage($"预约已存在 - 预约ID:{existWl.Uid}，请勿重复扫描");
                                    return;
                                }


                                // A worklist is created only when no reusable one was updated and
                                // no duplicate was found. The audit entry is written after the
                                // user message, and both happen before forwarding.
                                var createdWorklistResult = await _worklistSvc.Create(worklist);
                                if (createdWorklistResult != null)
                                {
                                    ShowMessage($"扫码创建预约成功-患者:{patient.LastName} - 病案号:{patient.Code}");
                                    _log.Info($"扫码创建预约成功-患者:{patient.LastName} - 病案号:{patient.Code}");
                                    await _userManager.CreateAuditLog(new AuditLog() { Place = "扫码创建预约", Operate = "扫码创建预约成功", Result = "成功" });

                                    try
                                    {
                                        _ = Task.Run(() => SendWorklistToBOX(createdWorklistResult));
                                    }
                                    catch (Exception ex)
                                    {
                                        _log.Error("SendWorklistToBOX Error：", ex);
                                    }
                                    return;
                                }
                                else
                                {
                                    _log.Info($"扫码创建预约失败");
                                    await _userManager.CreateAuditLog(new AuditLog() { Place = "扫码创建预约", Operate = "扫码创建预约失败", Result = "失败" });
                                    ShowMessage($"扫码创建预约失败");
                                    worklist = null;
                                    patient = null;
                                    matchedPatient = null;
                                }

                            }
                            else
                            {
                                _log.Info($"扫码创建预约失败");
                                await _userManager.CreateAuditLog(new AuditLog() { Place = "扫码创建预约", Operate = "扫码创建预约失败", Result = "失败" });
                                ShowMessage($"扫码创建预约失败");
                            }
                        }
                        else
                        {
                            ShowMessage("无法解析BriteVelQRCode，请检查二维码信息!");
                        }
                        briteVelQRCode = null;
                    }
                    catch (Exception ex)
                    {
                        ShowMessage($"扫码创建预约失败 - {ex.Message}");
                        _log.Error("Scan BriteVel_QRCode Error:", ex);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Scan BriteVel_QRCode Error:", e);
                ShowMessage("Scan BriteVel_QRCode Fail");
            }
        }



        /// <summary>
        /// Forwards only worklists whose TargetDevice contains the text "F8"; any other device gets
        /// no external call.
        /// </summary>
        private void SendWorklistToBOX(Worklist SelectedWorklist )
        {
            if (SelectedWorklist != null &&  true.Equals(SelectedWorklist.TargetDevice.Contains("F8")))
            {
                OpenBoxProcess(SelectedWorklist.Uid, SelectedWorklist.TargetDevice);
            }        
        }
        /// <summary>
        /// Opens the velmetec-box URI through the shell, which starts whatever handler the system
        /// registers for it. It does nothing unless EnableQuickBOXWorklist is on.
        /// </summary>
        private async void OpenBoxProcess(string worklistuid, string deviceSerial)
        {
            try
            {
                if (EnableQuickBOXWorklist)
                {
                    _log.Info("OpenBoxProcess - worklistuid:" + worklistuid + ",deviceSerial:" + deviceSerial);
                    // Waits 100 ms, then builds the URI with the worklist uid and device serial as
                    // query values. For example, uid W1 and serial F8A give
                    // "...worklistId=W1&deviceSerial=F8A".
                    await Task.Delay(100);
                    string fuzzyLink = $"velmetec-box://telvevan.cn/exam/start/v1?worklistId={worklistuid}&deviceSerial={deviceSerial}";
                    Process.Start(new ProcessStartInfo(fuzzyLink) { UseShellExecute = true });
                    _log.Info($"【BOX】： {fuzzyLink}");
                }   
            }
            catch(Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Re-enables file drop, then refreshes the disk and database status at once instead of
        /// waiting for the hourly tick.
        /// </summary>
        private async void UserManager_LoginSuccessedEvent(UserInfo userinfo)
        {
            CanDropFile = true;
            DispatcherTimer_Tick(null, null);
        }

        private void UserManager_LogoutSuccessedEvent(UserInfo obj)
        {
            CanDropFile = false;
        }

        /// <summary>
        /// The two backup events only show success notifications. A license mode change shows a
        /// confirmation on the UI thread, and OK restarts through WinForms and then shuts the WPF
        /// application down. Any other event type is ignored.
        /// </summary>
        private void OnServerEventArrived(object sender, ServerEventArgs e)
        {
            switch (e.EventType)
            {
                case ServerEventType.DataBaseBcakuping:
                    ShowNotification(NotificationType.Success, Telvevan.FSConnect.Localization.Resources.Main_Message_DateBaseBcakuping);
                    break;
                case ServerEventType.DataBaseBcakupComplete:
                    ShowNotification(NotificationType.Success, Telvevan.FSConnect.Localization.Resources.Main_Message_dataBaseBackupComplete);
                    break;
                case ServerEventType.LicenseModeChanged:
                    ExecuteOnUIThread(() =>
                     {
                         if (CustomMessageBox.Show("授权已在其他设备更换为公益模式，请点击确认以重启客户端", "重启确认", MessageBoxButton.OK) == MessageBoxResult.OK)
                         {
                             System.Windows.Forms.Application.Restart();
                             System.Windows.Application.Current.Shutdown();
                         }
                     }, DispatcherPriority.ApplicationIdle);

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each call replaces Dispatcher with a wrapper around the given object's dispatcher.
        /// AutoRemove later uses it to remove notifications on the UI thread.
        /// </summary>
        protected override IViewContainer FindViewContainer(DependencyObject obj)
        {
            Dispatcher = new DispatcherWrapper(obj?.Dispatcher);
            return this;
        }

        /// <summary>
        /// The stored activation info is what CheckLicenseMode and RefreshActivationInfo read, so
        /// it must be assigned before both calls.
        /// </summary>
        private void ServiceManager_Activated(object sender, ActivationEventArgs e)
        {
            ActivationInfo = e.ActivationInfo;
            CheckLicenseMode();
            RefreshActivationInfo();
        }

        /// <summary>
        /// A lost authorization is handled like a user logout: the login window opens and the
        /// process restarts.
        /// </summary>
        private void WebClient_UnauthorizeAccessEvent()
        {
            if (LogoutCommand != null)
                LogoutCommand.Execute(null);
        }


        /// <summary>
        /// Opens the login window first, then attaches the connection handlers, then reads the
        /// database type. As an async void handler, a failure in the last await is not caught here.
        /// </summary>
        private async void ChildWindowService_Ready(object sender, EventArgs e)
        {
            if (OpenLoginCommand != null)
                OpenLoginCommand.Execute(State_Login);
            _log.Info("start to Watch Service Status on MainView ChildWindowService is ready.");
            await WatchServiceStatus();
            CurrentDBType = await _userManager.GetCurrentDBType();
        }

       

        /// <summary>
        /// Recomputed on every read; see GetDeploymentVersion for the order of sources.
        /// </summary>
        public string VersionString => GetDeploymentVersion();

        /// <summary>
        /// Each read also starts a background institution lookup that sets Institution, so binding
        /// refreshes trigger new lookups.
        /// </summary>
        public string LoginInfo => GetLoginInfo();

        /// <summary>
        /// Written by the background task in GetLoginInfo, which raises its change notification
        /// explicitly because this auto-property does not.
        /// </summary>
        public string Institution { get; set;}



        private ChildWindowCommand _settingChildWindowCommand;
        /// <summary>
        /// The settings window command is created once on first read and reused; the title comes
        /// from localized resources at that moment.
        /// </summary>
        public ICommand OpenSettingCommand
        {
            get
            {

                if (_settingChildWindowCommand == null)
                {
                    _settingChildWindowCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                                     new OpenWindowOptions
                                     {
                                         View = "SettingView",
                                         Size = new System.Windows.Size(1020, 720),
                                         Title = Telvevan.FSConnect.Localization.Resources.MainWindow_Button_Setting,
                                         OpenModal = true,
                                         CanClose = true
                                     }));
                }
                return _settingChildWindowCommand;
            }
        }

        private ChildWindowCommand _networkWindowCommand;
        /// <summary>
        /// The window cannot be closed by the user. When it reports a true result, the login window
        /// is reopened and a LogoutSuccess message goes to subscribers.
        /// </summary>
        public ICommand OpenNetworkViewCommand
        {
            get
            {
                if (_networkWindowCommand == null)
                {
                    _networkWindowCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                                     new OpenWindowOptions
                                     {
                                         View = "NetworkView",
                                         Size = new System.Windows.Size(600, 360),
                                         OpenModal = true,
                                         CanClose = false,
                                         Callback = r =>
                                         {
                                             if (r.Result == true)
                                             {
                                                 OpenLoginCommand.Execute(State_Login);
                                                 _messageEvent.Send(new MessageEventModel() { Data = "LogoutSuccess" });
                                             }
                                         }
                                     }));
                }
                return _networkWindowCommand;
            }
        }

        /// <summary>
        /// Guards against opening the activation wizard again on every reconnect while it is still
        /// open. Set when the wizard opens from ServiceConnected and cleared by the wizard's
        /// callback when it closes.
        /// </summary>
        private bool _activationWindowOpened = false;

        private ChildWindowCommand _activationChildWindowCommand;
        public ICommand OpenActivationCommand
        {
            get
            {
                if (_activationChildWindowCommand == null)
                {
                    _activationChildWindowCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                                     new OpenWindowOptions
                                     {
                                         View = "ActivationView",
                                         Size = new System.Windows.Size(600, 360),
                                         Title = Telvevan.FSConnect.Localization.Resources.Title_ChildWindow_Activation_Wizard,
                                         OpenModal = true,
                                         CanClose = true,
                                         Callback = r =>
                                         {
                                             _activationWindowOpened = false;
                                         }
                                     }));
                }
                return _activationChildWindowCommand;
            }
        }

        private ChildWindowCommand _loginChildWindowCommand;
        /// <summary>
        /// Reading this property has side effects: each get sets _isLoginView to true, caches it
        /// for three hours and re-raises ShowLanguageBar, even when the caller only checks for
        /// null. The login window's callback clears the flag and then offers the day-tip window.
        /// </summary>
        public ICommand OpenLoginCommand
        {
            get
            {
                if (_loginChildWindowCommand == null)
                {
                    _loginChildWindowCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                                     new OpenWindowOptions
                                     {
                                         FullScreen = true,
                                         View = "LoginView",
                                         Size = new System.Windows.Size(600, 360),
                                         Title = string.Empty,
                                         OpenModal = true,
                                         CanClose = false,
                                         Callback = r =>
                                         {
                                             _isLoginView = false;
                                             FSCache.Set("isLoginView", _isLoginView, TimeSpan.FromHours(3));
                                             RaisePropertyChanged("LoginInfo");
                                             RaisePropertyChanged("ShowLanguageBar");
                                             // OpenLoginDayTipCommand may return null, so the
                                             // null-conditional call skips it. Reading the
                                             // property already records today's date.
                                             OpenLoginDayTipCommand?.Execute(null);
                                         }
                                     }));
                }
                _isLoginView = true;
                FSCache.Set("isLoginView", _isLoginView, TimeSpan.FromHours(3));
                RaisePropertyChanged("ShowLanguageBar");
                return _loginChildWindowCommand;
            }
        }
        private ChildWindowCommand _loginDayTipChildWindowCommand;
        public ICommand OpenLoginDayTipCommand
        {
            // Returns null, so nothing opens, unless IsObbeVik is cached or when the tip was
            // already shown today. Today's date is written when the command is handed out, before
            // the window appears.
            get
            {
                if (!FSCache.Get<bool>("IsObbeVik"))
                    return null;
                // The date of the last shown tip lives in a text file under the local application
                // data folder, shared by every instance on this machine and user.
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string folderPath = Path.Combine(localAppData, "TELVEVAN_SHENZHEN");
                string lastDayTipPath = Path.Combine(folderPath, "lastdaytip.txt");
                DateTime lastDayTip = DateTime.MinValue;
                if (File.Exists(lastDayTipPath))
                {
                    string content = File.ReadAllText(lastDayTipPath).Trim();
                    // Missing or unparsable content leaves lastDayTip at MinValue, so the tip is
                    // offered.
                    if (DateTime.TryParse(content, out DateTime parsedDate))
                    {
                        lastDayTip = parsedDate;
                    }
                }
                _log.Info($"{lastDayTip}  toDat {DateTime.Today} ");
                // The file stores only a date, so a value written today parses to midnight and
                // equals DateTime.Today exactly.
                if (DateTime.Today == lastDayTip) // 已经提示过
                    return null;
                if (_loginDayTipChildWindowCommand == null)
                {
                    _loginDayTipChildWindowCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                                     new OpenWindowOptions
                                     {
                                         FullScreen = false,
                                         View = "DayTipView",
                                         Size = new System.Windows.Size(915, 688),
                                         Title = string.Empty,
                                         OpenModal = true,
                                         CanClose = true,
                                         Callback = r =>

                                         {
                                         }
                                     }));
                }
                _log.Info($"{lastDayTip}  toDat {DateTime.Today} save ");
                try
                {
                    Directory.CreateDirectory(folderPath);
                    // Written in yyyy-MM-dd form. A write failure is logged, and the command is
                    // still returned, so the tip shows but may appear again the same day.
                    File.WriteAllText(lastDayTipPath, DateTime.Today.ToString("yyyy-MM-dd"));
                }
                catch (Exception ex)
                {
                    _log.Error("写入最后提醒日期失败: " + ex.Message);
                }

                return _loginDayTipChildWindowCommand;
            }
        }
        private ICommand _logoutCommand;
        /// <summary>
        /// Opens the login window, broadcasts LogoutSuccess, writes the audit entry on the thread
        /// pool and calls Logout without awaiting it. It then starts a hidden cmd.exe that
        /// relaunches the path of the assembly holding this class and shuts the current application
        /// down. If starting the relauncher fails, a message box reports it and the process keeps
        /// running.
        /// </summary>
        public ICommand LogoutCommand
        {
            get
            {
                if (_logoutCommand == null)
                {
                    _logoutCommand = new RelayCommand(() =>
                    {
                        if (OpenLoginCommand != null) OpenLoginCommand.Execute(State_Login);
                        _messageEvent.Send(new MessageEventModel() { Data = "LogoutSuccess" });
                      
                        _ =Task.Run(async () =>
                        {
                            await _userManager.CreateAuditLog(new AuditLog() { Place = "用户登录登出", Operate = "用户退出系统成功", Result = "成功" });

                        });
                        _userManager.Logout();
                        try
                        {
                            string appPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

                            // The one-second timeout gives the current process time to shut down
                            // before the relaunch. The && means the path runs only if the timeout
                            // command succeeds.
                            int delaySeconds =1;

                            _log.Info("RestartApplication Path:" + appPath);

                            Process.Start(new ProcessStartInfo()
                            {
                                FileName = "cmd.exe",
                                Arguments = $"/C timeout /T {delaySeconds} /NOBREAK && \"{appPath}\"",
                                WindowStyle = ProcessWindowStyle.Hidden,
                                CreateNoWindow = true
                            });

                            System.Windows.Application.Current.Shutdown();
                        }
                        catch (Exception ex)
                        {
                            CustomMessageBox.Show("延迟重启失败: " + ex.Message);
                        }

                    }, false);
                }
                return _logoutCommand;
            }
        }

        private ICommand _closeCommand;
        /// <summary>
        /// Asks for confirmation first. Only a Yes answer shuts the application down, scheduled at
        /// idle priority.
        /// </summary>
        public ICommand CloseWindowCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    _closeCommand = new RelayCommand(() =>
                    {
                        CloseWindow();
                    }, false);
                }
                return _closeCommand;
            }
        }

        private void CloseWindow()
        {
            if (CustomMessageBox.Show(Telvevan.FSConnect.Localization.Resources.ConfirmCloseWindow, Telvevan.FSConnect.Localization.Resources.UserConfirm, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ExecuteOnUIThread(() =>
                {
                    Close();
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private void Close()
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// True from the moment OpenLoginCommand is read until the login window's callback runs.
        /// While it is true, the idle, migration and MySQL checks and the disconnect handler skip
        /// their actions.
        /// </summary>
        private bool _isLoginView;

        /// <summary>
        /// Only attaches handlers; its body awaits nothing. Every call adds another set of
        /// handlers, and ChildWindowService_Ready is where it is called.
        /// </summary>
        private async Task WatchServiceStatus()
        {
            // On disconnect, the flag and status bar update at once. A background task then waits
            // six seconds, giving the service time to come back, and opens the network window only
            // if a ping still fails and the user is not on the login view.
            _serviceManager.ServiceDisconnected += (object s, EventArgs a) =>
            {
                IsServerConnected = false;
                ShowMessage(Telvevan.FSConnect.Localization.Resources.Message_Service_Disconnected);
                UpdateStatusBar();
                _ = Task.Run(async () =>
                 {
                     if (!_isLoginView)
                     {
                         await Task.Delay(TimeSpan.FromSeconds(6));

                         if (!await _serviceManager.PingAsync())
                         {
                             _log.Warning("服务器断开连接!!!");

                             ExecuteOnUIThread(() =>
                             {
                                 OpenNetworkViewCommand?.Execute(this);
                             }, DispatcherPriority.ApplicationIdle);

                         }
                     }

                 });

            };
            // Sets the flag whether or not a user is logged in. A null activation info counts as
            // not activated and opens the activation wizard once. Otherwise only the status bar is
            // refreshed.
            _serviceManager.ServiceConnected += async (object s, EventArgs a) =>
            //IsServerConnected变为true的地方
            //无论登录与否都会设置为true
            {
                IsServerConnected = true;
                //如果出现其他原因连接断开，可能会出现不会重新打开激活界面的情况
                if (!((await _serviceManager.GetActivationInfoAsync())?.IsActivated ?? false))
                {
                    ExecuteOnUIThread(() =>
                    {
                        if (!_activationWindowOpened)
                        {
                            OpenActivationCommand?.Execute("QueryActivationInfoOnOpen");
                            _activationWindowOpened = true;
                        }
                    }, DispatcherPriority.ApplicationIdle);
                }

                else
                {
                    UpdateStatusBar();
                }
            };
            // Status changes refresh the status bar only when the current user is logged in.
            _userManager.StatusChagned += (object s, EventArgs e) =>
            {
                if (_userManager?.CurrentUser?.Status == UserStatus.Login)
                {
                    UpdateStatusBar();
                }
            };
        }

        /// <summary>
        /// Starts a fire-and-forget lookup of the first institution id in the user's list and sets
        /// Institution to its IssueTo, or empty when none is found. The returned text depends only
        /// on status. For example, UserName op1 with RoleName Admin in Login status gives
        /// "op1(Admin) " followed by the localized logged-on text. Any other status gives the
        /// not-logged-in text.
        /// </summary>
        private string GetLoginInfo()
        {
            if (_userManager?.CurrentUser != null)
            {
                var a = Task.Run(async () =>
                {
                    string institutionIDStr = _userManager?.CurrentUser?.InstitutionId?.Split(',').FirstOrDefault();
                    var institution = await _institutionService.QueryByInstitutionIdAsync(institutionIDStr);
                    if(institution != null)
                    {
                        Institution = institution.IssueTo;
                    }
                    else
                    {
                        Institution = string.Empty;
                    }
                    
                    RaisePropertyChanged("Institution");
                });
            }
            if (_userManager?.CurrentUser?.Status != null)
            {
                switch (_userManager?.CurrentUser.Status)
                {
                    case UserStatus.Login:
                        return _userManager?.CurrentUser?.UserName + "(" + _userManager?.CurrentUser?.RoleName + ") " + Telvevan.FSConnect.Localization.Resources.LoginView_Status_Logon;
                    case UserStatus.Locked:
                        return _userManager?.CurrentUser?.UserName + "(" + _userManager?.CurrentUser?.RoleName + ") " + Telvevan.FSConnect.Localization.Resources.LoginView_Status_Locked;
                    default:
                        break;
                }
            }
            return Telvevan.FSConnect.Localization.Resources.LoginView_Status_NotLogin ?? "";
        }

        private string GetDeploymentVersion()
        {
            string deploymentVersion = VersionHelper.GetClickOnceAppVersion();
            if (!string.IsNullOrEmpty(deploymentVersion))
            {
                return "v" + deploymentVersion;
            }

            // fallback到MSI版本判断
            deploymentVersion = VersionHelper.GetInstalledAppVersion("VelmeTec CONNECT 数据管理软件");
            if (!string.IsNullOrEmpty(deploymentVersion))
            {
                return "v" + deploymentVersion;
            }

            else
                return string.Format("v{0}", Assembly.GetExecutingAssembly().GetName().Version);
        }

        private bool _isServerConnected = false;
        /// <summary>
        /// Set only by the service connect and disconnect handlers, and read by UpdateStatusBar to
        /// choose its texts.
        /// </summary>
        public bool IsServerConnected
        {
            get
            {
                return _isServerConnected;
            }
            set
            {
                if (_isServerConnected != value)
                {
                    _isServerConnected = value;
                    this.OnPropertyChanged("IsServerConnected");
                }
            }
        }

        private ActivationInfo _activationInfo;
        public ActivationInfo ActivationInfo
        {
            get
            {
                return _activationInfo;
            }
            set
            {
                if (_activationInfo != value)
                {
                    _activationInfo = value;
                    this.OnPropertyChanged("ActivationInfo");
                }
            }
        }
        /// <summary>
        /// Within this class it is only ever set to true, by CheckLicenseMode. When true, the idle
        /// check uses a fixed 10800 seconds instead of the configured limit.
        /// </summary>
        public bool IsTrialLicense { get; set; }
        /// <summary>
        /// The license's Version text holds a JSON payload. Trial mode enables QR code login and
        /// marks the session as trial. A blank Version skips the check entirely.
        /// </summary>
        private void CheckLicenseMode()
        {
            if (!string.IsNullOrWhiteSpace(ActivationInfo?.License?.Version))
            {
                LicensePayload licensePayload = JsonConvert.DeserializeObject<LicensePayload>(ActivationInfo?.License?.Version);
                if (licensePayload != null && licensePayload.LicenseMode == LicenseModeEnum.Trial)
                {
                    EnableQRCodeLogin = true;
                    IsTrialLicense = true;
                }
            }

        }

       



        private string _statusBarMessage;
        public string StatusBarMessage
        {
            get { return _statusBarMessage; }
            set
            {
                if (_statusBarMessage != value)
                {
                    _statusBarMessage = value;
                    RaisePropertyChanged("StatusBarMessage");
                }
            }
        }

        private string _serverConnectStatusMessage;
        public string ServerConnectStatusMessage
        {
            get { return _serverConnectStatusMessage; }
            set
            {
                if (_serverConnectStatusMessage != value)
                {
                    _serverConnectStatusMessage = value;
                    RaisePropertyChanged("ServerConnectStatusMessage");
                }
            }
        }

        private string _activationStatusMessage;
        public string ActivationStatusMessage
        {
            get { return _activationStatusMessage; }
            set
            {
                if (_activationStatusMessage != value)
                {
                    _activationStatusMessage = value;
                    RaisePropertyChanged("ActivationStatusMessage");
                }
            }
        }

        /// <summary>
        /// The two messages are built in separate try blocks, so a failure building one does not
        /// stop the other. Each value is handed to ExecuteOnUIThread and assigned at idle priority.
        /// The status bar text is empty while connected.
        /// </summary>
        private async void UpdateStatusBar()
        {

            try
            {
                string statusBarMessage = string.Empty;
                if (!IsServerConnected)
                {
                    statusBarMessage = Telvevan.FSConnect.Localization.Resources.Server_Connect_Status_Disconnected ?? "";
                }
                _log.Debug(statusBarMessage);
                ExecuteOnUIThread(m =>
                {
                    StatusBarMessage = m;
                }
                , statusBarMessage
                , DispatcherPriority.ApplicationIdle);

            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }


            try
            {
                string serverConnectStatusMessage = string.Empty;
                if (IsServerConnected)
                {
                    // While connected, the text includes the endpoint; for example, endpoint
                    // "srv:8080" gives the localized connected text followed by "(srv:8080)".
                    serverConnectStatusMessage = string.Concat(Telvevan.FSConnect.Localization.Resources.Server_Connect_Status_Connected, "(", _serviceManager.GetServiceEndpoint(), ")");
                }
                else
                {
                    serverConnectStatusMessage = Telvevan.FSConnect.Localization.Resources.Server_Connect_Status_Disconnected ?? "";
                }

                ExecuteOnUIThread(m =>
                {
                    ServerConnectStatusMessage = m;
                }
                , serverConnectStatusMessage
                , DispatcherPriority.ApplicationIdle);

            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }



        private void RefreshActivationInfo()
        {
            // Missing activation or license data turns the issuer and device count into empty
            // text, leaving just the labels and "()".
            string formatedRemark = Telvevan.FSConnect.Localization.Resources.Label_Activation_Status + Telvevan.FSConnect.Localization.Resources.Activation_Item_IssueTo + ActivationInfo?.License?.IssueTo + "(" + ActivationInfo?.License?.VelmeTecDevices + ")";
            
            ExecuteOnUIThread((m) =>
            {
                ActivationStatusMessage = m;
            },
            formatedRemark,
            DispatcherPriority.ApplicationIdle);
        }



        /// <summary>
        /// Reads the Name member of the "share" info through dynamic binding. If the returned
        /// object has no such member, a runtime binder exception reaches the caller.
        /// </summary>
        private async Task<string> GetShareFolderInfo()
        {
            var shareFolder = await _configService.GetInfo("share");
            return (string)((dynamic)shareFolder).Name;
        }

        public void Close(bool? result)
        {
        }

        public ObservableCollection<Notification> Notifications
        {
            get { return _notifications; }
            set { _notifications = value; }
        }

        /// <summary>
        /// Returns the notification's ID so a caller can remove it early. The removal task is
        /// started and not awaited.
        /// </summary>
        int IViewContainer.ShowNotification(NotificationType type, string title, string content)
        {
            var notification = new Notification(this, type, title, content);
            Notifications.Add(notification);
            AutoRemove(notification).Forget();
            return notification.ID;
        }

        /// <summary>
        /// Exception notifications stay for 5000 ms and every other type for 2000 ms. Removal is
        /// dispatched at Background priority through the Dispatcher set by FindViewContainer,
        /// because the bound collection must change on the UI thread.
        /// </summary>
        private async Task AutoRemove(Notification notification)
        {
            if (notification == null)
                throw new ArgumentNullException("notification");
            switch (notification.Type)
            {
                case NotificationType.Exception:
                    {
                        await Task.Delay(5000);
                        break;
                    }
                default:
                    {
                        await Task.Delay(2000);
                        break;
                    }
            }
            await Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<Notification>(n =>
                {
                    RemoveNotification(n.ID);
                }), notification);
        }

        /// <summary>
        /// An unknown or already removed ID is ignored; with duplicate IDs only the first match
        /// goes.
        /// </summary>
        public void RemoveNotification(int id)
        {
            var n = Notifications.FirstOrDefault(
                notification => notification.ID == id);
            if (n != null)
            {
                Notifications.Remove(n);
            }
        }

        /// <summary>
        /// 进入临床观察
        /// </summary>
        private ChildWindowCommand _clinicalWindowCommand;
        /// <summary>
        /// Opens the clinical research module view as a modal 1024 by 600 child window. The command
        /// is cached after the first read, and its callback does nothing.
        /// </summary>
        public ICommand OpenClinicalCommand
        {
            get
            {
                if (_clinicalWindowCommand == null)
                {
                    _clinicalWindowCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                                     new OpenWindowOptions
                                     {
                                         View = "ClinicalResearchModuleClinicalResearchView",
                                         Size = new System.Windows.Size(1024,600),
                                         Title = Telvevan.FSConnect.Localization.Resources.Title_ChildWindow_Clinical_Research,
                                         OpenModal = true,
                                         CanClose = true,
                                         Callback = r =>
                                         {
                                             
                                         }
                                     }));
                }
                return _clinicalWindowCommand;
            }
        }

        private IView _connectivityView;
        private IView _messageMgrView;
        private IView _messageTemplateMgrView;
        private IView _quartzTaskView;

        public IView ConnectivityManagementView
        {
            get { return _connectivityView; }
            set
            {
                if (_connectivityView != value)
                {
                    _connectivityView = value;
                    RaisePropertyChanged("ConnectivityManagementView");
                }
            }
        }
        public IView MessageManagementView
        {
            get { return _messageMgrView; }
            set
            {
                if (_messageMgrView != value)
                {
                    _messageMgrView = value;
                    RaisePropertyChanged("MessageManagementView");
                }
            }
        }

        public IView MessageTemplateManagementView
        {
            get { return _messageTemplateMgrView; }
            set
            {
                if (_messageTemplateMgrView != value)
                {
                    _messageTemplateMgrView = value;
                    RaisePropertyChanged("MessageTemplateManagementView");
                }
            }
        }

        public IView QuartzTaskView
        {
            get { return _quartzTaskView; }
            set
            {
                if (_quartzTaskView != value)
                {
                    _quartzTaskView = value;
                    RaisePropertyChanged("QuartzTaskView");
                }
            }
        }


        public object Payload { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Assigned only in FindViewContainer; AutoRemove depends on it being set before a
        /// notification's delay ends.
        /// </summary>
        public IDispatcher Dispatcher { get; private set; }


        private object _selectedConfigurationView;
        /// <summary>
        /// Activates the chosen view among those in the Configuration region and deactivates the
        /// rest there.
        /// </summary>
        public object SelectedConfigurationView
        {
            get
            {
                return _selectedConfigurationView;
            }
            set
            {
                if (_selectedConfigurationView != value)
                {
                    _selectedConfigurationView = value;
                    ActiveView(REGION_CONFIGURATION, _selectedConfigurationView as IActiveAware);
                    RaisePropertyChanged("SelectedConfigurationView");
                }
            }
        }

        private object _selectedDataManagementView;
        /// <summary>
        /// One selection drives three regions: in each, the view whose data context is the
        /// selection becomes active and all others become inactive.
        /// </summary>
        public object SelectedDataManagementView
        {
            get
            {
                return _selectedDataManagementView;
            }
            set
            {
                if (_selectedDataManagementView != value)
                {
                    _selectedDataManagementView = value;
                    ActiveView(REGION_DataMagr, _selectedDataManagementView as IActiveAware);
                    ActiveView(REGION_ReportStat, _selectedDataManagementView as IActiveAware);
                    ActiveView(REGION_DataReport, _selectedDataManagementView as IActiveAware);
                    RaisePropertyChanged("SelectedDataManagementView");
                }
            }
        }

        private object _selectedConnectivityView;
        public object SelectedConnectivityView
        {
            get
            {
                return _selectedConnectivityView;
            }
            set
            {
                if (_selectedConnectivityView != value)
                {
                    _selectedConnectivityView = value;
                    ActiveView(REGION_CONNECTIVITY, _selectedConnectivityView as IActiveAware);
                    RaisePropertyChanged("SelectedConnectivityView");
                }
            }
        }

        private object _selectedMainView;
        /// <summary>
        /// Applies the selection to both the Main and DataStatistics regions, so the statistics
        /// view is deactivated whenever a Main tab is chosen.
        /// </summary>
        public object SelectedMainView
        {
            get
            {
                return _selectedMainView;
            }
            set
            {
                if (_selectedMainView != value)
                {
                    _selectedMainView = value;
                    ActiveView(REGION_MAIN, _selectedMainView as IActiveAware);
                    ActiveView(REGION_DataStat, _selectedMainView as IActiveAware);
                    RaisePropertyChanged("SelectedMainView");
                }
            }
        }

        bool _isTabletMode = false;
        /// <summary>
        /// Read from configuration in the constructor. Init uses it to remove window chrome.
        /// </summary>
        public bool IsTabletMode
        {
            get { return _isTabletMode; }
            set
            {
                _isTabletMode = value;
                RaisePropertyChanged("IsTabletMode");
            }
        }

        bool _isObbevik = false;
        /// <summary>
        /// The getter reads the cached flag, not _isObbevik, so a set raises the change
        /// notification while the value read back still comes from the cache.
        /// </summary>
        public bool IsObbeVik
        {
            get { return FSCache.Get<bool>("IsObbeVik"); }
            set
            {
                _isObbevik = value;
                RaisePropertyChanged("IsObbeVik");
            }
        }

        /// <summary>
        /// A new command wrapping OnDisplayLanguageChanged is created on every read.
        /// </summary>
        public ICommand SelectedLanguageChangedCommand
        {
            get
            {
                return new RelayCommand(OnDisplayLanguageChanged);

            }
        }
        /// <summary>
        /// Mirrors _isLoginView. The language bar shows only while the login window is up, and
        /// change notifications come from OpenLoginCommand and its callback.
        /// </summary>
        public bool ShowLanguageBar { get { return _isLoginView; } }
        private Language _displayLanguage;
        public Language DisplayLanguage
        {
            get { return _displayLanguage; }
            set
            {
                if (_displayLanguage != value)
                {
                    _displayLanguage = value;
                    RaisePropertyChanged("DisplayLanguage");
                }
            }
        }
        private IEnumerable<EnumMemberViewModel> _displayLanguages;
        public IEnumerable<EnumMemberViewModel> DisplayLanguages
        {
            get
            {
                if (_displayLanguages == null)
                {
                    _displayLanguages = EnumDataSource.FromType<Language>();
                }

                return _displayLanguages;
            }
        }
        /// <summary>
        /// True when the configured language differs from the language manager's current one, for
        /// example after a new value is saved but before the restart takes effect.
        /// </summary>
        public bool DisplayLanguageChanged
        {
            get
            {
                var key = "DisplayLanguage";
                var originalValue = _configuration?.GetEnumValue<Language>(key);

                return !(originalValue == _langManager.CurrentLanguage);
            }
        }



        /// <summary>
        /// The prompt uses the culture of the newly selected language. The value is saved only
        /// after the message box is dismissed, and the application then restarts through WinForms
        /// and shuts WPF down.
        /// </summary>
        private void OnDisplayLanguageChanged()
        {
            var lang = DisplayLanguage;
            var culture = _langManager.GetCulture(lang);
            var message = Telvevan.FSConnect.Localization.Resources.ResourceManager.GetString("Message_RestartToChangeLanguage", culture);
            var title = Telvevan.FSConnect.Localization.Resources.ResourceManager.GetString("Watermark_SelectDisplayLanguage", culture);
            CustomMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            _configuration.SetValue("DisplayLanguage", lang.ToString());
            _configuration.Save();
            System.Windows.Forms.Application.Restart();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// For each view in the region, dispatches work to the UI thread at idle priority. The view
        /// whose data context is the same object as activeAware becomes active; every other
        /// IActiveAware view becomes inactive. A selection that is not IActiveAware arrives as null
        /// and deactivates them all. Views without an IActiveAware data context are left alone.
        /// </summary>
        private void ActiveView(string region, IActiveAware activeAware)
        {
            IList<IView> views;
            if (_regions.TryGetValue(region, out views))
            {
                foreach (var view in views)
                {
                    ExecuteOnUIThread(() =>
                    {
                        var aware = view.DataContext as IActiveAware;
                        if (aware != null)
                        {
                            if (aware != activeAware)
                            {
                                aware.IsActive = false;
                            }
                            else
                            {
                                activeAware.IsActive = true;
                            }
                        }
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
        }

        /// <summary>
        /// The first call for a region creates its list and then calls itself once to add. Adding
        /// the same view twice stores it twice.
        /// </summary>
        private void AddView(string region, IView view)
        {
            IList<IView> r;
            if (_regions.TryGetValue(region, out r))
            {
                r.Add(view);
            }
            else
            {
                _regions.Add(region, new List<IView>());
                AddView(region, view);
            }
        }

        /// <summary>
        /// Files are uploaded one at a time, and only names ending in .fibx or .fibx2, ignoring
        /// case, are sent. After each completed upload, while EnableClientSendFileToServer is on,
        /// it waits a second and then deletes or moves the file. The success notification appears
        /// whenever the loop ends without an exception, whatever the per-file results. An exception
        /// stops the remaining files.
        /// </summary>
        public async Task UploadFile(string[] files)
        {
            try
            {
                IsBusy = true;
                CanDropFile = false;
                BusyContent = Telvevan.FSConnect.Localization.Resources.Label_UploadingExamFile;

                int uploaded = 0;
                foreach (var item in files)
                {
                    string extension = Path.GetExtension(item);
                    if (string.Equals(".fibx", extension, StringComparison.OrdinalIgnoreCase) || string.Equals(".fibx2", extension, StringComparison.OrdinalIgnoreCase))
                    {
                        var result = await UploadExamFile(item);
                        // A file whose chunks still failed after the retries returns
                        // IsUploadCompleted false and stays where it is.
                        if (true.Equals(result.IsUploadCompleted))
                        {
                            uploaded++;
                            if (EnableClientSendFileToServer)
                            {
                                _log.Info("上传 " + item + "文件成功");
                                await Task.Delay(1000);
                                if (EnableDeleteBoxFibx)
                                {

                                    if (System.IO.File.Exists(item))
                                    {
                                        System.IO.File.Delete(item);
                                    }
                                }
                                else
                                {
                                    //　获取文件名
                                    string fileName = Path.GetFileName(item);
                                    //　指定移动目标文件夹
                                    string destinationFolder = Path.Combine(_clientWorkSpace.Root.FullName, "BOXFibxBackup");
                                    // 确保目标文件夹存在
                                    if (!Directory.Exists(destinationFolder))
                                    {
                                        Directory.CreateDirectory(destinationFolder);
                                    }
                                    // 目标文件路径
                                    string destinationFilePath = Path.Combine(destinationFolder, fileName??"");
                                    // 移动文件
                                    FileInfo originalFileInfo = new FileInfo(item);
                                    if (originalFileInfo.Exists)
                                    {
                                        // 取消只读属性（如果需要）
                                        if (originalFileInfo.IsReadOnly)
                                        {
                                            originalFileInfo.IsReadOnly = false;
                                        }

                                        // 如果目标文件已存在，则先删除掉它
                                        FileInfo destinationFileInfo = new FileInfo(destinationFilePath);
                                        if (destinationFileInfo.Exists)
                                        {
                                            // 取消只读属性（如果需要）
                                            if (destinationFileInfo.IsReadOnly)
                                            {
                                                destinationFileInfo.IsReadOnly = false;
                                            }
                                            // 删除原始目标文件
                                            destinationFileInfo.Delete();
                                        }
                                        // 移动文件并覆盖
                                        originalFileInfo.MoveTo(destinationFilePath);
                                    }
                                }

                            }
                        }

                    }
                }

                ShowNotification(NotificationType.Success, Telvevan.FSConnect.Localization.Resources.Label_UploadExamFileSuccess);
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
            finally
            {
                IsBusy = false;
                CanDropFile = true;
            }
        }

        /// <summary>
        /// Sends the file in 512 KiB parts, each base64-encoded with its order and the total count.
        /// A server reply of IsUploadCompleted ends the upload, IsUploadSuccess moves to the next
        /// part, and anything else resends the same part. The fourth failure in a row returns that
        /// failed result. The token is checked before each part.
        /// </summary>
        private async Task<UploadResult> UploadExamFile(string file, CancellationToken? token = null)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(file);
            }

            int numBytes = 524288; // 0.5MB
            int numBytesToRead = 0;
            int total = 0;
            int numPart = 0;
            byte[] bytes = null;
            int retry = 0;
            UploadResult uploadResult = null;

            using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                numBytesToRead = (int)fileStream.Length;
                // For example, 1,200,000 bytes gives floor(2.29) + 1 = 3 parts: 524,288, 524,288
                // and 151,424 bytes.
                total = (int)(Math.Floor(fileStream.Length * 1.0 / numBytes) + 1);
                _log.Debug($"The fibx {file} will be splitted into {total} parts");

                while (numBytesToRead > 0)
                {
                    if (token != null && token.Value.IsCancellationRequested)
                    {
                        token.Value.ThrowIfCancellationRequested();
                    }

                    #region Get bytes
                    int length = numBytes;
                    // Nothing is read while retrying, so the buffer from the failed attempt is
                    // resent as it is.
                    if (retry == 0)
                    {
                        // The final short part gets a fresh array of exactly the remaining size,
                        // so the base64 text covers only those bytes, for example 151,424 of them.
                        if (numBytesToRead < numBytes)
                        {
                            length = numBytesToRead;
                            bytes = null;
                        }
                        if (bytes == null)
                        {
                            bytes = new byte[length];
                        }
                        else
                        {
                            Array.Clear(bytes, 0, bytes.Length);
                        }
                        fileStream.Read(bytes, 0, length);
                    }
                    #endregion

                    string streamString = Convert.ToBase64String(bytes, 0, bytes.Length);
                    FibxChunck chunk = new FibxChunck()
                    {
                        FibxStream = streamString,
                        FileName = file,
                        Order = numPart,
                        Total = total
                    };
                    uploadResult = await _examService.UploadFibxChunk(chunk);
                    if (uploadResult.IsUploadCompleted)
                    {
                        _log.Info("fibx uploaded success " + uploadResult.FileName);
                        return uploadResult;
                    }
                    else if (uploadResult.IsUploadSuccess)
                    {
                        retry = 0;
                        // Subtracts a full part size even after the last short part, so the count
                        // goes to zero or below and ends the loop; 151,424 minus 524,288 is
                        // negative.
                        numBytesToRead -= numBytes;
                        numPart++;
                    }
                    else
                    {
                        if (retry < 3)
                        {
                            _log.Error("fibx chunk upload failed. file:" + uploadResult.FileName + " error:" + uploadResult.Error);
                            retry++;
                            _log.Info($"fibx chunk uploaded retry the {retry} time. {file}");
                        }
                        else
                        {
                            _log.Error($"fibx chunk upload failed with retry {retry} times. file:{uploadResult.FileName} error:{uploadResult.Error}");
                            return uploadResult;
                        }
                    }
                }
            }

            // Reached when the parts run out without a completed reply; the last part's result is
            // returned as it stands.
            return uploadResult;
        }

        /// <summary>
        /// After base initialisation, tablet mode removes the window's title bar and border when
        /// the view is a Window.
        /// </summary>
        public override void Init(IView view)
        {
            base.Init(view);
            if (IsTabletMode)
            {
                if (view is Window window)
                    window.WindowStyle = WindowStyle.None;
            }
        }



        /// <summary>
        /// Also decodes base64 JSON, but requires Id and ChannelId. Id becomes the patient code and
        /// ChannelId the first name. Patients are matched by code, taking the highest ID. The
        /// worklist reused is this patient's one with the latest arrival time, and a worklist that
        /// already has an exam uid never blocks a new one. A failed patient creation is audited and
        /// returns without a message.
        /// </summary>
        private async Task ScanLORLAREN_QRCode(string content)
        {
            try
            {

                // 解析来自CQSGCC的二维码数据
                if (!string.IsNullOrEmpty(content))
                {
                    try
                    {
                        string jsonStr = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(content));
                        _log.Info("LORLAREN CheckQRCode:" + jsonStr);
                        LorlarenQRCode qrCode = JsonConvert.DeserializeObject<LorlarenQRCode>(jsonStr);

                        if (qrCode != null && !string.IsNullOrWhiteSpace(qrCode.Id) && !string.IsNullOrWhiteSpace(qrCode.ChannelId))
                        {
                            var patient = new Patient();
                            patient.Code = qrCode.Id;
                            patient.FirstName = qrCode.ChannelId;

                            if (qrCode.Gender == null)
                            {
                                patient.Gender = (Telvevan.Core.Data.Gender?)Telvevan.Core.Data.Gender.Unknown;
                            }
                            else
                            {
                                try
                                {
                                    patient.Gender = (Telvevan.Core.Data.Gender?)Enum.Parse(typeof(Telvevan.Core.Data.Gender), qrCode.Gender.ToString());
                                }
                                catch (ArgumentException)
                                {
                                    patient.Gender = (Telvevan.Core.Data.Gender?)Telvevan.Core.Data.Gender.Unknown;
                                }
                            }

                            if (qrCode.BirthDate != null)
                            {
                                patient.DateOfBirth = qrCode.BirthDate.Value.ToDateTime().ToUniversalTime();
                            }

                            // 尝试通过 Id 查找患者信息
                            var patientsByCode = await _patientService.Query(p => p.Code == qrCode.Id, false);

                            Patient matchedPatient = null;
                            if (patientsByCode != null && patientsByCode.Any())
                            {
                                // Only gender, birth date and first name are overwritten on the
                                // matched patient; the code already matches.
                                matchedPatient = patientsByCode.OrderByDescending(p => p.ID).FirstOrDefault();
                                matchedPatient.Gender = patient.Gender;
                                matchedPatient.DateOfBirth = patient.DateOfBirth;
                                matchedPatient.FirstName = patient.FirstName;

                                var updateResult = await _patientService.Update(new Tuple<Patient, string>(matchedPatient, UserInfo.SessionID));
                                if (updateResult)
                                {
                                    _log.Info($"患者：ID：{matchedPatient.ID}已存在,已更新");
                                    ShowMessage($"患者：ID：{matchedPatient.ID}已存在,已更新");
                                }
                                else
                                {
                                    _log.Info($"患者：ID：{matchedPatient.ID} 已存在，但更新失败");
                                    ShowMessage($"患者：ID：{matchedPatient.ID} 已存在,但更新失败");
                                }
                            }
                            else
                            {
                                // 创建患者信息
                                var result = await _patientService.Create(patient);
                                if (result == null)
                                {
                                    await _userManager.CreateAuditLog(new AuditLog() { Place = "扫码创建预约", Operate = "扫码创建预约失败", Result = "失败" });
                                    return;
                                }
                                else
                                {
                                    matchedPatient = result;
                                    _log.Info($"患者：ID：{matchedPatient.ID}已创建成功");
                                    ShowMessage($"患者：ID：{matchedPatient.ID}已创建成功");
                                }
                            }

                            var worklist = new Worklist();

                            // Unlike the other scan path, the origin is Internal and no Uid or EDC
                            // fields are set on the new worklist.
                            worklist.Origin = WorkOrderOrigin.Internal.ToString();
                            worklist.Patient = matchedPatient;
                            worklist.PatientId = matchedPatient.ID;
                            worklist.IsArrived = true;
                            worklist.Active = true;
                            worklist.TimeBegin = DateTime.UtcNow;
                            worklist.TimeEnd = DateTime.UtcNow;
                            worklist.TimeArrival = DateTime.UtcNow;

                            IEnumerable<string> serialNumbers = FSCache.Get<IEnumerable<Device>>("CurrentUserActivatesDevice").Select(d => d.SerialNumber);
                            if (serialNumbers != null && serialNumbers.Any())
                            {
                                string targetDevice = serialNumbers.First();
                                worklist.TargetDevice = targetDevice;
                            }
                            else
                            {
                                ShowMessage("绑定设备为空,请绑定设备!");
                                _log.Info("绑定设备为空,请绑定设备!");
                                return;
                            }
                            if (!string.IsNullOrEmpty(_userManager?.CurrentUser?.InstitutionId))
                            {
                                string institutionIDStr = _userManager?.CurrentUser?.InstitutionId?.Split(',').LastOrDefault();
                                var institution = await _institutionService.QueryByInstitutionIdAsync(institutionIDStr);
                                worklist.InstitutionId = institution?.ID;
                            }

                            // Loads all of this patient's worklists and keeps the one with the
                            // latest TimeArrival, or null when none exist.
                            var existWl = (await _worklistSvc.Query(p => p.PatientId == matchedPatient.ID, false))?.OrderBy(p => p.TimeArrival).LastOrDefault();
                            // Reuse needs no exam uid, IsDeleted not false and a status other than
                            // Closed. If the update fails or the worklist is Closed, a new one is
                            // created. With no exam uid and IsDeleted false, the scan counts as a
                            // duplicate and stops.
                            if (existWl != null && existWl.ExamUid == null && existWl.IsDeleted != false)
                            {
                                if (existWl.Status != WorklistStatus.Closed)
                                {
                                    existWl.Active = true;
                                    existWl.IsArrived = true;
                                    existWl.Status = WorklistStatus.Waiting;
                                    existWl.TargetDevice = worklist.TargetDevice;
                                    existWl.TimeArrival = DateTime.UtcNow;
                                    existWl.InstitutionId = worklist.InstitutionId;
                                    existWl.TargetDevice = worklist.TargetDevice;
                                    var updateResult = await _worklistSvc.Update(existWl);
                                    if (updateResult)
                                    {
                                        ShowMessage($"预约更新成功，预约ID{existWl.Uid}");
                                        _log.Info($"预约更新成功，预约ID{existWl.Uid}");
                                        try
                                        {
                                            _ = Task.Run(() => SendWorklistToBOX(existWl));
                                        }
                                        catch (Exception ex)
                                        {
                                            _log.Error("SendWorklistToBOX Error：", ex);
                                        }
                                        return;
                                    }
                                }

                            }
                            else if (existWl != null && existWl.ExamUid == null)
                            {
                                ShowMessage($"预约已存在 - 预约ID:{existWl.Uid}，请勿重复扫描");
                                return;
                            }

                            // Reached when nothing was reused and no duplicate blocked the scan,
                            // including when the latest worklist already has an exam uid.
                            var createdWorklistResult = await _worklistSvc.Create(worklist);
                            if (createdWorklistResult != null)
                            {
                                ShowMessage($"扫码创建预约成功-患者Code:{matchedPatient.Code}");
                                await _userManager.CreateAuditLog(new AuditLog() { Place = "扫码创建预约", Operate = "扫码创建预约成功", Result = "成功" });
                                try
                                {
                                    _ = Task.Run(() => SendWorklistToBOX(createdWorklistResult));
                                }
                                catch (Exception ex)
                                {
                                    _log.Error("SendWorklistToBOX Error：", ex);
                                }
                                return;
                            }
                            else
                            {
                                ShowMessage($"扫码创建预约失败");
                                _log.Info($"扫码创建预约失败");
                                worklist = null;
                                patient = null;
                                matchedPatient = null;
                            }
                        }
                        else
                        {
                            ShowMessage("无法解析CQSGCC_QRCode，请检查二维码信息!");
                            _log.Info($"无法解析CQSGCC_QRCode，请检查二维码信息!");
                        }

                    }
                    catch (Exception ex)
                    {
                        ShowMessage($"扫码创建预约失败 - {ex.Message}");
                        _log.Error("Scan LORLAREN_QRCode Error", ex);
                    }
                }
            }
            catch (Exception e)
            {
                ShowMessage($"CQSGCC扫码创建预约失败");
                _log.Error("Scan LORLAREN_QRCode Error:", e);
            }
        }
    }
}
