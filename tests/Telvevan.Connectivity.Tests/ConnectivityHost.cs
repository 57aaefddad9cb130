using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Dependencies;
using Autofac;
using Dapper;
using Microsoft.AspNet.SignalR.Client;
using Moq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity;
using Xunit;

// FSCache, the handler manager and the Razor template cache are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvevan.Connectivity.Tests
{
    /// <summary>One server for every test class: it takes some seconds to start its channels.</summary>
    [CollectionDefinition("connectivity")]
    public class ConnectivityCollection : ICollectionFixture<ConnectivityHost>
    {
    }

    /// <summary>
    /// The connectivity module as the server joins it: a ModuleManager in the Server environment
    /// loads ConnectivityModule into Autofac and starts it; its API registration becomes Web API
    /// routes, and the 021 proxies (which the channel engine persists through) call them in memory.
    /// Server.Db.Type MySql puts the stores on MariaDB: the main database (channel tables) and
    /// {main}_connectivity and {main}_connectivity_log, which the module's schema scripts fill.
    /// </summary>
    public class ConnectivityHost : IDisposable
    {
        const string Server = "server=127.0.0.1;port=3306;user id=telvevan;password=telvevan;charset=utf8mb4;SslMode=None;";

        public string Database { get; } = "conntest_" + Guid.NewGuid().ToString("N").Substring(0, 16);
        public TestWorkspace Workspace { get; } = new TestWorkspace();
        public IServiceContainer Services { get; }
        public HttpServer HttpServer { get; }
        public IWebClient Http { get; }
        public IConfiguration Config { get; }
        // The server's business services the channels call (worklists, exams, scores, reports).
        public Mock<Telvevan.Business.Interface.UserCase.Interface.IWorklistService> Worklists { get; } = new Mock<Telvevan.Business.Interface.UserCase.Interface.IWorklistService>();
        public Mock<Telvevan.Business.Service.Interface.IExamService> Exams { get; } = new Mock<Telvevan.Business.Service.Interface.IExamService>();
        public Mock<Telvevan.Business.Interface.UserCase.Interface.IPatientScoreService> Scores { get; } = new Mock<Telvevan.Business.Interface.UserCase.Interface.IPatientScoreService>();
        public Mock<Telvevan.Business.Service.UserCase.Interface.IBatchProcessService> BatchProcess { get; } = new Mock<Telvevan.Business.Service.UserCase.Interface.IBatchProcessService>();
        public Mock<Telvevan.Business.Service.UserCase.Interface.IReportService> Reports { get; } = new Mock<Telvevan.Business.Service.UserCase.Interface.IReportService>();
        public Mock<Telvevan.Business.Service.UserCase.Interface.IFSScoreReportService> ScoreReports { get; } = new Mock<Telvevan.Business.Service.UserCase.Interface.IFSScoreReportService>();
        private readonly IContainer _container;
        private readonly ModuleManager _modules;

        public ConnectivityHost()
        {
            using (var conn = new MySqlConnection(Server))
                foreach (var db in new[] { Database, Database + "_connectivity", Database + "_connectivity_log" })
                    conn.Execute($"CREATE DATABASE `{db}` CHARACTER SET utf8mb4;");
            // The channel tables of the main database (they belong to the server's main schema).
            using (var conn = new MySqlConnection(Server + "database=" + Database + ";"))
            using (var sql = typeof(ConnectivityModule).Assembly.GetManifestResourceStream("Telvevan.FibroViewLite.Connectivity.db.mysql.channelFS._0.001_tables.sql"))
                conn.Execute(new StreamReader(sql).ReadToEnd());

            var configFile = Path.Combine(Workspace.Root.FullName, "config.json");
            // Looked up by ContentTypes.ToString(), which under Mono may give any alias of a value.
            var headers = Enum.GetNames(typeof(ContentTypes))
                .ToDictionary(n => n, n => n.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 ? "application/json"
                    : n.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0 ? "application/xml" : "text/plain");
            File.WriteAllText(configFile, JsonConvert.SerializeObject(new
            {
                Server = new { Db = new { Type = "MySql", ConnectionString = Server + "database=" + Database + ";" }, EndPoint = "http://localhost" },
                Connectivity = new { HttpListenerResponseContentTypeHeaders = headers },
                // Clients speak the calling queue (they pull it through api/calling/dequeue).
                EnableClientCalling = true,
                DICOM = new { TransferSyntaxUID = "1.2.840.10008.1.2.1", OrgRootId = "1.2.3" },
            }));
            var log = new ESLogger("connectivity-tests");
            if (Environment.GetEnvironmentVariable("CONN_TEST_LOG") is string logFile) // TEMP-DEBUG
            {
                var appender = new log4net.Appender.FileAppender { File = logFile, AppendToFile = false, Layout = new log4net.Layout.PatternLayout("%date %-5level %message%newline") };
                appender.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(appender);
            }

            var config = new HttpConfiguration();
            HttpServer = new HttpServer(config);
            Http = new InMemoryWebClient(HttpServer);

            var b = new ContainerBuilder();
            b.RegisterInstance(log).As<ILogger>();
            b.RegisterInstance(Workspace).As<IServerWorkspace>().As<IWorkspace>();
            Config = new Telvevan.Core.Configuration(configFile);
            b.RegisterInstance(Config).As<IConfiguration>();
            b.RegisterInstance(new TestServiceManager()).As<IServiceManager>();
            b.RegisterInstance(Http).As<IWebClient>();
            b.RegisterInstance(new Mock<IMessageHubProxy>().Object).As<IMessageHubProxy>();
            b.Register(c => new AutofacServiceContainer(c.Resolve<ILifetimeScope>())).As<IServiceContainer>();
            // What the listeners, writers, script utility and task wizard resolve from the server's
            // business services (041); the tests set up what each job asks of them.
            b.RegisterInstance(Worklists.Object).As<Telvevan.Business.Interface.UserCase.Interface.IWorklistService>();
            b.RegisterInstance(Exams.Object).As<Telvevan.Business.Service.Interface.IExamService>();
            b.RegisterInstance(Scores.Object).As<Telvevan.Business.Interface.UserCase.Interface.IPatientScoreService>();
            b.RegisterInstance(BatchProcess.Object).As<Telvevan.Business.Service.UserCase.Interface.IBatchProcessService>();
            b.RegisterInstance(Reports.Object).As<Telvevan.Business.Service.UserCase.Interface.IReportService>();
            b.RegisterInstance(ScoreReports.Object).As<Telvevan.Business.Service.UserCase.Interface.IFSScoreReportService>();
            b.RegisterInstance(new Mock<Telvevan.Business.Service.UserCase.Interface.IPatientService>().Object).As<Telvevan.Business.Service.UserCase.Interface.IPatientService>();
            b.RegisterInstance(new Mock<Telvevan.FibroViewLite.ExpertInstitution.Client.IInstitutionService>().Object).As<Telvevan.FibroViewLite.ExpertInstitution.Client.IInstitutionService>();

            _modules = new ModuleManager(new AutofacServiceRegister(b), StartupEnvironment.Server, log, Workspace);
            _modules.Load(new ConnectivityModule());
            _modules.Load(new Telvevan.FSConnect.HISCalling.HISCallingModule());
            b.RegisterInstance(_modules).As<IModuleManager>();

            var apis = _modules.GetApiRegistration().ToList();
            // The module's assembly also holds its WPF screens, whose types Mono cannot load: the
            // controllers are taken from the types that do load.
            b.RegisterTypes(apis.Select(a => a.Assembly).Distinct().SelectMany(LoadableTypes)
                .Where(IsController).ToArray());
            _container = b.Build();
            Services = new AutofacServiceContainer(_container);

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
            config.Services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerTypeResolver), new System.Web.Http.Dispatcher.DefaultHttpControllerTypeResolver(IsController));
            config.DependencyResolver = new AutofacResolver(_container);
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;

            _modules.Startup(Services);
            // ConnectivityModule starts the stored channels 5 s after startup.
            var manager = Get<IConnectivityManager>();
            for (int i = 0; i < 300 && !manager.IsStarted; i++)
                Task.Delay(100).Wait();
            Assert.True(manager.IsStarted);
        }

        /// <summary>
        /// The name is checked first: on Mono, asking whether a type that has a WPF-typed field
        /// derives from ApiController throws.
        /// </summary>
        public static bool IsController(Type t) =>
            t != null && t.Name.EndsWith("Controller") && t.IsClass && t.IsVisible && !t.IsAbstract && typeof(System.Web.Http.Controllers.IHttpController).IsAssignableFrom(t);

        private static IEnumerable<Type> LoadableTypes(System.Reflection.Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public T Get<T>() => Services.Resolve<T>();

        public Task<HttpResponseMessage> Post(string path, HttpContent content)
        {
            var client = new HttpClient(new HostPath { InnerHandler = HttpServer }, false);
            return client.PostAsync("http://localhost/" + path, content);
        }

        public IEnumerable<T> Query<T>(string database, string sql, object param = null)
        {
            using (var conn = new MySqlConnection(Server + "database=" + database + ";"))
                return conn.Query<T>(sql, param);
        }

        public string ConnectionString(string database) => Server + "database=" + database + ";";

        public void Execute(string sql, object param = null)
        {
            using (var conn = new MySqlConnection(Server + "database=" + Database + ";"))
                conn.Execute(sql, param);
        }

        /// <summary>The stored messages of a channel, oldest first.</summary>
        public IList<ChannelMessage> Messages(int channelId) =>
            Query<ChannelMessage>(Database + "_connectivity", "select * from channel_message where ChannelId=@id order by ID", new { id = channelId }).ToList();

        /// <summary>Polls until done (channels work on their own threads and timers).</summary>
        public static async Task<T> Eventually<T>(Func<T> get, Func<T, bool> done, int seconds = 20)
        {
            var value = get();
            for (var i = 0; i < seconds * 10 && !done(value); i++)
            {
                await Task.Delay(100);
                value = get();
            }
            return value;
        }

        /// <summary>A channel setting as the editors store it (JSON with $type where declared types are abstract).</summary>
        public static string Setting(object setting) =>
            JsonConvert.SerializeObject(setting, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _modules.Shutdown().Wait(TimeSpan.FromSeconds(10));
            HttpServer.Dispose();
            _container.Dispose();
            MySqlConnection.ClearAllPools();
            if (Environment.GetEnvironmentVariable("CONN_TEST_LOG") == null) // TEMP-DEBUG
            using (var conn = new MySqlConnection(Server))
                foreach (var db in new[] { Database, Database + "_connectivity", Database + "_connectivity_log" })
                    conn.Execute($"DROP DATABASE IF EXISTS `{db}`;");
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
        private readonly DirectoryInfo _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvevan-conn-" + Guid.NewGuid().ToString("N")));

        public TestWorkspace() : base(new ESLogger("connectivity-tests")) { }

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
