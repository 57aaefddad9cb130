/*
 * Builds, once per report object, the shared plumbing that report models use to call the server: a
 * logger named after the runtime subclass, an AutoMapper mapper from AutoMapperProfile,
 * configuration read from a JSON file, one sessioned web client, and a set of service proxies that
 * all share that client. The server endpoint comes from the Server.EndPoint setting. It reaches
 * the proxies through a Moq mock of IServiceManager rather than a live service manager. Subclasses
 * use the protected fields directly, so the constructor must finish before any of them is usable.
 * The static device model dictionary maps a one-letter model code to a display name.
 */
using System;
using System.Collections.Generic;
using log4net;
using Telvevan.Core;
using Telvevan.FibroViewLite.Client;
using Telvevan.Core.Data;
using AutoMapper;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.QRCode;

namespace Telvevan.FibroViewLite.Reporting.Desktop.ReportModel
{
    public class BaseReport
    {
        protected ILog _log;
        protected IMapper mapper;
        protected IConfiguration _config;
        protected string _serverUrl;
        protected IWebClient _webClient;
        protected IExamService _examService;
        protected IPatientClientService _patientService;
        /// <summary>
        /// Static, so every new BaseReport or subclass replaces the dictionary proxy seen by all
        /// instances, including ones built earlier.
        /// </summary>
        protected static IDictionaryItemService _DicSvc;
        protected ScoreMedicalService _scoreDataService;
        protected DevicePropertyProxy _devicePropertyService;
        protected DeviceServiceProxy _deviceServiceProxy;
        protected InstitutionService _institutionService;
        protected PPEExamServiceProxy _ppeExamService;
        protected IUserManager _userManager;
        protected IUserManagementService _userManagementService;
        protected ReportingServiceProxy _reportApiService;
        protected ConfigurationServiceProxy _configService;
        protected IScoreMedicalService _scoreMedicalService;
        protected IQRCodeClientService<Message> _qrcodeService;
        protected ScoreIllustrateService _scoreIllustrateService;
        /// <summary>
        /// 降低启动时间-模拟serverurl
        /// </summary>

        protected Moq.Mock<IServiceManager> mockServiceManager;
        protected IServiceManager ism;
        protected WorklistServiceProxy _worklistService;

        /// <summary>
        /// Order matters here. Configuration is loaded before the endpoint and web client are read
        /// from it, and the mock is set up before any proxy is built, because each proxy receives
        /// ism.
        /// </summary>
        public BaseReport()
        {
            _log = LogManager.GetLogger(GetType().Name + " For Report");
            
            var mapperConfig = new MapperConfiguration(cfg => cfg.AddProfile<AutoMapperProfile>());
            mapper = mapperConfig.CreateMapper();

            //init web client
            _config = LoadClientConfigs();
            _serverUrl = _config.GetStringValue("Server.EndPoint");
            // Every proxy built below receives this same client instance.
            _webClient = new SessionedWebClient(_config);

            mockServiceManager = new Moq.Mock<IServiceManager>();
            // A loose Moq mock answers only GetServiceEndpoint with the configured URL. Any other
            // IServiceManager member called on it returns Moq's default value.
            mockServiceManager.Setup(i => i.GetServiceEndpoint()).Returns(_serverUrl);
            ism = mockServiceManager.Object;

            //init clients
            _examService = new ExamServiceProxy(_webClient, ism);
            _patientService = new PatientServiceProxy(_webClient, ism);
            _DicSvc = new DictionaryItemServiceProxy(_webClient, ism);
            // _scoreDataService and _scoreMedicalService are two separate ScoreMedicalService
            // instances over the same client and endpoint.
            _scoreDataService = new ScoreMedicalService(_webClient, ism);
            _userManager = new UserManager(_webClient, _config, ism, _log);
            _worklistService = new WorklistServiceProxy(_webClient, ism);
            _userManagementService= new FibroViewLite.Client.UserManagementService(_webClient, ism);
            _reportApiService = new ReportingServiceProxy(_webClient, ism);
            _configService = new ConfigurationServiceProxy(_webClient, ism);
            _scoreMedicalService = new ScoreMedicalService(_webClient, ism);
            _devicePropertyService = new DevicePropertyProxy(_webClient, ism);
            _deviceServiceProxy = new DeviceServiceProxy(_webClient, ism);
            _institutionService = new InstitutionService(_webClient, ism);
            _ppeExamService = new PPEExamServiceProxy(_webClient, ism);
            _scoreIllustrateService = new ScoreIllustrateService(_webClient, ism);
            _batchProcessService = new BatchProcessService(_webClient, ism);
            _institutionImageClientService = new InstitutionImageClientService(_webClient, ism);
            _reportElasticImageService = new ReportElasticImageService(_webClient, ism,_log);
        }

        /// <summary>
        /// The config file is the appSettings key Desktop.ConfigFile, by default the fixed
        /// desktop path, so the file must exist there on the machine running reports.
        /// </summary>
        private static IConfiguration LoadClientConfigs()
        {
            return new HybridConfiguration(
                System.Configuration.ConfigurationManager.AppSettings["Desktop.ConfigFile"] ?? @"C:\telvevan\velmetecconnect\desktop\conf\config.json");
        }
        /// <summary>
        /// These fields are declared after the constructor but are assigned inside it, like the
        /// other proxies.
        /// </summary>
        protected BatchProcessService _batchProcessService;
        protected InstitutionImageClientService _institutionImageClientService;
        protected IReportElasticImageService _reportElasticImageService;
        /// <summary>
        /// 设备的型号;装置型;设备名称字典转化
        /// </summary>
        public static IDictionary<string, string> _deviceModelDic = new Dictionary<string, string>()
        {
            {"X","VelmeTec BOX"},
            {"J","VelmeTec PRO"},
            {"K","VelmeTec HANDY"},
            {"N","VelmeTec Q"},
            {"M","VelmeTec 630"},
            {"G","VelmeTec 530"},
            {"C","VelmeTec 502T"},
            {"P","VelmeTec BOX"},
        };


    }

}
