/*
 * Starts the WPF desktop client. It sets the TLS protocols and certificate check, builds an
 * Autofac container of services, views, plugins and feature modules, applies the configured
 * language, access control, touch mode and theme, then shows the main window. BuildContainer loads
 * every module into the same builder before it is built, starts the modules, registers three
 * plugins, and hooks activation and exam-change events once the notification service has started.
 * Each exam change is mapped to plugin event flags and passed to the plugin manager only when the
 * cached activation info licenses the exam's device. Plugin results that are strings are shown as
 * messages on the main window's dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Autofac;
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Common;

using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.Core.MessageEvent;
using Telvevan.Core.Modularity;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity;
using Telvevan.FibroViewLite.Connectivity.View;
using Telvevan.FibroViewLite.Desktop.Behaviors;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using log4net;
using System.Net;
using System.Net.Security;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.DataManagement;
using Telvevan.FSConnect.DataManagement.View;
using Telvevan.FSConnect.DataManagement.ViewModel;
using Telvevan.FSConnect.DeviceManagementModule;
using Telvevan.FSConnect.DictionaryManagement;
using Telvevan.FSConnect.HISCalling;
using Telvevan.FSConnect.Localization;
using Telvevan.FSConnect.PPEManagement;
using Telvevan.FSConnect.PPEManagement.View;
using Telvevan.FSConnect.ServerManagementModule;
using Telvevan.FSConnect.UserManagement;
using Telvevan.FSConnect.UserManagement.View;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FibroViewLite.SendMessage;
using Telvevan.FibroViewLite.TimingTaskModule;
using Telvevan.QRCode;
using Garvoza.FSConnect.LogManagementModule;
using Telvevan.FibroViewLite.InstitutionUserManagement;
using Telvevan.Core.Helper;
using Telvevan.Core.Helpers;
using Telvevan.Core.Messaging;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Desktop
{
    class BootStrapper
    {
        /// <summary>
        /// Named log4net logger, created when the object is constructed so it can be used before
        /// the container exists. BuildContainer registers it as ILog and also wraps it in the
        /// ESLogger held in _log.
        /// </summary>
        public ILog Log { get; } = LogManager.GetLogger("FsConnect.Desktop");
        /// <summary>
        /// Stays null until it is resolved in Run, so a failure before that point is only logged
        /// and no message box appears. The plugin result callback also uses it to show messages.
        /// </summary>
        private IMessageService _messageService;
        /// <summary>
        /// Set in Run only after the main window has been shown. BuildContainer and its
        /// continuation work with their own local container reference instead.
        /// </summary>
        private IContainer _container;
        /// <summary>
        /// The main window's dispatcher. The exam handler uses it to send plugin messages back to
        /// the UI thread from whatever thread the notification arrives on.
        /// </summary>
        private IDispatcher _dispatcher;
        /// <summary>
        /// Set in BuildContainer after the container is built. ExamNotification_OnExamChangeArrived
        /// uses it to run the registered plugins.
        /// </summary>
        private IPluginManager _pluginManager;
        private IExamService _examService;
        /// <summary>
        /// ESLogger wrapper that BuildContainer creates before any registration that needs it.
        /// ClientWorkspace and ModuleManager receive it in their constructors.
        /// </summary>
        private ILogger _log;
        /// <summary>
        /// Written from three places: the notification start continuation, the ServiceConnected
        /// handler and the Activated event. It stays null until one of them runs, and exam changes
        /// that arrive while it is null are skipped as unlicensed.
        /// </summary>
        private ActivationInfo _activationInfo;
        /// <summary>
        /// Returns the shown main window on success. On any exception it logs the error, shows it
        /// when the message service already exists, and shuts the application down with exit code
        /// -1. The steps are ordered so that the language, access control and touch settings are in
        /// place before the main window is resolved and created.
        /// </summary>
        public object Run(string[] args)
        {
            try
            {
                //all service support Tls1.1 and Tls1.2
                ServicePointManager.SecurityProtocol =
                          SecurityProtocolType.Tls11
                        | SecurityProtocolType.Tls12;

                // Accepts a server certificate only when the platform reported no SSL policy
                // errors for it.
                ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

                // BuildContainer also sets _log, _pluginManager and _examService and subscribes
                // the event handlers. It must therefore run before anything else here that depends
                // on those fields.
                var container = BuildContainer();
                var configurationService = container.Resolve<IConfiguration>();

                var languageManager = container.Resolve<ILanguageManager>();
                // Reads the DisplayLanguage key from the HybridConfiguration registered in
                // BuildContainer and parses it into the Language enum.
                var lang = configurationService.GetEnumValue<Language>("DisplayLanguage");
                // The returned culture supplies the IETF tag used for the default XAML language
                // below.
                var clientCultureInfo = languageManager.ApplyLanguage(lang);

                Telerik.Windows.Controls.LocalizationManager.Manager = new Telerik.Windows.Controls.LocalizationManager
                {
                    ResourceManager = Telvevan.FSConnect.Localization.Resources.ResourceManager
                };

                //set global xaml language
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(
                        XmlLanguage.GetLanguage(clientCultureInfo.IetfLanguageTag)));

                // Gives UIElementAcl the shared singleton ACL, user and service managers. This has
                // to happen before the main window is created, so its elements can check access
                // when they load.
                UIElementAcl.InitializeAcl(container.Resolve<IAclManager>(), container.Resolve<IUserManager>(), container.Resolve<IServiceManager>());

                // Reads the EnableTouch flag from configuration. When it is false, no touch theme
                // is applied.
                bool enableTouch = configurationService.GetValue<bool>("EnableTouch");
                InitializeTouchSupport(enableTouch);

                _messageService = container.Resolve<IMessageService>();

                // Exception handling.
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                // MainWindow is registered per dependency, so this resolve creates a new window.
                // Resolving it also builds its own dependencies from the container.
                var mainWindow = container.Resolve<IMainWindow>();
                mainWindow.Show();

                _container = container;
                // Captured after the window exists, because the exam handler later posts UI work
                // through this dispatcher.
                _dispatcher = mainWindow.Dispatcher;

                // Current_Exit only writes the exit time to the log.
                Application.Current.Exit += Current_Exit;

                LoadTheme();

                // Runs after the window is shown. It passes _log, which is already set because
                // BuildContainer assigned it earlier.
                LogCleanupUtility.CleanOldLogs(@"C:\telvevan\velmetecconnect\desktop\log\", 15, "*.log", "yyyyMMdd", _log);

                Log.Info($"Desktop started at {DateTime.Now.ToLongTimeString()}");

                return mainWindow;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (_messageService != null)
                {
                    _messageService.ShowExceptionMessage(ex);
                }
                // Exit code -1 marks a failed start. Control then falls through to return 0
                // instead of a window.
                Application.Current.Shutdown(-1);
            }

            // Reached only after the catch block has run, because the try block returns the window
            // on success.
            return 0;
        }

        /// <summary>
        /// Stores the flag globally in TouchSupport. The touch theme is applied only when the flag
        /// is true; false leaves the current theme untouched.
        /// </summary>
        private void InitializeTouchSupport(bool enableTouch)
        {
            TouchSupport.IsTouchEnabled = enableTouch;

            if (enableTouch)
            {
                TouchSupport.ApplyTouchTheme();
            }
        }

        /// <summary>
        /// Sets each colour of the Telerik Office2016 palette from an ARGB hex string.
        /// ColorConverter.ConvertFromString returns an object that is cast to Color, so a malformed
        /// string throws inside Run's try block and stops startup.
        /// </summary>
        private void LoadTheme()
        {
            Telerik.Windows.Controls.Office2016Palette.Palette.AccentColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF304F7D");
            Telerik.Windows.Controls.Office2016Palette.Palette.AccentFocusedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF7BA1C7");
            Telerik.Windows.Controls.Office2016Palette.Palette.AccentMouseOverColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF5D7191");
            Telerik.Windows.Controls.Office2016Palette.Palette.AccentPressedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF456087");
            Telerik.Windows.Controls.Office2016Palette.Palette.AlternativeColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF1F1F1");
            Telerik.Windows.Controls.Office2016Palette.Palette.BasicColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFABABAB");
            Telerik.Windows.Controls.Office2016Palette.Palette.ComplementaryColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE1E1E1");
            Telerik.Windows.Controls.Office2016Palette.Palette.IconColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF444444");
            Telerik.Windows.Controls.Office2016Palette.Palette.MainColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFFFF");
            Telerik.Windows.Controls.Office2016Palette.Palette.MarkerColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF676767");
            Telerik.Windows.Controls.Office2016Palette.Palette.MarkerInvertedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF9F9F9");
            Telerik.Windows.Controls.Office2016Palette.Palette.MouseOverColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFC5C5C5");
            Telerik.Windows.Controls.Office2016Palette.Palette.PressedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFAEAEAE");
            Telerik.Windows.Controls.Office2016Palette.Palette.PrimaryColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE6E6E6");
            Telerik.Windows.Controls.Office2016Palette.Palette.SelectedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFDEDEDE");
            Telerik.Windows.Controls.Office2016Palette.Palette.ValidationColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE81123");
        }

        /// <summary>
        /// Subscribed in Run and used only for logging. It does no cleanup.
        /// </summary>
        void Current_Exit(object sender, ExitEventArgs e)
        {
            Log.Info($"Desktop exiting at {DateTime.Now}");
        }

        /// <summary>
        /// Handles task exceptions that no code observed. It logs them and calls SetObserved, so
        /// the runtime's unobserved-exception escalation does not apply to them.
        /// </summary>
        void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception);
            e.SetObserved();
        }

        /// <summary>
        /// Registers every service and view, lets the modules add their own registrations to the
        /// same builder, then builds the container. Autofac allows a builder to be built only once,
        /// so every Load call has to come before Build. Types registered without SingleInstance use
        /// Autofac's default lifetime, which creates a new instance on each resolve.
        /// </summary>
        IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();

            // LanguageManager
            var languageManager = new LanguageManager();
            // Registers an existing object, so every resolve of ILanguageManager returns this same
            // instance.
            builder.RegisterInstance(languageManager)
                .As<ILanguageManager>()
                .SingleInstance();


            // Assigned before ClientWorkspace and ModuleManager are constructed, because both
            // receive _log directly instead of resolving it.
            _log = new ESLogger(Log);
            builder.RegisterInstance(Log).As<ILog>();
            builder.RegisterInstance(_log).As<ILogger>();

            // The service, user and ACL managers are singletons, so the instances Run passes to
            // UIElementAcl are the same ones every other consumer gets.
            builder.RegisterType<ServiceManager>()
                .As<IServiceManager>()
                .SingleInstance();

            builder.RegisterType<UserManager>()
                .As<IUserManager>()
                .SingleInstance();

            builder.RegisterType<AclManager>()
                .As<IAclManager>()
                .SingleInstance();

            builder.RegisterType<InstitutionService>()
                .As<IInstitutionService>();

            builder.RegisterType<InstitutionImageClientService>()
                .As<IInstitutionImageClientService>();

            builder.RegisterType<InstitutionUserServiceProxy>()
                .As<IInstitutionUserServiceProxy>();

            builder.RegisterType<MessageManager>()
                .As<IMessageManager>().SingleInstance();

            // Resolved once in Run. Because it is registered per dependency, every resolve creates
            // a new window.
            builder.RegisterType<MainWindow>()
                .As<IMainWindow>();

            // bundle view main
            builder.RegisterType<MainViewModel>();

            builder.RegisterType<ChildWindowCommand>();
            // Any consumer that asks for IViewContainer receives a new ChildWindowViewmodel.
            builder.RegisterType<ChildWindowViewmodel>()
                .As<IViewContainer>();


            // Setting View
            builder.RegisterType<SettingViewModel>();
            builder.RegisterType<ScoreFormulaViewModel>();
            builder.RegisterType<NetworkViewModel>();
            builder.RegisterType<ActivationViewModel>();
            builder.RegisterType<WebViewModel>();
            builder.RegisterType<LoginViewModel>();
            builder.RegisterType<DayTipViewModel>();

            //Exam View
            builder.RegisterType<ExamReportDetailView>();
            builder.RegisterType<ExamReportDetailViewModel>();


            // Named IView registrations are looked up by their string name, so a caller has to
            // pass exactly the string given in Named.
            builder.RegisterType<BatchProcessView>()
                .Named<IView>("BatchProcessView");
            builder.RegisterType<BatchProcessViewModel>();

            //dashboard view
            builder.RegisterType<DashboardViewModel>();
            builder.RegisterType<DashboardExamInfoViewModel>();
            builder.RegisterType<DashboardStatisticViewModel>();

            // report template view
            builder.RegisterType<NewReportTemplateViewModel>();

            builder.RegisterType<SettingView>()
                .Named<IView>("SettingView");

            builder.RegisterType<ScoreFormulaView>()
                .Named<IView>("ScoreFormulaView");

            builder.RegisterType<NetworkView>()
                .Named<IView>("NetworkView");

            builder.RegisterType<ActivationView>()
                .Named<IView>("ActivationView");

            builder.RegisterType<WebView>()
                .Named<IView>("WebView");

            builder.RegisterType<LoginView>()
                .Named<IView>("LoginView");

            builder.RegisterType<DayTipView>()
                    .Named<IView>("DayTipView");

            builder.RegisterType<NewReportTemplateView>()
                .Named<IView>("NewReportTemplateView");
            builder.RegisterType<MessageListViewModel>();
            builder.RegisterType<MessageListView>()
                .Named<IView>("MessageListView");

            builder.RegisterType<LoginCheckInstitutionViewModel>();

            builder.RegisterType<LoginCheckInstitutionView>()
                .Named<IView>("LoginCheckInstitutionView");

            // One ClientWorkspace object is registered under both IWorkspace and IClientWorkspace,
            // so both interfaces resolve to the same state. The same object is also handed to
            // ModuleManager.
            var clientWorkspace = new ClientWorkspace(_log);
            builder.RegisterInstance(clientWorkspace)
                .As<IWorkspace>();
            builder.RegisterInstance(clientWorkspace)
                .As<IClientWorkspace>();

            // The variable holds the path of config.json under the desktop conf folder.
            // HybridConfiguration receives it along with the relative config.json name.
            var logFilePath = @"C:\telvevan\velmetecconnect\desktop\conf\config.json";
            var defaultFilePath = "config.json";
            var configurationService = new HybridConfiguration(logFilePath, defaultFilePath);
            builder.RegisterInstance(configurationService)
                .As<IConfiguration>();

            builder.RegisterType<BindPatientViewModel>();

            builder.RegisterType<BindPatientView>()
                .Named<IView>("BindPatientView");

            builder.RegisterType<BindWorklistViewModel>();

            builder.RegisterType<BindWorklistView>()
                .Named<IView>("BindWorklistView");

            builder.RegisterType<CreatePatientViewModel>();

            builder.RegisterType<CreatePatientView>()
                .Named<IView>("CreatePatientView");

            builder.RegisterType<QuickCreateWorklistViewModel>();

            // The name registered here, QuickCreatPatientView, differs from the type name, so
            // callers must resolve it by this exact string.
            builder.RegisterType<QuickCreateWorklistView>()
                .Named<IView>("QuickCreatPatientView");

            builder.RegisterType<EditPatientViewModel>();

            builder.RegisterType<EditPatientView>()
                .Named<IView>("EditPatientView");

            builder.RegisterType<PatientPickerViewModel>();

            builder.RegisterType<PatientPickerView>()
                .Named<IView>("PatientPickerView");

            builder.RegisterType<CommentsPickerViewModel>();

            builder.RegisterType<CommentsPickerView>()
                .Named<IView>("CommentsPickerView");

            // A singleton, so all view models share one worklist service proxy.
            builder.RegisterType<WorklistServiceProxy>()
                .As<IWorklistService>()
                .SingleInstance();

            builder.RegisterType<WorklistView>();

            builder.RegisterType<WorklistViewModel>();

            builder.RegisterType<PatientManagementView>();
            builder.RegisterType<PatientManagementViewModel>();

            builder.RegisterType<ExamPickerViewModel>();

            builder.RegisterType<ExamPickerView>()
                .Named<IView>("ExamPickerView");

            builder.RegisterType<MakeAppointmentView>()
                .Named<IView>("MakeAppointmentView");

            builder.RegisterType<NewAppointmentView>()
                .Named<IView>("NewAppointmentView");

            builder.RegisterType<AppointmentViewModel>();

            builder.RegisterType<DeviceServiceProxy>()
                .As<IDeviceService>();

            builder.RegisterType<ViewUserView>()
                .Named<IView>("ViewUserView");

            builder.RegisterType<EditUserView>()
                .Named<IView>("EditUserView");

            builder.RegisterType<UserManagementView>()
                .Named<IView>("UserManagementView");

            builder.RegisterType<ResetPasswordView>()
                .Named<IView>("ResetPasswordView");

            builder.RegisterType<CreateUserView>()
                .Named<IView>("CreateUserView");

            builder.RegisterType<InstitutionManagementView>()
                .Named<IView>("InstitutionManagementView");

            builder.RegisterType<EditInstitutionView>()
                .Named<IView>("EditInstitutionView");

            builder.RegisterType<ViewInstitutionView>()
                .Named<IView>("ViewInstitutionView");

            builder.RegisterType<ChoseExportFormartViewModel>();

            builder.RegisterType<ChoseExportFormartView>()
                .Named<IView>("ChoseExportFormartView");

            builder.RegisterType<PieChartZoomViewModel>();

            builder.RegisterType<PieChartZoomView>()
                .Named<IView>("PieChartZoomView");

            //PPE
            builder.RegisterType<PPEExamDataView>()
                .Named<IView>("PPEExamDataView");

            builder.RegisterType<PPEManagementView>()
                .Named<IView>("PPEManagementView");

            // Add ScoreMedical
            builder.RegisterType<AddScoreView>()
                .Named<IView>("AddScoreView");

            builder.RegisterType<AddScoreViewModel>();

            //Expression
            builder.RegisterType<ExpressionView>()
                .Named<IView>("ExpressionView");

            builder.RegisterType<ExpressionViewModel>();

            builder.RegisterType<ExpressionTempleteView>()
                .Named<IView>("ExpressionTempleteView");

            builder.RegisterType<ExpressionTempleteViewModel>();

            // promote approval
            builder.RegisterType<RevokeDeleteView>()
                .Named<IView>("RevokeDeleteView");

            builder.RegisterType<RevokeDeleteViewModel>();

            //补充信息
            builder.RegisterType<SupplementExamDateViewModel>();

            builder.RegisterType<SupplementExamDateView>()
                .Named<IView>("SupplementExamDateView");

            builder.RegisterType<ExamTrendViewModel>();

            builder.RegisterType<ExamTrendView>()
                .Named<IView>("ExamTrendView");

            builder.RegisterType<ExcelPatientViewModel>();

            builder.RegisterType<ExcelPatientView>()
                .Named<IView>("ExcelPatientView");
            //ppealert
            builder.RegisterType<PPEAlertView>()
                .Named<IView>("PPEAlertView");

            builder.RegisterType<PPEAlertViewModel>();

            //ppe-alert

            builder.RegisterType<EValueAlarmView>()
                .Named<IView>("EValueAlarmView");

            builder.RegisterType<EValueAlarmViewModel>();

            //报告模板
            builder.RegisterType<ConfigReportTmplForServerViewModel>();

            builder.RegisterType<ConfigureReportTemplateForServerView>();


            builder.RegisterType<SessionedWebClient>()
                .As<IWebClient>();

            // Run resolves this from the root container, where InstancePerLifetimeScope yields one
            // shared instance. Child lifetime scopes would each get their own.
            builder.RegisterType<MessageService>()
                .As<IMessageService>()
                .InstancePerLifetimeScope();

            builder.RegisterType<EnumHelper>()
                .As<IEnumHelper>();

            builder.RegisterType<ExamServiceProxy>()
                .As<IExamService>();

            builder.RegisterType<PatientServiceProxy>()
                .As<IPatientClientService>();

            // A singleton, so the instance whose start completion and OnExamChanged event are
            // handled below is the same one other consumers resolve.
            builder.RegisterType<NotificationProxy>()
                .As<INotificationService>()
                .SingleInstance();

            builder.RegisterType<ConfigurationServiceProxy>()
                .As<IConfigurationService>();

            builder.RegisterType<MessageTemplateProxy>()
                .As<IMessageTemplateService>();

            builder.RegisterType<ReportingServiceProxy>()
                .As<IReportingService>();

            builder.RegisterType<ScoreMedicalService>()
                .As<IScoreMedicalService>();

            builder.RegisterType<ScoreMedicalValueService>()
                .As<IScoreMedicalValueService>();

            builder.RegisterType<ScoreIllustrateService>()
                .As<IScoreIllustrateService>();

            builder.RegisterType<UserManagementService>()
                .As<IUserManagementService>();

            builder.RegisterType<BatchProcessService>()
                .As<IBatchProcessServiceProxy>();

            builder.RegisterType<TaskWizardServiceProxy>()
                .As<ITaskWizardServiceProxy>();

            builder.RegisterType<PPEManagementServiceProxy>()
                .As<IPPEManagementService>();

            builder.RegisterType<BackupFileServiceProxy>()
                .As<IBackupFileServiceProxy>();

            builder.RegisterType<PPEExamServiceProxy>()
                .As<IPPEExamService>();

            // Registers a prebuilt QR code service for Message payloads. It uses
            // ExamMessageDataProvider and Base64 text encoding, and the key and IV strings are
            // passed to the factory.
            builder.RegisterInstance(QRCodeServiceFactory.Create<Message>(
                    new ExamMessageDataProvider(),
                    "<MESSAGE_QRCODE_KEY>",
                    "<MESSAGE_QRCODE_IV>",
                    encoding: BytesToStringEncoding.Base64))
                .As<IQRCodeClientService<Message>>();
            // A second QR code service for ParticipationPayload. It passes null as the data
            // provider and uses hex text encoding.
            builder.RegisterInstance(QRCodeServiceFactory.Create<ParticipationPayload>(
                    null,
                    "<PARTICIPATION_QRCODE_KEY>",
                    "<PARTICIPATION_QRCODE_IV>",
                    encoding: BytesToStringEncoding.Hex))
                .As<IQRCodeClientService<ParticipationPayload>>();

            builder.RegisterType<ChildWindowService>()
                .As<IChildWindowService>()
                .SingleInstance();

            // report template manager

            builder.RegisterType<ReportTemplateManager>()
                .As<IReportTemplateManager>()
                .SingleInstance();

            builder.RegisterType<ReportTemplateApiClient>()
                .As<IReportTemplateApiClient>()
                .SingleInstance();

            builder.RegisterType<ReportElasticImageService>()
                .As<IReportElasticImageService>()
                .SingleInstance();

            // PluginSystem

            builder.RegisterType<PluginManager>()
                .As<IPluginManager>()
                .InstancePerLifetimeScope()
                .UsingConstructor(typeof(IServiceContainer));

            // The plugins are registered by name as singletons. The instances resolved and handed
            // to the plugin manager after Build are the same ones any later named resolve returns.
            builder.RegisterType<AutoPrintReportPlugin.AutoPrintReport>()
                .Named<IPlugin>("AutoPrintReport")
                .SingleInstance();

            builder.RegisterType<ESCloudPlugin.ESCloudSyncExam>()
                .Named<IPlugin>("ESCloudSyncExam")
                .SingleInstance();

            builder.RegisterType<AutoExportPlugin.Plugin>()
               .Named<IPlugin>("AutoExportPlugin")
               .SingleInstance();

            //export
            builder.RegisterType<StreamExportService>()
                .As<IExportService>()
                .SingleInstance();

            // Module Manager

            builder.RegisterType<AutofacServiceContainer>()
                .As<IServiceContainer>();

            // ModuleManager receives the builder wrapped in AutofacServiceRegister, so each
            // module's registrations go into this same builder. It also gets the WPF client
            // environment, the logger and the shared workspace.
            var moduleManager = new ModuleManager(
                new AutofacServiceRegister(builder),
                StartupEnvironment.WPFClient,
                _log,
                clientWorkspace);

            // The modules are loaded in this order before the builder is built. Any module loaded
            // after Build would not have its registrations in the container.
            moduleManager.Load(new ConnectivityModule());
            moduleManager.Load(new DictionaryManagementModule());
            moduleManager.Load(new DeviceMgrModule());
            moduleManager.Load(new MainDesktopModule());
            moduleManager.Load(new LogMgrModule());
            
            moduleManager.Load(new DataManagementModule());
            moduleManager.Load(new ServerManagementModule());
            moduleManager.Load(new HISCallingModule());
            moduleManager.Load(new SendMessageModule());
            moduleManager.Load(new UserManagementModule());
            moduleManager.Load(new PPEManagementModule());
            moduleManager.Load(new InstitutionUserModule());
            moduleManager.Load(new TimingTaskModule.TimingTaskModule());
            moduleManager.Load(new Telvevan.FibroViewLite.ClinicalResearch.ClinicalResearchModule());

            // This local container is what BuildContainer returns and what the notification
            // continuation below captures. The class field is assigned separately in Run.
            var _container = builder.Build();
            // Modules start only after Build, because they receive a service container that
            // resolves from the finished container.
            moduleManager.Startup(_container.Resolve<IServiceContainer>());

            _pluginManager = _container.Resolve<IPluginManager>();

            var autoPrintReport = _container.ResolveNamed<IPlugin>("AutoPrintReport");
            var esCloudPlugin = _container.ResolveNamed<IPlugin>("ESCloudSyncExam");
            var autoExportPlugin = _container.ResolveNamed<IPlugin>("AutoExportPlugin");

            // All three plugins are registered before the notification service starts, so they are
            // already known when exam events begin to arrive.
            _pluginManager.RegisterPlugin(autoPrintReport);
            _pluginManager.RegisterPlugin(esCloudPlugin);
            _pluginManager.RegisterPlugin(autoExportPlugin);

            var examNotification = _container.Resolve<INotificationService>();

            // Stored for ExamNotification_OnExamChangeArrived, which uses it to fetch an exam by
            // UID when the event carries no exam object.
            _examService = _container.Resolve<IExamService>();

          

            // Subscriptions to activation and exam changes are made once the notification start
            // completes; if Start faults, the exception is logged and the handlers are still
            // attached for this session.
            examNotification.Start().ContinueWith(async t =>
            {
                // A faulted start is only logged. The block after it still runs and subscribes the
                // handlers.
                if (t.Exception != null)
                {
                    Log.Error(t.Exception);
                }
                {
                    var serviceManager = _container.Resolve<IServiceManager>();

                    // When the service is already connected, the activation info and client
                    // version are fetched now. Otherwise the fetch waits for the next
                    // ServiceConnected event.
                    if (serviceManager.IsConnected)
                    {
                       _activationInfo= await serviceManager.GetActivationInfoAsync();
                        // The cast relies on the registered ServiceManager also implementing
                        // IClientServiceManager. If it did not, the cast would throw an
                        // InvalidCastException.
                        await ((IClientServiceManager)serviceManager).GetClientVersionAsync();
                    }
                    else
                    {
                        // Each ServiceConnected event fetches the activation info again and
                        // overwrites the cached value.
                        serviceManager.ServiceConnected += async (s, e) => 
                            _activationInfo = await serviceManager.GetActivationInfoAsync();
                    }
                    // Activation info pushed by an Activated event replaces whatever value was
                    // fetched earlier.
                    serviceManager.Activated += ServiceManager_Activated;

                    examNotification.OnExamChanged += ExamNotification_OnExamChangeArrived;

                }
            });

            return _container;
        }

        /// <summary>
        /// Caches the activation info carried by the event. The exam handler reads it for its
        /// licensing check.
        /// </summary>
        private void ServiceManager_Activated(object sender, ActivationEventArgs e)
        {
            _log.Info("ServiceManager_Activated");
            _activationInfo = e.ActivationInfo;
        }

        /// <summary>
        /// An async void event handler. It turns an exam change into plugin event flags, finds the
        /// exam, checks the device licence, then runs the plugins for those flags. Any exception
        /// thrown after an await is not returned to the event source.
        /// </summary>
        private async void ExamNotification_OnExamChangeArrived(object sender, ExamEventArgs e)
        {
            _log.Info($"ExamNotification Arrived:EventType-{e.ExamChange.Type}");

            // InternalMessage is always set, and the switch ORs in one more flag. For example, a
            // Validated change gives InternalMessage | ExamValidated.
            var pluginEventType = PluginEventType.InternalMessage;

            switch(e.ExamChange.Type)
            {
                case ExamChange.ExamChangeType.IntegrateExamFiles:
                    pluginEventType |= PluginEventType.ExamFilesIntegrated;
                    break;
                case ExamChange.ExamChangeType.Sent:
                    pluginEventType |= PluginEventType.ExamReceived;
                    break;
                case ExamChange.ExamChangeType.Validated:
                    pluginEventType |= PluginEventType.ExamValidated;
                    break;
                case ExamChange.ExamChangeType.EMailResultSent:
                    pluginEventType |= PluginEventType.EMailResultSent;
                    break;
                // Change types that are not listed above end the handler early, so no exam lookup
                // and no plugins run for them.
                default:
                    return;
            }

            var exam = e.ExamChange.Exam;
            // The service is queried only when the event has no exam object but does carry a
            // non-empty ExamUID.
            if (exam== null && !string.IsNullOrEmpty(e.ExamChange.ExamUID))
            {
               exam = await _examService.GetById(e.ExamChange.ExamUID);
            }
            // Reached when the event has no exam and no usable UID, or when the lookup by UID
            // returned null. Plugins do not run in either case.
            if (exam == null)
            {
                _log.Info("Can't find exam object");
                return;
            }

            _log.Info($"ExamNotification Arrived:EventType-{e.ExamChange.Type} Exam:{exam.ExamUID}");

            _log.Info("Start to execute plugins:["+ exam.ExamUID+"-"+exam.DeviceSerialNumber + "]");

            // Plugins run only when activation info has been cached and it licenses the exam's
            // device serial number. An exam that arrives before any activation info is loaded is
            // skipped.
            if (_activationInfo == null||!_activationInfo.IsDeviceLicensed(exam?.DeviceSerialNumber))
            {
                _log.Info("Exam:["+ exam.ExamUID + "-" + exam.DeviceSerialNumber + "] is not licenced, it will not be processed");
                return;
            }
            // The callback receives each plugin result. Only string results are shown to the user,
            // and other results are ignored.
            await _pluginManager.ExecuteEventType(pluginEventType, exam, async o =>
            {
                _log.Info("Plugin executed.");

                if(o!=null && o is string)
                {
                  // Posts the message to the main window's dispatcher at Background priority,
                  // because plugin results can arrive off the UI thread. The callback then awaits
                  // that queued operation.
                  await  _dispatcher?.BeginInvoke(DispatcherPriority.Background, new Action<string>(msg =>
                    {
                        // The plugin's string is shown through the message service, with the two
                        // numeric arguments 2000 and 80 passed through to it.
                        _messageService.ShowMessage(msg, 2000, 80);
                    }), (string)o);
                }
            });
        }
    }
}
