/*
 * Drives the exam report detail screen: the constructor pulls every service it needs from the
 * injected container, binds each command to a handler with its can-execute check, and subscribes
 * to notification, configuration, login and report-template events. It then starts a queue
 * consumer and a background task that loads activation info, indications and EValue reminder
 * settings one after another. Worklist assignment opens a child window, and on a positive result
 * reloads the exam and swaps its view model into Exams on the UI thread. Publishing an FS-Score
 * report looks up batch-process data by worklist and record id, publishes it, marks the score
 * record Published, and always clears the busy flag and refreshes afterwards.
 */
#region Directives
using Autofac;
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.MessageEvent;
using Telvevan.Core.Presentation;
using Telvevan.Core.SystemInfo;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity;
using Telvevan.FibroViewLite.Desktop.Model;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FSConnect.Localization;
using Telvevan.QRCode;
using log4net;
using log4net.Filter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using Telerik.ReportViewer.Wpf;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using static Telvevan.FibroViewLite.Desktop.ViewModel.ExamReportDetailViewModel;
using static System.Net.Mime.MediaTypeNames;
using LogManager = log4net.LogManager;
using Timer = System.Timers.Timer;
using System.Windows.Controls;
#endregion


namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : Telvevan.Core.Presentation.ViewModelBase
    {
        #region Constant
        /// <summary>
        /// 科室字典表ID
        /// </summary>
        private const int DeptDicId = 2;

        /// <summary>
        /// 医生字典表ID
        /// </summary>
        private const int UserDicId = 4;

        private const string DictionaryName = "CommentDictionary";
        private const string PersonDictionaryName = "UserDictionary";
        #endregion

        #region Fields
        #region location
        /// <summary>
        /// Location exams
        /// </summary>
        private ObservableCollection<ExamViewModel> _exams = new ObservableCollection<ExamViewModel>();
        /// <summary>
        /// selected exam
        /// </summary>
        private ExamViewModel _selectedExam;
        /// <summary>
        /// handled exam
        /// </summary>
        private ExamViewModel _handledExam;

        // Report source for report viewer
        private ReportSource _reportSource;

        private int PublishScoreReportCount = 0;
        #endregion

        #region LogOn User
        /// <summary>
        /// Local logOn user
        /// </summary>
        private IUserManager _userManager;
        #endregion

        #region Exam Paging
        public DateTimeOffset? _prevExamTime;
        public DateTimeOffset? _nextExamTime;
        /// <summary>
        /// 检查服务
        /// </summary>
        private IExamService _examService;
        /// <summary>
        /// 预约单连接
        /// </summary>
        private IWorklistService _worklistSvc;
        /// <summary>
        /// 病人服务
        /// </summary>
        private IPatientClientService _patientService;
        /// <summary>
        /// 设备服务
        /// </summary>
        private IDeviceService _deviceService;

        /// <summary>
        /// 字典项api对象
        /// </summary>
        private IDictionaryItemService _dictionaryItemService;
        #endregion

        #region QR Code
        /// <summary>
        /// QRCode service
        /// </summary>
        private IQRCodeClientService<Message> _qrCode;
        #endregion

        #region Configuration
        // Used to track newly modified configurations
        private IConfiguration _copy;
        #endregion

        #region Report
        /// <summary>
        /// The manager of report template
        /// </summary>
        private IReportTemplateManager _reportTemplateManager;
        #endregion
        private IDevicePropertyProxy _devicePropertyService;
        #region property string
        /// <summary>
        ///  status message
        /// </summary>
        private string _satatusMessage;
        private bool _canPublish;
        private bool _canRecall;
        #endregion


        #region language
        /// <summary>
        /// Resolved from the constructor's scope argument rather than _container, and fixed after
        /// construction.
        /// </summary>
        private readonly ILanguageManager _langManager;
        #endregion
        /// <summary>
        /// The constructor attaches exam-changed, server-event and patient-changed handlers to this
        /// service.
        /// </summary>
        private readonly INotificationService _notificationService;

        #region Plugin
        private IPluginManager _pluginManager;
        #endregion
        // dictionary
        private readonly IDictionaryService _dictService;
        private readonly IInstitutionUserServiceProxy _institutionUserService;
        private readonly IInstitutionService _institutionService;
        private readonly IReportElasticImageService _reportElasticImageService;
        #region TRANSFER
        // transfer
        private bool  _isTransferring=false;
        private ZoomMode _zoomMode;
        private IEnumerable<EnumMemberViewModel> orderBy;
        #endregion

        #region TELERIK GRIDVIEW FILTER

        private ObservableCollection<ExamFilter> _filters;
        #endregion
        private ExamFilter _selectedFilter;

        #region Other state
        private Timer _timer;
        private bool isNewExam;
        private DispatcherTimer dispatcherTimer;
        private readonly IServiceContainer container;
        public readonly IMessageManager _messageEvent;
        private IScoreMedicalService _scoreMedicalService;
        private IScoreMedicalValueService _scoreMedicalValueService;
        private IScoreIllustrateService _scoreIllustrateService;
        private List<IsCheckedExam> isCheckedExams;
        private MedicTypeByScoreTypeReq medicTypeByScoreTypeReqs;
        private ObservableCollection<string> tempCollection;
        private PatientScoreTempViewModel _lastPatientScoreTempViewModel;
        private ExamViewModel ExamTemple;
        private List<DictionaryItem> dictionaryItems;
        private bool isChangedIndication;
        private bool _isOpenBatchProcess;
        private bool _isTemplateSync;
        private string displayIndication;
        private int selectedExamIndex;
        private ObservableCollection<DictionaryItem> selectedIndications;
        private ObservableCollection<DictionaryItem> allIndicationItems;
        private IntercostaleSpace? _selectedIntercostaleSpace;
        private bool autoCreateCommentsBool;
        private ObservableCollection<ScoreIllustrateViewModel> scoreIllustrates;
        private ScoreIllustrateViewModel selectedScoreIllustrate;
        private string capValue;
        private string agile4Value;
        private string agile3Value;
        private string amapValue;
        private string fastValue;
        private string fib4Value;
        private string lsmValue;
        private string astValue;
        private string altValue;
        private string pltValue;
        private string tbilValue;
        private string albValue;
        private ObservableCollection<PatientScoreTempViewModel> patientScores;
        private PatientScoreTempViewModel selectedPatientScorce;
        private PatientScoreTempViewModel lastSelectedPatientScorce;
        private SelectedMedic selectedMedic;
        private ScoreMedicalModel selectedScoreMedical;
        private ObservableCollection<ScoreMedicalModel> scoreMedicalIndexIllustrates;
        private List<ScoreMedicalModel> tempScores;
        private bool _isAnonymous;
        private ObservableCollection<ReportTemplateModel> _reportTemplates;
        private ObservableCollection<ReportTemplateModel> scoreReportTemples;
        private string scoreReportTemple;
        private ObservableCollection<string> selectedDevices;
        private ObservableCollection<string> devices;
        private SelectItemBase selectedReportFilterCondition;
        private bool hasReportUnboundFilter;
        private bool hasReportManualOrderFilter;
        private IEnumerable<EnumMemberViewModel> _availablePublishStatus;
        public PublishStatusEnums _selectPublishStatus;
        private int _publishStatus;
        private bool _isDesc;
        private string _filterDevices;
        private int currentPage;
        private bool isLoading;
        private OrderByExamsEnum selectedOrderExamEnum;
        private bool canRecallScoreReport;
        private ReportSource scoreMedicalReportSource;
        private ObservableCollection<ExamViewModel> selectedMultiExams;
        private string _age;
        private DateTime? dateOfBirth;
        private bool showFASTScore;
        private ObservableCollection<string> checkDoctors;
        private string patientName;
        private Gender? gender;
        private string displayAge;
        private double? height;
        private double? weight;
        private string indication;
        private string dm_New;
        private bool ReferringPhysicianChanged;
        private bool IndicationChanged;
        private bool ApplyDeptChanged;
        private bool ExamDeptChanged;
        private bool OperatorChanged;
        private DirectoryInfo[] _dirs;
        private DirectoryInfo _selectedDir;
        private ObservableCollection<FileInfo> _USImages;
        private bool _showUSImages;
        private string _searchName;
        private string _code;
        private double barValue;
        private string _filePath;
        private ChildWindowCommand _commentsWindowCommand;
        private ConcurrentQueue<ExamViewModel> cqExamViewModel;
        private ActivationInfo _ai;
        private ChildWindowCommand _choseExportFormartCommand;
        private ChildWindowCommand _scoreFormulaViewCommand;
        private ChildWindowCommand _revokeDeleteViewCommand;
        private ChildWindowCommand _supplementDateCommand;
        private ReportPublishFormat chosenExportFormat;
        private ChildWindowCommand _batchProcessCommand;
        private readonly ITaskWizardServiceProxy _taskWizardService;
        private readonly IBatchProcessServiceProxy _batchProcessService;
        private readonly IWorkspace _workSpace;
        private ChildWindowCommand _alertMessageCommand;
        private ReportTemplateModel selectedReportTemplate;
        private bool isElasticExpanded;
        private Telvevan.Core.Data.ElasticImage selectedElastic;
        private Stream pdfReport;
        private Stream pdfReportScore;
        private bool canShowPublishedReport;

        /// <summary>
        /// Maps a key to a dirty flag; it starts empty and is created with the view model, so
        /// lookups never hit a null dictionary.
        /// </summary>
        private IDictionary<string, bool> _dirtyCheck = new Dictionary<string, bool>();
        private string newComment = string.Empty;
        private List<Stream> _streams = new List<Stream>();
        private string lastModel = string.Empty;
        private CancellationTokenSource _consumerToken = new CancellationTokenSource();
        private List<string> oldSelectedDevices = new List<string>();
        private List<DictionaryItem> dictionaryItemsTemp2 = new List<DictionaryItem>();
        private List<DictionaryItem> dictionaryItemsTemp = new List<DictionaryItem>();
        private readonly BlockingCollection<ExamViewModel> _messageQueue = new BlockingCollection<ExamViewModel>();
        /// <summary>
        /// The five lab-value visibilities start Collapsed, so their fields are hidden and take no
        /// layout space until something sets them to Visible.
        /// </summary>
        private Visibility astVisibility = Visibility.Collapsed;
        private Visibility altVisibility = Visibility.Collapsed;
        private Visibility pltVisibility = Visibility.Collapsed;
        private Visibility tbilVisibility = Visibility.Collapsed;
        private Visibility albVisibility = Visibility.Collapsed;
        private readonly IDictionary<string, object> _observedFields = new Dictionary<string, object>();
        private ObservableCollection<FileInfo> _selectedUSImages = new ObservableCollection<FileInfo>();
        private bool _isRT = true;
        private int barMaximun = 100;
        private string[] _refreshAffected = new string[] { "Report", "Institution", "InstitutionImagePath", "ReportTitle", "ReportTemplate", "ReportTemplateSpleen", "Url", "QRCodeVersion", "ImageSignature", "ReportSignature", "OtherSetting" };
        private List<string> _fileImagesPath = new List<string>();
        #endregion
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the container.
        /// </summary>
        public IServiceContainer Container { get; }

        /// <summary>
        /// 增加病人指令
        /// </summary>
        public RelayCommand AssignPatientCommand { get; }
        /// <summary>
        /// 增加预约单命令
        /// </summary>
        public RelayCommand AssignWorklistCommand { get; }

        /// <summary>
        /// Every IntercostaleSpace member, taken from the array Enum.GetValues returns, which is
        /// sorted by underlying value; Cast is lazy, so each enumeration walks that same array
        /// again.
        /// </summary>
        public IEnumerable<IntercostaleSpace> AllIntercostaleSpaces { get; } = Enum.GetValues(
            typeof(IntercostaleSpace)).Cast<IntercostaleSpace>();

        public double EValueMax { get; set; } = 7.2;

        private Size EValueViewSize { get; set; } = new Size(560d, 340d);
        #endregion

        #region Dictionary ComboBox ItemsSource

        public ObservableCollection<DictionaryItem> Comments;

        /// <summary>
        /// MessageReceived raises change notification for this after a "DictionaryChanged" reload,
        /// so bound lists pick up the new items.
        /// </summary>
        public ObservableCollection<string> PersonDictItems { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Order matters here: _messageEvent, _notificationService, _configuration and _userManager
        /// must be in place before their events are subscribed below, and the collections must
        /// exist before the background loaders and the SelectedIndications handler are wired.
        /// </summary>
        public ExamReportDetailViewModel(IServiceContainer scope) : base(scope)
        {
            // The private readonly field and the public Container property both hold the same
            // scope; later code uses either one.
            container = scope;
            this.Container = scope;
            // Resolved before the Register call a few lines below, which would otherwise hit a
            // null reference.
            _messageEvent = _container.Resolve<IMessageManager>();
            // A snapshot of the configuration taken before any edit; Configuration_Saved replaces
            // it with a fresh clone each time settings are saved.
            _copy = _configuration.Clone();
            // Get app language
            _langManager = scope.Resolve<ILanguageManager>();

            // Exam, worklist, QR code, patient, device and notification services all come from the
            // same container, so their lifetimes follow that scope.
            _examService = _container.Resolve<IExamService>();
            _worklistSvc = _container.Resolve<IWorklistService>();
            _qrCode = _container.Resolve<IQRCodeClientService<Message>>();
            _patientService = _container.Resolve<IPatientClientService>();
            _deviceService = _container.Resolve<IDeviceService>();
            _notificationService = _container.Resolve<INotificationService>();

            // The plugin manager
            _pluginManager = _container.Resolve<IPluginManager>();
            _dictService = _container.Resolve<IDictionaryService>();
            _institutionUserService = _container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService= _container.Resolve<IInstitutionService>();

            // Score services back the FS-Score flow; FSScorePublish uses _scoreIllustrateService
            // to re-read and update the record after publishing.
            _scoreMedicalService = _container.Resolve<IScoreMedicalService>();
            _scoreMedicalValueService = _container.Resolve<IScoreMedicalValueService>();
            _scoreIllustrateService = _container.Resolve<IScoreIllustrateService>();

            // Register for message event
            _messageEvent.Register<MessageEventModel>(MessageReceived);

            // Create commands
            this.SaveCommand = new RelayCommand(new Action(this.OnSaveExecute), new Func<bool>(this.OnSaveCanExecute));
            this.SearchExamCommand = new RelayCommand(new Action(this.OnSearchExam), new Func<bool>(this.OnCanSearchExam));
            // The async lambda is handed over as a plain Action, so RefreshCommand returns as soon
            // as OnRefresh reaches its first await.
            this.RefreshCommand = new RelayCommand(async() => await OnRefresh(), new Func<bool>(this.OnCanRefresh));
            this.AssignPatientCommand = new RelayCommand(new Action(this.OnAssignPatient), new Func<bool>(this.OnCanAssignPatient));
            this.AssignWorklistCommand = new RelayCommand(new Action(this.OnAssignWorklist), new Func<bool>(this.OnCanAssignWorkList));
            // Execution passes the command parameter straight to the export-format chooser, and
            // CanExport gates it.
            this.ExportExamCommand = new RelayCommand<object>((e) => OpenChoseExportFormartView(e), CanExport);
            this.NavigateToPrevExamCommand = new RelayCommand(new Action(this.NavigateToPrevExam), false);
            this.NavigateToNextExamCommand = new RelayCommand(new Action(this.NavigateToNextExam), false);
            this.PublishCommand = new RelayCommand(new Action(Publish), CanPublish);
            this.DeleteCommand = new RelayCommand(new Action(Delete), new Func<bool>(CanDelete));
            this.RecallCommand = new RelayCommand(new Action(Recall), CanRecall);
            this.PickCommentsCommand = new RelayCommand(new Action(OpenCommentsPicker), new Func<bool>(CanPickComments));
            // Commands built with false as their second argument are created without a can-execute
            // delegate.
            this.AutoCreateCommentsCommand = new RelayCommand<ExamViewModel>((t) => OnCreateCommentsCommand(t), false);
            this.SelectExamCommand = new RelayCommand<ExamViewModel>((t) => SelectExam(t), false);
            this.MultiPublishCommand = new RelayCommand<object>((m) => MultiPublish(m), false);
            this.BatchPrintCommand =  new RelayCommand<object>((b) => BatchPrint(b), false);
            // Initialized here so MultiPublish and BatchPrint bindings start from an empty,
            // non-null selection.
            SelectedMultiExams = new ObservableCollection<ExamViewModel>();

            //评分事件
            SelectScoreCommand=new RelayCommand<ScoreMedicalValueModel>((s) => SelectScore((s)), false);
            // Select and unselect are two separate commands, each receiving the score value that
            // was clicked.
            UnSelectedScoreCommand = new RelayCommand<ScoreMedicalValueModel>((s) => UnSelectedScore((s)), false);
            AddScoreCommand = new RelayCommand(AddScore, CanAddScore);
            SelectedScoreIllustrateCommand = new RelayCommand<ScoreIllustrateViewModel>(OnSelectedScoreIllustrate, false);//检验指南的选择命令
            UnSelectedScoreIllustrateCommand = new RelayCommand<ScoreIllustrateViewModel>(OnUnSelectedScoreIllustrate, false);//检验指南的取消选择命令
            SelectedSelectedPatientScoreCommand  = new RelayCommand<PatientScoreTempViewModel>(SelectedPatientScore, false);//FS
            OpenScoreFormulaViewCommand = new RelayCommand(OpenScoreFormulaView, false);//打开公式弹窗
            OpenRevokeDeleteViewCommand = new RelayCommand(OpenRevokeDeleteView, false);//打开撤销删除弹窗
            // AddScoreResult is handed to the add-score window as the callback that receives its
            // outcome.
            OpenAddScoreViewCommand = new RelayCommand(() => OpenAddScoreView(AddScoreResult), false);//打开添加指标或值弹窗
            NextPageCommand = new RelayCommand<object>(r => NextPage(r), false);
            PreviousPageCommand = new RelayCommand<object>(r => PreviousPage(r), false);
            // The delete, publish, FS-Score publish and recall commands for scores each carry
            // their own can-execute check, which decides when they are enabled.
            ScoreDeleteCommand = new RelayCommand(ScoreDelete, OnCanScoreDelete);
            ScorePublishCommand = new RelayCommand(ScorePublish, OnCanScorePublish);
            FSScorePublishCommand = new RelayCommand(FSScorePublish, OnCanFSScorePublish);//添加FS-Score 的批量Publish
            RecallScoreCommand = new RelayCommand(RecallScore, OnCanFSScoreReCallPublish);
            BatchProcessCommand = new RelayCommand(BatchProcess);
            OpenEValueAlarmViewCommand=new RelayCommand(OpenEValueAlarmView);
            // Toggles the elastic image list; Configuration_Saved forces it closed when
            // single-image mode is off.
            ShowElasticImageListCommand = new RelayCommand(() => { IsElasticExpanded = !IsElasticExpanded; }, false);
            ElasticImagesCommand = new RelayCommand<object>(OnElasticImagesSelectedChanged, false);

            // Read from the base class container after the commands exist; nothing in the
            // constructor needs it earlier.
            _serviceManager = _container.Resolve<IServiceManager>();

            //  subscribe event to update view
            _notificationService.OnExamChanged += OnExamChanged;
            // The patient-changed subscription below keeps the bound patient text boxes in step
            // with server-side edits.
            _notificationService.OnServerEventArrived += _examNotification_OnServerEventArrived;
            //subscribe to update TextBox
            _notificationService.OnPatientChanged += _patientNotification_OnPatientChanged;

            // Changed fires on edits and Saved on persisting; only Saved re-clones _copy and
            // reloads devices and indications.
            _configuration.Changed += Configuration_Changed;
            _configuration.Saved += Configuration_Saved;

            _userManager = _container.Resolve<IUserManager>();
            // The logged-in user argument is ignored; Login runs on a background thread so the
            // event raiser is not blocked.
            _userManager.LoginSuccessedEvent += (u) => ExecuteOnBackgroundThread(this.Login);
            // The template manager receives the current configuration as the named parameter
            // "conf", so it reads the same settings instance this view model watches.
            _reportTemplateManager = scope.Resolve<IReportTemplateManager>(new Telvevan.Core.NamedParameter("conf", _configuration));
            _reportTemplateManager.Changed += ReportTemplateManager_Changed;
            _dictionaryItemService = scope.Resolve<IDictionaryItemService>();
            _devicePropertyService = scope.Resolve<IDevicePropertyProxy>();
            _taskWizardService = scope.Resolve<ITaskWizardServiceProxy>();
            _batchProcessService = scope.Resolve<IBatchProcessServiceProxy>();
            // Resolved through the private container field, which holds the same scope as
            // _container.
            _workSpace = container.Resolve<IWorkspace>();
            _reportElasticImageService=container.Resolve<IReportElasticImageService>();


            // The queue is created before RunConcurrentQueue is called below, so the consumer
            // never sees a null queue.
            cqExamViewModel = new ConcurrentQueue<ExamViewModel>();

            #region EValue
            // These EValue collections are created before the background loaders start.
            SelectedDevices = new ObservableCollection<string>();
            tempCollection = new ObservableCollection<string>();
            SelectedIndications = new ObservableCollection<DictionaryItem>();
            AllIndicationItems = new ObservableCollection<DictionaryItem>();
            // First throws InvalidOperationException if ReportFilterConditions is empty, so that
            // list must hold at least one entry.
            SelectedReportFilterCondition = this.ReportFilterConditions.First();
            // Exams start in descending order.
            IsDesc = true;
            ScoreMedicalIndexIllustrates = new ObservableCollection<ScoreMedicalModel>();

            // Anonymous display mode is read once here from the "IsAnonymous" configuration entry.
            IsAnonymous = _configuration.GetValue<bool>("IsAnonymous");
            isCheckedExams = new List<IsCheckedExam>();
            ScoreIllustrates=new ObservableCollection<ScoreIllustrateViewModel>();
            PatientScores = new ObservableCollection<PatientScoreTempViewModel>();
            medicTypeByScoreTypeReqs = new MedicTypeByScoreTypeReq();
            
             // Start consumer
             RunConcurrentQueue();

            // Fire-and-forget: the constructor returns without waiting, the three loads run in
            // sequence on a pool thread, and an exception in one stops the later ones, staying
            // inside a task nobody holds.
            Task.Run(async () =>
            {
                // Load activation info
                await LoadActivationInfo();

                // 加载EValue检查适应症
                await LoadIndications();

                // ELoad Alarm Setting Param
                await LoadEValueReminderParamAsync();
            });

            // Removing before adding keeps SelectedIndications_CollectionChanged attached exactly
            // once, even if it was attached already.
            SelectedIndications.CollectionChanged -= SelectedIndications_CollectionChanged;
            SelectedIndications.CollectionChanged += SelectedIndications_CollectionChanged;
            #endregion
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Opens the worklist binding window for the selected exam; on a positive result it reloads
        /// the exam from the server and replaces its row so the grid shows the new link.
        /// </summary>
        private void OnAssignWorklist()
        {
            try
            {
                // With no selected exam there is nothing to bind, so the window is never opened.
                if (SelectedExam == null) { return; }

                // The ChildWindowCommand is built per call with these options and executed with
                // the current SelectedExam as its parameter; the callback runs after the window
                // closes.
                _container.Resolve<ChildWindowCommand>(new Telvevan.Core.NamedParameter("options",
                    new OpenWindowOptions()
                    {
                        View = "BindWorklistView",
                        Size = new Size(820d, 500d),
                        Title = "关联检查预约单",
                        Callback = async (res) =>
                        {
                            // Read when the callback runs, so it uses the exam selected at that
                            // moment, not necessarily the one the window was opened for.
                            var examUid = SelectedExam.UID;

                            // A false or null result, for example a cancelled dialog, leaves the
                            // list untouched.
                            if (res.Result == true)
                            {
                                // The exam is fetched again so the new view model carries the
                                // worklist link saved by the dialog, and is paired with the
                                // patient returned with it.
                                var exam = await _examService.GetById(examUid);
                                var newExamVM = new ExamViewModel(_container, exam, exam.Patient);

                                // Find the index of the exam to replace
                                var indexToReplace = Exams.IndexOf(Exams.FirstOrDefault(e => e.UID == examUid));

                                // Replace the item
                                if (indexToReplace >= 0)
                                {
                                    // Exams is a bound ObservableCollection, so the swap is
                                    // marshalled to the UI thread at idle priority, after pending
                                    // rendering and input.
                                    ExecuteOnUIThread(() =>
                                    {
                                        // Replacing by index keeps the row in the same position;
                                        // if the UID is no longer in Exams, FirstOrDefault gives
                                        // null, IndexOf gives -1, and nothing is replaced.
                                        Exams[indexToReplace] = newExamVM;

                                        HandledExam = newExamVM;
                                        SetPatientInfo();
                                    }, DispatcherPriority.ApplicationIdle);
                                }
                            }
                        },
                    }))
                    .Execute(SelectedExam);
            }
            catch (Exception ex)
            {
                // Only failures while opening the window land here; exceptions thrown later inside
                // the async callback are not caught by this block.
                _log.Error("Method OnAssignWorklist() Error:", ex);
                IsBusy = false;
            }
        }

        /// <summary>
        /// Handles messenger events; an empty or null Data is ignored, and only the
        /// "DictionaryChanged" payload triggers a reload.
        /// </summary>
        private async void MessageReceived(MessageEventModel model)
        {
            if (!string.IsNullOrEmpty(model?.Data?.ToString()))
            {
                // object.Equals compares by value when Data is a string, so a string payload with
                // that text matches.
                if (Equals(model?.Data, "DictionaryChanged"))
                {
                    // The reload finishes before both notifications are raised, so bindings read
                    // the refreshed lists.
                    await LoadDictItemsAsync();
                    RaisePropertyChanged(nameof(PersonDictItems));
                    RaisePropertyChanged(nameof(OperatorItems));
                }
            }
        }

        /// <summary>
        /// After settings are persisted, the snapshot is refreshed and device and indication lists
        /// are reloaded so the screen reflects the saved values.
        /// </summary>
        private void Configuration_Saved(object sender, EventArgs e)
        {
            _copy = _configuration.Clone();
            OnPropertyChanged(nameof(EValueWarnEnable));
            LoadDevices();
            // Unlike in the constructor, this call is not awaited, so the handler returns before
            // indications finish loading.
            LoadIndications();

            // When single-image mode is off, the elastic list is collapsed so a stale expanded
            // state does not survive the change.
            OnPropertyChanged(nameof(IsSingleElasticImage));
            if (!this.IsSingleElasticImage)
            {
                this.IsElasticExpanded = false;
            }
        }

        #region Score Publish
        /// <summary>
        /// 发布选中记录的FS-Score报告
        /// </summary>
        private async void FSScorePublish()
        {
            // Any failure is logged, and the finally block still clears the busy flag, refreshes
            // and reselects the last score.
            try
            {
                IsBusy = true;
                // Both values become null when nothing is selected; the lookup below then runs
                // with a null worklist id.
                var worklistUid = SelectedExam?.WorklistUid;
                var recordId = SelectedPatientScorce?.RecordID;

                var batchResult = await _batchProcessService.GetByWorklistID(worklistUid);
                // Publishing proceeds only when the service reports success in Key and the
                // returned list is not empty; otherwise the method falls through to finally
                // without a message.
                if (batchResult != null && batchResult.Key && batchResult.Value.Value.Any())
                {
                    // Matching is by string: a selected RecordID of 42 matches the batch row whose
                    // RecordID is "42".
                    var batchProcessData = batchResult.Value.Value.FirstOrDefault(b => b.RecordID == recordId.ToString());

                    // Only metadata is sent; Format and ReportBinary stay null, and CreatedAt
                    // falls back to the current time when the batch row has no creation time.
                    var report = new ReportCollection()
                    {
                        WorklistUid = batchProcessData.WorklistUid,
                        PatientId = batchProcessData.PatientId,
                        RecordId = ConvertExtensions.ToInt(batchProcessData.RecordID),
                        Format = null,
                        ReportBinary = null,
                        BatchProcessViewData = batchProcessData,
                        CreatedAt = batchProcessData.CreateTime ?? DateTime.Now,
                        ExamUid = batchProcessData.ExamUid
                    };

                    // The current user travels with the report so the publish is attributed to
                    // whoever is logged in.
                    var messageData = new ExtendMessageData<ReportCollection>()
                    {
                        MessgaeData = report,
                        UserInfo = _userManager?.CurrentUser
                    };

                    // A true result means the server accepted the report; false drops to the
                    // failure message below.
                    if (await _examService.PublishFSScoreReport(messageData))
                    {
                        _log.Info(" 发布FS-Score报告成功 - recordID：" + batchProcessData.RecordID);

                        // The stored score record is re-read so its Age, DM and Gender are kept
                        // while only the status changes to Published.
                        var record = await _scoreIllustrateService.GetScoreCaculatorDataByRecordID(ConvertExtensions.ToInt(batchProcessData.RecordID));
                        if (record != null)
                        {
                            var patientScore = new PatientScoreViewModel()
                            {
                                ReportStatus = ReportStatus.Published,
                                Age = record.Age,
                                DM = record.DM,
                                Gender = record.Gender,
                                RecordID = record.ID
                            };

                            // A failed status update is not reported to the user; success is only
                            // logged.
                            var updateResult = await _scoreIllustrateService.UpdateScoreData(patientScore);
                            if (updateResult != null && updateResult.Key)
                            {
                                _log.Info(" UpdateScoreData状态成功 - recordID：" + batchProcessData.RecordID);
                            }
                        }

                        // The selected row is marked Published locally, with change notification,
                        // so the view updates before the refresh in finally completes.
                        ShowMessage(" 发布FS-Score报告成功 - recordID：" + batchProcessData.RecordID);
                        SetScoreMedic();
                        SelectedPatientScorce.ReportStatus = ReportStatus.Published;
                        OnPropertyChanged(nameof(SelectedPatientScorce));
                        // Returning here still runs the finally block.
                        return;
                    }

                    // Reached only when the publish call returned false.
                    _log.Info(" 发布FS-Score报告失败 - recordID：" + batchProcessData.RecordID);
                    ShowMessage(" 发布FS-Score报告失败 - recordID：" + batchProcessData.RecordID);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            finally
            {
                // This runs on every path, including an empty batch result and exceptions, so the
                // busy indicator never stays on and the previous score selection is restored.
                IsBusy = false;
                Refresh();
                SelectedPatientScore(lastSelectedPatientScorce);
            }
        }
        #endregion

        #region Batch Process
        /// <summary>
        /// Kept as a separate method so BatchProcessCommand can be bound to it; it only opens the
        /// batch process view.
        /// </summary>
        private void BatchProcess()
        {
            OpenBatchProcessView();
        }
        #endregion
        #endregion
    }
}
