using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.Dispatcher;
using System.Web.Http.ModelBinding;
using Autofac;
using log4net;
using log4net.Config;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Owin;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.Interface;
using Telvevan.Business.Service.UserCase;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Common.QRCoder;
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.MySql.Schema;
using Telvevan.Core.Data.Sqlite;
using Telvevan.Core.Logging;
using Telvevan.Core.Messaging;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Extensions;
using Telvevan.FibroViewLite.Middlewares.Session;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FibroViewLite.Service;
using Telvevan.FibroViewLite.Service.Interface;
using Telvevan.FibroViewLite.WindowsService.Configurations;
using Telvevan.FibroViewLite.WindowsService.Hubs;
using Telvevan.QRCode;
using IDependencyResolver = System.Web.Http.Dependencies.IDependencyResolver;

namespace Telvevan.FibroViewLite.WindowsService
{
    /// <summary>
    /// The server's composition root: configuration, workspace, logging, the Autofac container with
    /// the services and modules, Web API with every route, the session and token middlewares,
    /// static files and SignalR.
    /// </summary>
    public class OwinStartup
    {
        /// <summary>
        /// Version of the main database schema (db/mysql/_0).
        /// </summary>
        private const int DB_VERSION_MYSQL = 0;

        /// <summary>
        /// The container of the started server; WebApp resolves its services from it.
        /// </summary>
        public ILifetimeScope Scope { get; private set; }

