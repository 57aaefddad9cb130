using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using System.Web.Http.Dispatcher;
using Autofac;
using Dapper;
using Microsoft.AspNet.SignalR.Client;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Common.QRCoder;
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.MySql.Schema;
using Telvevan.Core.Logging;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FibroViewLite.Service;
using Xunit;

// FSCache and the services' static caches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvevan.Modules2.Tests
{
    /// <summary>
    /// The server side of modules 034, 035, 037 and 040 as the server joins them: a ModuleManager in
    /// the Server environment loads the modules into Autofac beside the business services they
    /// resolve, their API registrations become Web API routes (with the server's JSON formatter),
    /// the modules start, and the proxies call the routes in memory. The database is a MariaDB
    /// database of its own, made by the main schema scripts.
    /// </summary>
    public class Modules2Host : IDisposable
    {
        const string Server = "server=127.0.0.1;port=3306;user id=telvevan;password=telvevan;charset=utf8mb4;SslMode=None;";

        public string Database { get; } = "mod2test_" + Guid.NewGuid().ToString("N").Substring(0, 16);
        public MySqlDBProvider Provider { get; }
        public TestWorkspace Workspace { get; } = new TestWorkspace();
        public IConfiguration Config { get; }
        public ModuleManager Modules { get; }
        public IServiceContainer Services { get; }
        public HttpServer HttpServer { get; }
        public IWebClient Http { get; }
        public IServiceManager ServiceManager { get; } = new TestServiceManager();
        public RecordingHub Hub { get; } = new RecordingHub();
        public static readonly byte[] QrKey = Guid.NewGuid().ToByteArray(), QrIV = Guid.NewGuid().ToByteArray();
        private readonly IContainer _container;

        public Modules2Host()
        {
            using (var conn = new MySqlConnection(Server))
                conn.Execute($"CREATE DATABASE `{Database}` CHARACTER SET utf8mb4;");
            Provider = new MySqlDBProvider(Server + "database=" + Database + ";");
            new MySqlDbSchemaHelper(Provider, new EmbedScriptProvider(typeof(Modules2Host).Assembly, "db/mysql", "Telvevan.FibroViewLite", ".sql"), 0).OnInit();

            var configFile = Path.Combine(Workspace.Root.FullName, "config.json");
            File.WriteAllText(configFile, "{}");
            Config = new Telvevan.Core.Configuration(configFile);
            var log = new ESLogger("modules2-tests");

            var b = new ContainerBuilder();
            b.RegisterInstance(Provider).As<IDBProvider>();
            b.RegisterInstance(log).As<ILogger>();
            b.RegisterInstance(log4net.LogManager.GetLogger("modules2-tests")).As<log4net.ILog>();
            b.RegisterInstance(Workspace).As<IServerWorkspace>().As<IWorkspace>();
            b.RegisterInstance(Config).As<IConfiguration>();
            b.RegisterInstance(ServiceManager).As<IServiceManager>();
            b.RegisterInstance(Hub).As<IMessageHubProxy>();
            b.RegisterInstance(new QuietNotifications()).As<INotificationService>();
            b.Register(c => Http).As<IWebClient>();
            b.RegisterType<AclManager>().As<IAclManager>().SingleInstance();
            b.RegisterType<PluginManager>().As<IPluginManager>().UsingConstructor(typeof(IServiceContainer)).SingleInstance();
            b.RegisterInstance(new QRCodeSerivceBuilder().Configure(c => c
                    .AddBinarySerializer("MsgPackCli", new MsgPackCliSerializer())
                    .AddStringBytesConverter("BASE32", new Base32Converter())
                    .AddCryptoProvider("AES", new AesCryptoProvider(QrKey, QrIV))
                    .AddVersion("3", "MsgPackCli", "BASE32", "AES")).Build()).As<IQRCodeService>();
            b.Register(c => new AutofacServiceContainer(c.Resolve<ILifetimeScope>())).As<IServiceContainer>();
            b.RegisterType<DbContext>().As<Telvevan.Business.Service.IDbContext>().SingleInstance();
            b.RegisterType<DictionaryService>().As<Telvevan.Business.Interface.UserCase.Interface.IDictionaryService>();
            b.RegisterType<DictionaryItemService>().As<Telvevan.Business.Interface.UserCase.Interface.IDictionaryItemService>();
            b.RegisterType<DictionaryItemServiceProxy>().As<Telvevan.FibroViewLite.Client.IDictionaryItemService>();
            b.RegisterType<PatientScoreService>().As<IPatientScoreService>();
            b.RegisterType<ExamBIService>().As<IExamBIService>();
            b.RegisterType<PPEService>().As<Telvevan.Business.Service.UserCase.Interface.IPPEManagementService>();
            b.RegisterType<InstitutionBIService>().As<IInstitutionBIService>();
            b.RegisterType<InstitutionUserService>().As<IInstitutionUserService>();
            b.RegisterType<DevicePropertyService>().As<IDevicePropertyService>();
            b.RegisterType<Telvevan.FibroViewLite.Service.UserService>().As<Telvevan.FibroViewLite.Service.IUserService>();

            Modules = new ModuleManager(new AutofacServiceRegister(b), StartupEnvironment.Server, log, Workspace);
            Modules.Load(new Telvevan.FibroViewLite.ClinicalResearch.ClinicalResearchModule());
            Modules.Load(new Telvevan.FSConnect.UserManagement.UserManagementModule());
            Modules.Load(new Telvevan.FSConnect.PPEManagement.PPEManagementModule());
            Modules.Load(new Telvevan.FSConnect.DataManagement.DataManagementModule());
            b.RegisterInstance(Modules).As<IModuleManager>();

            var apis = Modules.GetApiRegistration().ToList();
            // The module assemblies also hold their WPF screens, whose types Mono cannot load: the
            // controllers are taken from the types that do load.
            b.RegisterTypes(apis.Select(a => a.Assembly).Distinct().SelectMany(LoadableTypes)
                .Where(IsController).ToArray());
            _container = b.Build();
            Services = new AutofacServiceContainer(_container);
            Modules.Startup(Services);

            var config = new HttpConfiguration();
            foreach (var route in apis.SelectMany(a => a.Routes ?? Enumerable.Empty<Route>()))
                config.Routes.MapHttpRoute(route.Name, route.RouteTemplate, route.Defaults);
            config.Formatters.Clear();
            config.Formatters.Add(new JsonMediaTypeFormatter
            {
                SerializerSettings = new JsonSerializerSettings
                {
                    DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    DateParseHandling = DateParseHandling.DateTime,
                    TypeNameHandling = TypeNameHandling.Objects
                }
            });
            // 032 WebClient posts a plain string as the form body "=value".
            config.Formatters.Add(new System.Web.Http.ModelBinding.JQueryMvcFormUrlEncodedFormatter(config));
            config.Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver(IsController));
            config.DependencyResolver = new AutofacResolver(_container);
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            HttpServer = new HttpServer(config);
            Http = new InMemoryWebClient(HttpServer);
        }

        /// <summary>
        /// The name is checked first: on Mono, asking whether a type that has a WPF-typed field
        /// derives from ApiController throws.
        /// </summary>
        public static bool IsController(Type t) =>
            t != null && t.Name.EndsWith("Controller") && t.IsClass && t.IsVisible && !t.IsAbstract && typeof(IHttpController).IsAssignableFrom(t);

        private static IEnumerable<Type> LoadableTypes(System.Reflection.Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public T Get<T>() => Services.Resolve<T>();

        public string Url(string path) => ServiceManager.GetServiceEndpoint() + "/" + path;

        public int Execute(string sql, object param = null)
        {
            using (var conn = Provider.CreateConnection())
                return conn.Execute(sql, param);
        }

        public IEnumerable<T> Query<T>(string sql, object param = null)
        {
            using (var conn = Provider.CreateConnection())
                return conn.Query<T>(sql, param);
        }

        public void Dispose()
        {
            HttpServer.Dispose();
            _container.Dispose();
            MySqlConnection.ClearAllPools();
            using (var conn = new MySqlConnection(Server))
                conn.Execute($"DROP DATABASE IF EXISTS `{Database}`;");
            Workspace.Dispose();
        }
    }

    public class InMemoryWebClient : WebClient
    {
        private readonly HttpClient _client;
        public InMemoryWebClient(HttpServer server) => _client = new HttpClient(new HostPath { InnerHandler = server }, false);
        protected override HttpClient GetHttpClient() => _client;
    }

    /// <summary>
    /// As the OWIN host stand-in does, collapses repeated slashes of the request path (the proxies
    /// call endpoint + "//" + action).
    /// </summary>
    public class HostPath : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            var uri = request.RequestUri;
            request.RequestUri = new Uri(uri.GetLeftPart(UriPartial.Authority) + System.Text.RegularExpressions.Regex.Replace(uri.AbsolutePath, "/{2,}", "/") + uri.Query);
            return base.SendAsync(request, cancellationToken);
        }
    }

    public class AutofacResolver : IDependencyResolver
    {
        private readonly ILifetimeScope _scope;
        public AutofacResolver(ILifetimeScope scope) => _scope = scope;
        public object GetService(Type serviceType) => _scope.ResolveOptional(serviceType);
        public IEnumerable<object> GetServices(Type serviceType) =>
            ((System.Collections.IEnumerable)_scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).Cast<object>();
        public IDependencyScope BeginScope() => new AutofacResolver(_scope.BeginLifetimeScope());
        public void Dispose() { }
    }

    public class TestWorkspace : Workspace, IServerWorkspace, IDisposable
    {
        private readonly DirectoryInfo _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvevan-mod2-" + Guid.NewGuid().ToString("N")));

        public TestWorkspace() : base(new ESLogger("modules2-tests")) { }

        public override DirectoryInfo Root => _root;
        public override DirectoryInfo ConfigRoot => GetFolder("conf");
        public DirectoryInfo BackupRoot => GetFolder("backup");
        public DirectoryInfo StagingRoot => GetFolder("staging");
        public DirectoryInfo DataSolutionRoot => GetFolder("ds");
        public DirectoryInfo MonitoringRoot => GetFolder("monitoring");
        public DirectoryInfo ContentRoot => GetFolder("content");
        public DirectoryInfo PublishRoot => GetFolder("publish");
        public DirectoryInfo DatabaseRoot => GetFolder("db");
        public DirectoryInfo ReportRoot => GetFolder("report");

        public void Dispose()
        {
            try { _root.Delete(true); } catch (IOException) { }
        }
    }

    public class RecordingHub : IMessageHubProxy
    {
        public List<PPEChanged> PPEChanges { get; } = new List<PPEChanged>();
        public bool IsConnected => true;
        public event EventHandler Connected;
        public void SendExam(ExamChange exam) { }
        public void ServerError(string message) { }
        public void ServerEvent(ServerEventType type) { }
        public void SetConnectionManager(object i) { }
        public void WorklistChanged(WorklistChange change) { }
        public void SendMessage(SendMessages sendMessage) { }
        public void PPEChanged(PPEChanged changed) { lock (PPEChanges) PPEChanges.Add(changed); }
        public void PatientChanged(PatientChange patientChange) { }
    }

    /// <summary>The server's exam/worklist notifications, which no test here reads.</summary>
    public class QuietNotifications : INotificationService
    {
        public bool IsStarted => true;
        public Task Start() => Task.CompletedTask;
        public Task Stop() => Task.CompletedTask;
        public event EventHandler<ExamEventArgs> OnExamChanged;
        public event EventHandler<WorklistEventArgs> OnWorklistChanged;
        public event EventHandler<ServerEventArgs> OnServerEventArrived;
        public event EventHandler<MessageEventArgs> OnMessageArrived;
        public event EventHandler<PPEEventArgs> OnPPEArrived;
        public event EventHandler<PatientEventArgs> OnPatientChanged;
        public Task Notify(ExamChange examChange) => Task.CompletedTask;
        public void NotifyWorklistChanged(WorklistChange change) { }
        public void NotifyServerEvent(ServerEventType type) { }
        public void NotifyPatientChanged(PatientChange change) { }
    }

    /// <summary>The proxies' server endpoint: the in-memory server.</summary>
    public class TestServiceManager : IServiceManager
    {
        public HubConnection Hub => null;
        public string GetServiceEndpoint() => "http://localhost";
        public Task<bool> PingAsync(string url = null) => Task.FromResult(true);
        public Task<bool> Connect(string url, string institutionid = null) => Task.FromResult(true);
        public string GetUserInfo() => null;
        public Task<ActivationInfo> GetActivationInfoAsync() => Task.FromResult<ActivationInfo>(null);
        public event EventHandler<EventArgs> ServiceConnected;
        public event EventHandler<EventArgs> ServiceDisconnected;
        public event EventHandler<ActivationEventArgs> Activated;
        public Task<ActivationInfo> ApplyLicense(string lic) => Task.FromResult<ActivationInfo>(null);
        public Task<string> RefreshAPIToken() => Task.FromResult<string>(null);
        public Task<LicenseModeEnum> GetLicenseModeAsync() => Task.FromResult(default(LicenseModeEnum));
        public bool IsConnected => true;
        public bool IsNeedRefresh { get; set; }
        public void Subscrible(string eventName, Action<object> eventHandler) { }
    }
}
