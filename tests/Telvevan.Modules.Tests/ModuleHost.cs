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
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.MySql.Schema;
using Telvevan.Core.Logging;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using Xunit;

// FSCache and the services' static caches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvevan.Modules.Tests
{
    /// <summary>
    /// The server side of the modules as the server joins them: a ModuleManager in the Server
    /// environment loads the modules into Autofac, their API registrations become Web API routes
    /// (with the server's JSON formatter), and the 021 client proxies call them in memory. The
    /// database is a MariaDB database of its own, made by the main schema scripts.
    /// </summary>
    public class ModuleHost : IDisposable
    {
        const string Server = "server=127.0.0.1;port=3306;user id=telvevan;password=telvevan;charset=utf8mb4;SslMode=None;";

        public string Database { get; } = "modtest_" + Guid.NewGuid().ToString("N").Substring(0, 16);
        public MySqlDBProvider Provider { get; }
        public TestWorkspace Workspace { get; } = new TestWorkspace();
        public ModuleManager Modules { get; }
        public IServiceContainer Services { get; }
        public HttpServer HttpServer { get; }
        public IWebClient Http { get; }
        public IServiceManager ServiceManager { get; } = new TestServiceManager();
        private readonly IContainer _container;

        public ModuleHost()
        {
            using (var conn = new MySqlConnection(Server))
                conn.Execute($"CREATE DATABASE `{Database}` CHARACTER SET utf8mb4;");
            Provider = new MySqlDBProvider(Server + "database=" + Database + ";");
            new MySqlDbSchemaHelper(Provider, new EmbedScriptProvider(typeof(ModuleHost).Assembly, "db/mysql", "Telvevan.FibroViewLite", ".sql"), 0).OnInit();

            var configFile = Path.Combine(Workspace.Root.FullName, "config.json");
            File.WriteAllText(configFile, "{}");
            var log = new ESLogger("modules-tests");

            var b = new ContainerBuilder();
            b.RegisterInstance(Provider).As<IDBProvider>();
            b.RegisterInstance(log).As<ILogger>();
            b.RegisterInstance(Workspace).As<IServerWorkspace>().As<IWorkspace>();
            b.RegisterInstance(new Telvevan.Core.Configuration(configFile)).As<IConfiguration>();
            b.RegisterInstance(ServiceManager).As<IServiceManager>();
            b.Register(c => new AutofacServiceContainer(c.Resolve<ILifetimeScope>())).As<IServiceContainer>();
            b.RegisterType<DbContext>().As<Telvevan.Business.Service.IDbContext>().SingleInstance();
            b.RegisterType<DictionaryService>().As<Telvevan.Business.Interface.UserCase.Interface.IDictionaryService>();
            b.RegisterType<DictionaryItemService>().As<Telvevan.Business.Interface.UserCase.Interface.IDictionaryItemService>();
            b.RegisterType<BatchProcessExamService>().As<IBatchProcessService>();

            Modules = new ModuleManager(new AutofacServiceRegister(b), StartupEnvironment.Server, log, Workspace);
            Modules.Load(new Telvevan.FSConnect.DictionaryManagement.DictionaryManagementModule());
            Modules.Load(new Telvevan.FibroViewLite.SendMessage.SendMessageModule());
            Modules.Load(new Telvevan.FibroViewLite.TimingTaskModule.TimingTaskModule());
            Modules.Load(new Garvoza.FSConnect.LogManagementModule.LogMgrModule());
            Modules.Load(new Telvevan.ModuleManament.Service.Module());
            b.RegisterInstance(Modules).As<IModuleManager>();

            var apis = Modules.GetApiRegistration().ToList();
            // Module assemblies with WPF screens throw from GetTypes under Mono: their loadable types
            // hold the controllers.
            b.RegisterTypes(apis.Select(a => a.Assembly).Distinct().SelectMany(LoadableTypes)
                .Where(t => t.IsClass && t.IsVisible && !t.IsAbstract && typeof(ApiController).IsAssignableFrom(t)).ToArray());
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
            config.DependencyResolver = new AutofacResolver(_container);
            // As the server's AssembliesModuleResolver: controllers come from the modules' API assemblies.
            config.Services.Replace(typeof(System.Web.Http.Dispatcher.IAssembliesResolver), new ModuleAssemblies(Modules));
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            HttpServer = new HttpServer(config);
            Http = new InMemoryWebClient(HttpServer);
        }

        public T Get<T>() => Services.Resolve<T>();

        private static IEnumerable<Type> LoadableTypes(System.Reflection.Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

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
            request.RequestUri = new UriBuilder(uri) { Path = System.Text.RegularExpressions.Regex.Replace(uri.AbsolutePath, "/{2,}", "/") }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    public class ModuleAssemblies : System.Web.Http.Dispatcher.IAssembliesResolver
    {
        private readonly IModuleManager _modules;
        public ModuleAssemblies(IModuleManager modules) => _modules = modules;
        public ICollection<System.Reflection.Assembly> GetAssemblies() => _modules.GetApiRegistration().Select(a => a.Assembly).Distinct().ToList();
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
        private readonly DirectoryInfo _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvevan-mod-" + Guid.NewGuid().ToString("N")));

        public TestWorkspace() : base(new ESLogger("modules-tests")) { }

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