        public OwinStartup Configuration(IAppBuilder app)
        {
            // Configuration: the server's own config.json in Server.ConfigRoot, completed with the
            // defaults file shipped beside the exe.
            var configRoot = ConfigurationManager.AppSettings["Server.ConfigRoot"] ?? @"C:\telvevan\velmetecconnect\server\conf";
            Directory.CreateDirectory(configRoot);
            var configuration = new HybridConfiguration(Path.Combine(configRoot, "config.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));

            // Logging: log4net from the exe's config file, into <workspace root>/log.
            var workspaceRoot = configuration.GetStringValue("Server.WorkspaceRoot");
            GlobalContext.Properties["LogRoot"] = Path.Combine(Path.GetFullPath(workspaceRoot ?? "."), "log");
            XmlConfigurator.Configure();
            var log = LogManager.GetLogger("FsConnect.Service");
            var logger = new ESLogger(log);

            var workspace = new Client.ServerWorkspace(logger, workspaceRoot);
            var localUrl = GetLocalUrl(app);

            // The main database: the providers MainServerSideModule adds at module start (the first
            // added stays) are added here already, since services built before the modules start
            // (exam loaders, plugins) take the provider in their constructors.
            var dbType = configuration.GetEnumValue<DbType>("Server.Db.Type");
            var connectionString = configuration.GetStringValue("Server.Db.ConnectionString").Replace("|DataDirectory|", workspace.DatabaseRoot.FullName);
            SqlConnectionProviderFactory.AddProvider(DbType.SQLite, new SQLiteDBProvider(connectionString));
            SqlConnectionProviderFactory.AddProvider(DbType.MySql, new MySqlDBProvider(connectionString));

            var builder = new ContainerBuilder();
            RegisterInfrastructure(builder, configuration, log, logger, workspace, localUrl, dbType);
            RegisterServices(builder, configuration);

            // Modules register into the builder, so they are all loaded before it is built.
            var moduleManager = new ModuleManager(new AutofacServiceRegister(builder), StartupEnvironment.Server, logger, workspace);
            moduleManager.Load(new MainServerSideModule());
            moduleManager.Load(new Connectivity.ConnectivityModule());
            moduleManager.Load(new DS.DSModule());
            moduleManager.Load(new Telvevan.FSConnect.DictionaryManagement.DictionaryManagementModule());
            moduleManager.Load(new SendMessage.SendMessageModule());
            moduleManager.Load(new TimingTaskModule.TimingTaskModule());
            moduleManager.Load(new Garvoza.FSConnect.LogManagementModule.LogMgrModule());
            moduleManager.Load(new Telvevan.ModuleManament.Service.Module());
            moduleManager.Load(new ClinicalResearch.ClinicalResearchModule());
            moduleManager.Load(new Telvevan.FSConnect.UserManagement.UserManagementModule());
            moduleManager.Load(new Telvevan.FSConnect.PPEManagement.PPEManagementModule());
            moduleManager.Load(new Telvevan.FSConnect.HISCalling.HISCallingModule());
            moduleManager.Load(new Telvevan.FSConnect.DataManagement.DataManagementModule());
            moduleManager.LoadInstalled().Wait();
            builder.RegisterInstance(moduleManager).As<IModuleManager>();

            // Controllers of this assembly and of every module API, built with their dependencies.
            var controllerAssemblies = new AssembliesModuleResolver(moduleManager).GetAssemblies().Distinct().ToArray();
            var controllers = controllerAssemblies.SelectMany(LoadableTypes).Where(IsController).ToList();
            foreach (var controller in controllers)
            {
                builder.RegisterType(controller);
            }

            var container = builder.Build();
            Scope = container;

            // Web API: the routes of RouteConfig, of every module and of the [Route] attributes.
            var config = new HttpConfiguration();
            RouteConfig.RegisterRoutes(config);
            foreach (var route in moduleManager.GetApiRegistration().SelectMany(a => a.Routes ?? Enumerable.Empty<Route>()))
            {
                config.Routes.MapHttpRoute(route.Name, route.RouteTemplate, ToRouteDefaults(route.Defaults));
            }
            MapRouteAttributes(config, controllers);
            // Devices speak XmlSerializer XML; 032 WebClient posts a plain string as the form "=value".
            config.Formatters.Add(new XmlMediaTypeFormatter { UseXmlSerializer = true });
            config.Formatters.Add(new JQueryMvcFormUrlEncodedFormatter(config));
            config.Services.Replace(typeof(IAssembliesResolver), new AssembliesModuleResolver(moduleManager));
            config.Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver(IsController));
            config.DependencyResolver = new AutofacWebApiDependencyResolver(container);

            // Session and token middlewares, SignalR, static files, Web API, then the report folder.
            app.UseSessionMiddleware(new SessionMiddlewareOptions
            {
                Store = dbType == DbType.MySql ? new InMySQLSessionStore(connectionString) : (ISessionStore)new InMemorySessionStore()
            });

            var hubConfiguration = new HubConfiguration { Resolver = new AutofacSignalRDependencyResolver(container), EnableDetailedErrors = true };
            app.UseSignalRWithConfiguration(configuration, hubConfiguration);
            container.Resolve<IMessageHubProxy>().SetConnectionManager(hubConfiguration.Resolver.Resolve<IConnectionManager>());

            app.Map("/content", content =>
            {
                // Images that reports embed (resources: indication charts, signatures, institution
                // images) pass with the default token; everything else needs the API token.
                content.AddToken(new[] { "/resources" }, configuration);
                content.UseToken(configuration);
                content.UseFileServer(FileServer(workspace.ContentRoot, true, new FibxContentTypeProvider()));
            });
            app.Map("/client", client => client.UseFileServer(FileServer(workspace.PublishRoot, false, new ExtendedContentTypeProvider())));

            app.UseWebApi(config);

            // The published reports come after Web API, which has routes under report/ too
            // (statistics, indication images): what no route matches falls through to the files.
            app.Map("/report", report =>
            {
                var options = FileServer(workspace.ReportRoot, true, new FibxContentTypeProvider());
                options.DirectoryBrowserOptions.Formatter = new ReportDirectoryFormatter();
                report.UseFileServer(options);
            });

            DotLiquidRegister.RegisterSafeTypes();
            DotLiquidRegister.RegisterFilters();

            // The SQLite to MySQL migration the set-up wizard records runs as a Quartz job, every minute until
            // the server has switched (the job then unschedules itself).
            const string migrateExpression = "0 0/1 * * * ?";
            QuartzBase.StartQuartzJob<MigratedataQuartzJob>(migrateExpression, "migratedataJobs", "migratedataTrigger", "migratedataGroup",
                new Quartz.JobDataMap { { "_quartzExpression", migrateExpression } }, logger);
            return this;
        }

        /// <summary>
        /// Creates or upgrades the main database schema from the embedded db/mysql scripts.
        /// </summary>
        public static void InitDBSchema(IDBProvider db)
        {
            DbSchemaHelper schemaHelper = null;
            switch (db.DbType)
            {
                case DbType.MySql:
                    var scriptProvider = new EmbedScriptProvider(Assembly.GetExecutingAssembly(), "db/mysql", "Telvevan.FibroViewLite", ".sql");
                    schemaHelper = new MySqlDbSchemaHelper(db, scriptProvider, DB_VERSION_MYSQL);
                    break;
                default:
                    break;
            }

            if (schemaHelper == null)
            {
                throw new NotSupportedException(string.Format("DbType of {0} is not supported!", db.DbType));
            }

            schemaHelper.OnInit();
        }

        private static void RegisterInfrastructure(ContainerBuilder builder, IConfiguration configuration, ILog log, ILogger logger,
            Client.ServerWorkspace workspace, string localUrl, DbType dbType)
        {
            builder.RegisterInstance(configuration).As<IConfiguration>();
            builder.RegisterInstance(log).As<ILog>();
            builder.RegisterInstance(logger).As<ILogger>();
            builder.RegisterInstance(workspace).As<IServerWorkspace>().As<IWorkspace>();
            builder.Register(c => new AutofacServiceContainer(c.Resolve<ILifetimeScope>())).As<IServiceContainer>();
            builder.Register(c => SqlConnectionProviderFactory.Create(dbType)).As<IDBProvider>();

            // The server calls its own API through the 021 proxies, at the address it listens on.
            builder.RegisterInstance(new ServerSideServiceManager(localUrl)).As<IServiceManager>();
            builder.Register(c => new SessionedWebClient(localUrl)).As<IWebClient>();
            builder.RegisterType<ExamServiceProxy>().As<Client.IExamService>();
            builder.RegisterType<PatientServiceProxy>().As<IPatientClientService>();
            builder.RegisterType<WorklistServiceProxy>().As<Client.IWorklistService>();
            builder.RegisterType<CommandServiceProxy>().As<ICommandService>();
            builder.RegisterType<DeviceServiceProxy>().As<IDeviceService>();
            builder.RegisterType<UserManager>().As<IUserManager>().SingleInstance();
            builder.RegisterType<ExpertInstitution.Client.InstitutionService>().As<ExpertInstitution.Client.IInstitutionService>();

            // QR codes: exam messages as the desktop reads them, and the device report codes the
            // exam loader reads (versions 3 and 4: MsgPack, Base32, AES keyed as 030 PPEExamService keys its own, AES_KEY/AES_IV as written).
            builder.RegisterInstance(QRCodeServiceFactory.Create<Message>(
                    new ExamMessageDataProvider(),
                    "<MESSAGE_QRCODE_KEY>",
                    "<MESSAGE_QRCODE_IV>",
                    encoding: BytesToStringEncoding.Base64))
                .As<IQRCodeClientService<Message>>();
            builder.RegisterInstance(new QRCodeSerivceBuilder().Configure(c => c
                    .AddBinarySerializer("MsgPackCli", new MsgPackCliSerializer())
                    .AddStringBytesConverter("BASE32", new Telvevan.Common.QRCoder.Base32Converter())
                    .AddCryptoProvider("AES", new AesCryptoProvider(new StaticKeyProvider("PLACEHOLDER_AES_KEY", "PLACEHOLDER_AES_IV")))
                    .AddVersion("3", "MsgPackCli", "BASE32", "AES")
                    .AddVersion("4", "MsgPackCli", "BASE32", "AES")).Build())
                .As<IQRCodeService>();
        }

        private static void RegisterServices(ContainerBuilder builder, IConfiguration configuration)
        {
            // Host services.
            builder.RegisterType<MessageHubProxy>().As<IMessageHubProxy>().SingleInstance();
            builder.RegisterType<NotificationService>().As<INotificationService>().SingleInstance();
            builder.RegisterType<ExamMonitor>().As<IExamMonitor>().SingleInstance();
            builder.RegisterType<FileMonitorService>().AsSelf().SingleInstance();
            builder.RegisterType<CompositeFibxLoader>().As<IExamLoader>();
            builder.RegisterType<FibxLoader>().AsSelf();
            builder.RegisterType<Fibx2Loader>().AsSelf();
            builder.RegisterType<BasicInfoHandler>().As<IZipExamHandler>();
            builder.RegisterType<ReportImageHandler>().As<IZipExamHandler>();
            builder.RegisterType<ExamPersistHandler>().As<IZipExamHandler>();
            builder.RegisterType<AutoAssignPatientHandler>().As<IZipExamHandler>();
            builder.Register(c => new FibxFileHandler(c.Resolve<IServiceContainer>())).As<IFibxFileHandler>();
            builder.RegisterType<AuthenticationService>().As<IAuthenticationService>();
            builder.RegisterType<MessageHub>().AsSelf().ExternallyOwned();
            builder.RegisterType<ReportApiService>().As<IReportApiService>().SingleInstance();
            builder.RegisterType<Service.ReportTemplateManager>().As<IReportTemplateManager>().SingleInstance();
            builder.RegisterType<LHMHttpClientService>().AsSelf().SingleInstance();
            builder.RegisterType<SystemConfigService>().As<ISystemConfigService>();
            builder.RegisterType<AclManager>().As<IAclManager>().SingleInstance();
            builder.RegisterType<DbBackupManager>().As<IDbBackupManager>().SingleInstance();
            builder.RegisterType<PluginManager>().As<IPluginManager>().SingleInstance().UsingConstructor(typeof(IServiceContainer));
            builder.RegisterType<ESCloudPlugin.ESCloudSyncExam>().Named<IPlugin>("ESCloud").SingleInstance();
            builder.RegisterType<ESCloudPlugin.ESCloudGetPatientInfo>().Named<IPlugin>("ESCloudPatientInfo").SingleInstance();
            builder.RegisterType<FTPUploadPlugin.FTPUpload>().Named<IPlugin>("FTPUpload").SingleInstance();
            builder.RegisterType<BindExamPatientPlugin.BindExamPatient>().Named<IPlugin>("BindExamPatient").SingleInstance();
            builder.RegisterType<AppTrackerPlugin.AppTracker>().Named<IPlugin>("AppTracker").SingleInstance();

            // Business services: 041 interfaces, 030 implementations.
            builder.RegisterType<DbContext>().As<IDbContext>().SingleInstance();
            builder.RegisterType<ExamService>().As<Business.Service.Interface.IExamService>();
            builder.RegisterType<ExamBIService>().As<IExamBIService>();
            builder.RegisterType<PatientService>().As<Business.Service.UserCase.Interface.IPatientService>();
            builder.RegisterType<PatientScoreService>().As<IPatientScoreService>();
            builder.RegisterType<DevicePropertyService>().As<IDevicePropertyService>();
            builder.RegisterType<DictionaryService>().As<Business.Interface.UserCase.Interface.IDictionaryService>();
            builder.RegisterType<DictionaryItemService>().As<Business.Interface.UserCase.Interface.IDictionaryItemService>();
            builder.RegisterType<InstitutionBIService>().As<IInstitutionBIService>();
            builder.RegisterType<InstitutionImageService>().As<IInstitutionImageService>();
            builder.RegisterType<InstitutionUserService>().As<IInstitutionUserService>();
            builder.RegisterType<UserService>().As<IUserService>();
            builder.RegisterType<UserManagerService>().As<IUserManagerService>();
            builder.RegisterType<ConfigParameterService>().As<IConfigParameterService>();
            builder.RegisterType<ReportTemplateService>().As<IReportTemplateService>();
            builder.RegisterType<ExamSignService>().As<IExamSignService>();
            // One instance: BeginBackupTask starts the timer that EndBackupTask stops.
            builder.RegisterType<BackupFileService>().As<IBackupFileService>().SingleInstance();
            builder.RegisterType<BatchProcessExamService>().As<IBatchProcessService>();
            builder.RegisterType<ReportService>().As<IReportService>();
            builder.RegisterType<FSScoreReportService>().As<IFSScoreReportService>();
            builder.RegisterType<ReportCacheService>().As<IReportCacheService>();
            builder.RegisterType<PPEService>().As<Business.Service.UserCase.Interface.IPPEManagementService>();
            builder.RegisterType<PPEExamService>().As<Business.Service.UserCase.Interface.IPPEExamService>();
        }

        /// <summary>
        /// The address the server calls itself at: the first address it listens on, with a
        /// wildcard host (http://+:5000/) made localhost.
        /// </summary>
        private static string GetLocalUrl(IAppBuilder app)
        {
            if (app.Properties.TryGetValue("host.Addresses", out var value) && value is IEnumerable<IDictionary<string, object>> addresses)
            {
                var address = addresses.FirstOrDefault();
                if (address != null)
                {
                    var host = address["host"] as string;
                    if (host == "+" || host == "*")
                    {
                        host = "localhost";
                    }
                    return $"{address["scheme"]}://{host}:{address["port"]}{address["path"]}";
                }
            }
            var url = ConfigurationManager.AppSettings["Server.ServiceUrl"] ?? "http://+:5000/";
            return url.Replace("://+", "://localhost").Replace("://*", "://localhost").TrimEnd('/');
        }

        /// <summary>
        /// The modules give a route's defaults either as Web API does ({ controller, action }) or
        /// as { Controller = "Action" }: the latter is turned into controller and action.
        /// </summary>
        private static object ToRouteDefaults(object defaults)
        {
            if (defaults == null)
            {
                return null;
            }
            var values = defaults.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(defaults), StringComparer.OrdinalIgnoreCase);
            if (values.ContainsKey("controller") || values.Count != 1)
            {
                return defaults;
            }
            var pair = values.First();
            return new System.Web.Http.Routing.HttpRouteValueDictionary { { "controller", pair.Key }, { "action", pair.Value } };
        }

