using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Dependencies;
using Autofac;
using Dapper;
using Moq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.MySql.Schema;
using Telvevan.Core.Data.Sqlite;
using Telvevan.Core.Logging;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.DS;
using Xunit;

// FSCache and the services' static caches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvevan.DS.Tests
{
    [CollectionDefinition("DS")]
    public class DsCollection : ICollectionFixture<DsHost> { }

    /// <summary>
    /// The DS module as the server joins it: a ModuleManager in the Server environment loads DSModule into Autofac,
    /// its routes (defaults `{ Controller = "Action" }`) and [Route] attributes become Web API routes with the server's
    /// JSON formatter and an XmlSerializer formatter for the devices, over a MariaDB database of its own made by the
    /// main schema scripts. WorkListService reads its connection from connect_config.sqlite (database_config) once per
    /// process, so the whole run shares this one database; tests use their own serial numbers and uids.
    /// </summary>
    public class DsHost : IDisposable
    {
        const string Server = "server=127.0.0.1;port=3306;user id=telvevan;password=telvevan;charset=utf8mb4;SslMode=None;";

        public string Database { get; } = "dstest_" + Guid.NewGuid().ToString("N").Substring(0, 16);
        public MySqlDBProvider Provider { get; }
        public TestWorkspace Workspace { get; } = new TestWorkspace();
        public RecordingNotifications Notifications { get; } = new RecordingNotifications();
        public List<KeyValuePair<string, string>> Commands { get; } = new List<KeyValuePair<string, string>>();
        public TestServiceManager ServiceManager { get; } = new TestServiceManager();
        public HttpServer HttpServer { get; }
        public HttpClient Client { get; }
        public IWebClient Http { get; }
        private readonly IContainer _container;

        public DsHost()
        {
            using (var conn = new MySqlConnection(Server))
                conn.Execute($"CREATE DATABASE `{Database}` CHARACTER SET utf8mb4;");
            Provider = new MySqlDBProvider(Server + "database=" + Database + ";");
            new MySqlDbSchemaHelper(Provider, new EmbedScriptProvider(typeof(DsHost).Assembly, "db/mysql", "Telvevan.FibroViewLite", ".sql"), 0).OnInit();
            PointConnectConfigAtTheDatabase();

            var configFile = Path.Combine(Workspace.Root.FullName, "config.json");
            File.WriteAllText(configFile, "{}");
            var log = new ESLogger("ds-tests");
            var processor = new Mock<IChannelMessageProcessor>();
            processor.Setup(p => p.Process(It.IsAny<string>(), It.IsAny<string>()))
                .Callback<string, string>((t, m) => { lock (Commands) Commands.Add(new KeyValuePair<string, string>(t, m)); })
                .ReturnsAsync(new MessageResponse());
            var connectivity = new Mock<IConnectivityManager>();
            connectivity.Setup(c => c.GetRunningChannels()).Returns(Enumerable.Empty<IChannel>());

            var b = new ContainerBuilder();
            b.RegisterInstance(Provider).As<IDBProvider>();
            b.RegisterInstance(log).As<ILogger>();
            b.RegisterInstance(Workspace).As<IServerWorkspace>().As<IWorkspace>();
            b.RegisterInstance(new Telvevan.Core.Configuration(configFile)).As<IConfiguration>();
            b.RegisterInstance(ServiceManager).As<IServiceManager>();
            b.RegisterInstance(Notifications).As<INotificationService>();
            b.RegisterInstance(processor.Object).As<IChannelMessageProcessor>();
            b.RegisterInstance(connectivity.Object).As<IConnectivityManager>();
            b.Register(c => new AutofacServiceContainer(c.Resolve<ILifetimeScope>())).As<IServiceContainer>();

            var modules = new ModuleManager(new AutofacServiceRegister(b), StartupEnvironment.Server, log, Workspace);
            modules.Load(new DSModule());
            var apis = modules.GetApiRegistration().ToList();
            b.RegisterAssemblyTypes(apis.Select(a => a.Assembly).Distinct().ToArray())
                .Where(t => typeof(ApiController).IsAssignableFrom(t));
            _container = b.Build();
            modules.Startup(new AutofacServiceContainer(_container));

            var config = new HttpConfiguration();
            // [Route] templates (restvelmetec/V1/*, apis/mirth/*) as conventional routes, so that the module's
            // V2/V3 routes to the same actions stay reachable (attribute routing would hide those actions from them).
            var controllers = apis.Select(a => a.Assembly).Distinct().SelectMany(a => a.GetTypes()).Where(t => typeof(ApiController).IsAssignableFrom(t));
            foreach (var action in controllers.SelectMany(t => t.GetMethods()).Where(m => m.GetCustomAttributes(typeof(RouteAttribute), false).Any()))
                foreach (RouteAttribute attr in action.GetCustomAttributes(typeof(RouteAttribute), false))
                    config.Routes.MapHttpRoute("attr." + action.DeclaringType.Name + "." + action.Name + "." + attr.Template, attr.Template,
                        new { controller = action.DeclaringType.Name.Replace("Controller", ""), action = action.Name });
            foreach (var route in apis.SelectMany(a => a.Routes ?? Enumerable.Empty<Route>()))
            {
                // `{ WorkList = "WorklistDay" }`: the property names the controller, its value the action.
                var p = route.Defaults.GetType().GetProperties().Single();
                config.Routes.MapHttpRoute(route.Name, route.RouteTemplate, new { controller = p.Name, action = p.GetValue(route.Defaults) });
            }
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
            config.Formatters.Add(new XmlMediaTypeFormatter { UseXmlSerializer = true });
            config.DependencyResolver = new AutofacResolver(_container);
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            HttpServer = new HttpServer(config);
            Client = new HttpClient(new HostPath { InnerHandler = HttpServer }, false) { BaseAddress = new Uri("http://localhost/") };
            Http = new InMemoryWebClient(Client);
        }

        /// <summary>
        /// The desktop's database setup: the newest database_config row of connect_config.sqlite names the MySQL
        /// server (password stored AES-encrypted). DBSqlLiteConfig's own connection string carries Password=,
        /// which the Linux SQLite library cannot open, so the file is handed over through the cache entry it fills.
        /// </summary>
        private void PointConnectConfigAtTheDatabase()
        {
            var connStr = $"Data Source={Path.Combine(Workspace.Root.FullName, "connect_config.sqlite")};Pooling=false";
            FSCache.Set("GetConSqlLiteConfigInfo", connStr, null, DateTime.Now.AddHours(2));
            FSCache.Remove(nameof(DatabseConfigExtensions.GetDatabaseInfo));
            using (var conn = new SQLiteConnection(connStr))
            {
                conn.Execute(@"CREATE TABLE database_config (ID INTEGER PRIMARY KEY, DbType INT, ServerName TEXT, Port INT, DataBaseName TEXT,
                                   UserName TEXT, PassWord TEXT, CreateType INT, CreateTime DATETIME);
                               PRAGMA user_version = 1;");
                conn.Execute("INSERT INTO database_config (DbType, ServerName, Port, DataBaseName, UserName, PassWord, CreateTime) VALUES (@DbType, @ServerName, @Port, @DataBaseName, @UserName, @PassWord, @CreateTime);",
                    new DatabaseConfig { DbType = (int)DbType.MySQL, ServerName = "127.0.0.1", Port = 3306, DataBaseName = Database, UserName = "telvevan", PassWord = "telvevan".AESEncrypt(), CreateTime = DateTime.Now });
            }
        }

        public T Get<T>() => _container.Resolve<T>();

        /// <summary>Posts a device XML body with the device's token header, as a VelmeTec unit does.</summary>
        public async Task<(System.Net.HttpStatusCode Status, string Body)> Device(HttpMethod method, string url, string xml = null, string token = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (xml != null)
                request.Content = new StringContent(xml, Encoding.UTF8, "application/xml");
            if (token != null)
                request.Headers.Add("Telvevan-Token", token);
            request.Headers.Accept.ParseAdd("application/xml");
            var response = await Client.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        public IEnumerable<T> Query<T>(string sql, object param = null)
        {
            using (var conn = Provider.CreateConnection())
                return conn.Query<T>(sql, param);
        }

        public void Dispose()
        {
            Client.Dispose();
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
        public InMemoryWebClient(HttpClient client) => _client = client;
        protected override HttpClient GetHttpClient() => _client;
    }

    /// <summary>
    /// As the OWIN host stand-in does, collapses repeated slashes of the request path (the proxies call endpoint + "//" + action).
    /// </summary>
    public class HostPath : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            var uri = request.RequestUri;
            request.RequestUri = new UriBuilder(uri) { Path = System.Text.RegularExpressions.Regex.Replace(uri.AbsolutePath, "/{2,}", "/") }.Uri;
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
        private readonly DirectoryInfo _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvevan-ds-" + Guid.NewGuid().ToString("N")));

        public TestWorkspace() : base(new ESLogger("ds-tests")) { }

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

    public class RecordingNotifications : INotificationService
    {
        public List<WorklistChange> Worklists { get; } = new List<WorklistChange>();
        public List<ServerEventType> ServerEvents { get; } = new List<ServerEventType>();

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
        public void NotifyWorklistChanged(WorklistChange change) { lock (Worklists) Worklists.Add(change); }
        public void NotifyServerEvent(ServerEventType type) { lock (ServerEvents) ServerEvents.Add(type); }
        public void NotifyPatientChanged(PatientChange change) { }
    }

    /// <summary>The server's service manager as the device sign-in reads it: no licence is installed.</summary>
    public class TestServiceManager : IServiceManager
    {
        public Microsoft.AspNet.SignalR.Client.HubConnection Hub => null;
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