        /// <summary>
        /// Every [Route] action becomes a conventional route of its template. Attribute routing
        /// itself (MapHttpAttributeRoutes) is not used: it hides [Route] actions from the
        /// conventional routes the clients call them by.
        /// </summary>
        private static void MapRouteAttributes(HttpConfiguration config, IEnumerable<Type> controllers)
        {
            var index = 0;
            foreach (var controller in controllers)
            {
                var prefix = controller.GetCustomAttribute<RoutePrefixAttribute>()?.Prefix;
                var controllerName = controller.Name.EndsWith("Controller") ? controller.Name.Substring(0, controller.Name.Length - "Controller".Length) : controller.Name;
                foreach (var method in controller.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    var actionName = method.GetCustomAttribute<ActionNameAttribute>()?.Name ?? method.Name;
                    foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                    {
                        var template = string.IsNullOrEmpty(prefix) ? route.Template : prefix + "/" + route.Template;
                        config.Routes.MapHttpRoute("attr_" + (index++) + "_" + controllerName + "_" + actionName, template.TrimStart('~', '/'),
                            new { controller = controllerName, action = actionName });
                    }
                }
            }
        }

        /// <summary>
        /// The types of an assembly that load here: module assemblies also hold WPF screens,
        /// which Mono cannot load.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>
        /// A Web API controller, tested by name first: asking a WPF-typed class whether it is a
        /// controller throws under Mono.
        /// </summary>
        private static bool IsController(Type t)
        {
            return t != null && t.Name.EndsWith("Controller") && t.IsClass && t.IsVisible && !t.IsAbstract && typeof(System.Web.Http.Controllers.IHttpController).IsAssignableFrom(t);
        }

        private static FileServerOptions FileServer(DirectoryInfo root, bool browse, Microsoft.Owin.StaticFiles.ContentTypes.IContentTypeProvider contentTypes)
        {
            var options = new FileServerOptions
            {
                FileSystem = new PhysicalFileSystem(root.FullName),
                EnableDirectoryBrowsing = browse,
                EnableDefaultFiles = false
            };
            options.StaticFileOptions.ContentTypeProvider = contentTypes;
            return options;
        }

        /// <summary>
        /// Web API's resolver over the Autofac container: one lifetime scope per request.
        /// </summary>
        private class AutofacWebApiDependencyResolver : IDependencyResolver
        {
            private readonly ILifetimeScope _scope;

            public AutofacWebApiDependencyResolver(ILifetimeScope scope)
            {
                _scope = scope;
            }

            public object GetService(Type serviceType) => _scope.ResolveOptional(serviceType);

            public IEnumerable<object> GetServices(Type serviceType) =>
                ((System.Collections.IEnumerable)_scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).Cast<object>();

            public IDependencyScope BeginScope() => new AutofacWebApiDependencyResolver(_scope.BeginLifetimeScope());

            public void Dispose()
            {
                if (!(_scope is IContainer))
                {
                    _scope.Dispose();
                }
            }
        }

        /// <summary>
        /// SignalR's resolver: hubs and other services from the Autofac container, SignalR's own
        /// services from the default resolver.
        /// </summary>
        private class AutofacSignalRDependencyResolver : DefaultDependencyResolver
        {
            private readonly ILifetimeScope _scope;

            public AutofacSignalRDependencyResolver(ILifetimeScope scope)
            {
                _scope = scope;
            }

            public override object GetService(Type serviceType) => _scope.ResolveOptional(serviceType) ?? base.GetService(serviceType);
        }
    }
}
