/*
 * Test harness for the business services. BusinessHost creates a fresh MySQL database with a
 * random name, builds its schema from the embedded scripts and writes a small config file into a
 * temporary workspace. It registers the services and recording fakes in an Autofac container,
 * which tests reach through Get. Execute and Query let tests arrange and inspect rows directly.
 * The recording classes take the place of notifications, the channel processor and the message
 * hub, and they keep what the services hand them in public lists for assertions. Dispose tears
 * everything down: container, pooled connections, database, then the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autofac;
using Dapper;
using MySql.Data.MySqlClient;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.Interface;
using Telvevan.Business.Service.UserCase;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Common.QRCoder;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.MySql.Schema;
using Telvevan.Core.Logging;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FibroViewLite.Service;
using Xunit;

// FSCache and the services' static caches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvevan.Business.Tests
{
    /// <summary>
    /// A database of its own per test class, created as the server creates its main database: the
    /// embedded db/mysql scripts run by MySqlDbSchemaHelper. The business services are registered
    /// in Autofac against their 041 interfaces and reached through IServiceContainer.
    /// </summary>
    public class BusinessHost : IDisposable
    {
        /// <summary>
        /// The connection string has no database part, so it can create and drop the test database;
        /// Provider gets it with database= appended.
        /// </summary>
        const string Server = "server=127.0.0.1;port=3306;user id=telvevan;password=telvevan;charset=utf8mb4;SslMode=None;";

        /// <summary>
        /// The name is biztest_ plus the first 16 hex digits of a new GUID, so different host
        /// instances on the same server never share a database.
        /// </summary>
        public string Database { get; } = "biztest_" + Guid.NewGuid().ToString("N").Substring(0, 16);
        public MySqlDBProvider Provider { get; }
        public IServiceContainer Services { get; }
        public RecordingNotifications Notifications { get; } = new RecordingNotifications();
        public RecordingChannel Channel { get; } = new RecordingChannel();
        public RecordingHub Hub { get; } = new RecordingHub();
        public TestWorkspace Workspace { get; } = new TestWorkspace();
        public IConfiguration Config { get; }
        private readonly IContainer _container;

        public BusinessHost()
        {
            // Backticks quote the generated name, which holds only letters, digits and an
            // underscore.
            using (var conn = new MySqlConnection(Server))
                conn.Execute($"CREATE DATABASE `{Database}` CHARACTER SET utf8mb4;");
            Provider = new MySqlDBProvider(Server + "database=" + Database + ";");
            // Runs the .sql scripts embedded in this test assembly under db/mysql, with 0 as the
            // last argument. The assertion after it expects schema_version to hold 0 once they
            // have run.
            new MySqlDbSchemaHelper(Provider, new EmbedScriptProvider(typeof(BusinessHost).Assembly, "db/mysql", "Telvevan.FibroViewLite", ".sql"), 0).OnInit();
            using (var conn = Provider.CreateConnection())
                Assert.Equal(0, conn.ExecuteScalar<int>("select version from schema_version"));

            var configFile = Path.Combine(Workspace.Root.FullName, "config.json");
            // The ExamMonitor section turns backup off with an empty path, so services that read
            // it see backup disabled; BackupDay is 7.
            File.WriteAllText(configFile, "{ \"ExamMonitor\": { \"IsEnableBackup\": false, \"BackupPath\": \"\", \"BackupDay\": 7 } }");
            Config = new Configuration(configFile);

            var b = new ContainerBuilder();
            var log = new ESLogger("business-tests");
            b.RegisterInstance(Provider).As<IDBProvider>();
            b.RegisterInstance(log).As<ILogger>();
            b.RegisterInstance(Notifications).As<INotificationService>();
            b.RegisterInstance(Channel).As<IChannelMessageProcessor>();
            b.RegisterInstance(Hub).As<IMessageHubProxy>();
            b.RegisterInstance(Workspace).As<IServerWorkspace>();
            b.RegisterInstance(Config).As<IConfiguration>();
            b.RegisterInstance(new PluginManager(log4net.LogManager.GetLogger("business-tests"), Config, null)).As<IPluginManager>();
            // PPEService resolves the device-code reader; no test here reads a device code (the server's reader, keyed as
            // the server keys it, refuses them: ManagementModules PPETests).
            b.RegisterInstance(new QRCodeSerivceBuilder().Build()).As<IQRCodeService>();
            // Services resolved from the container can ask for IServiceContainer and get one over
            // the resolving lifetime scope, so they reach other services the way tests do.
            b.Register(c => new AutofacServiceContainer(c.Resolve<ILifetimeScope>())).As<IServiceContainer>();
            // A single DbContext serves the whole container, and every service gets the same
            // instance.
            b.RegisterType<DbContext>().As<IDbContext>().SingleInstance();
            // These services are registered with no lifetime, so Autofac makes a new instance on
            // every resolve.
            b.RegisterType<ExamBIService>().As<IExamBIService>();
            b.RegisterType<ExamService>().As<IExamService>();
            b.RegisterType<PatientService>().As<IPatientService>();
            b.RegisterType<PatientScoreService>().As<IPatientScoreService>();
            b.RegisterType<DevicePropertyService>().As<IDevicePropertyService>();
            b.RegisterType<DictionaryService>().As<IDictionaryService>();
            b.RegisterType<DictionaryItemService>().As<IDictionaryItemService>();
            b.RegisterType<InstitutionBIService>().As<IInstitutionBIService>();
            b.RegisterType<InstitutionImageService>().As<IInstitutionImageService>();
            b.RegisterType<InstitutionUserService>().As<IInstitutionUserService>();
            b.RegisterType<UserService>().As<IUserService>();
            b.RegisterType<ConfigParameterService>().As<IConfigParameterService>();
            b.RegisterType<ReportTemplateService>().As<IReportTemplateService>();
            b.RegisterType<ExamSignService>().As<IExamSignService>();
            b.RegisterType<BackupFileService>().As<IBackupFileService>();
            b.RegisterType<BatchProcessExamService>().As<IBatchProcessService>();
            b.RegisterType<ReportService>().As<IReportService>();
            b.RegisterType<FSScoreReportService>().As<IFSScoreReportService>();
            b.RegisterType<ReportCacheService>().As<IReportCacheService>();
            b.RegisterType<PPEService>().As<IPPEManagementService>();
            b.RegisterType<PPEExamService>().As<IPPEExamService>();
            _container = b.Build();
            Services = new AutofacServiceContainer(_container);
        }

        /// <summary>
        /// Resolves from the root container through IServiceContainer.
        /// </summary>
        public T Get<T>() => Services.Resolve<T>();

        /// <summary>Runs SQL on the test database (arranging rows the services only read).</summary>
        public int Execute(string sql, object param = null)
        {
            using (var conn = Provider.CreateConnection())
                return conn.Execute(sql, param);
        }

        public IEnumerable<T> Query<T>(string sql, object param = null)
        {
            // Dapper's Query buffers by default, so the results are complete before the connection
            // is disposed.
            using (var conn = Provider.CreateConnection())
                return conn.Query<T>(sql, param);
        }

        public void Dispose()
        {
            // The container goes first, so no service still holds the database when it is dropped.
            _container.Dispose();
            // Pooled connections still open on the test database are closed before the DROP, which
            // would otherwise wait on them.
            MySqlConnection.ClearAllPools();
            using (var conn = new MySqlConnection(Server))
                conn.Execute($"DROP DATABASE IF EXISTS `{Database}`;");
            Workspace.Dispose();
        }
    }

    public class TestWorkspace : Workspace, IServerWorkspace, IDisposable
    {
        /// <summary>
        /// A new folder under the system temp path, one per workspace, is made when the object is
        /// constructed.
        /// </summary>
        private readonly DirectoryInfo _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvevan-biz-" + Guid.NewGuid().ToString("N")));

        public TestWorkspace() : base(new ESLogger("business-tests")) { }

        public override DirectoryInfo Root => _root;
        /// <summary>
        /// Each root below is a folder of the given name, obtained through GetFolder.
        /// </summary>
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
            // An IOException, for example from a file still open, leaves the folder behind rather
            // than failing the test run.
            try { _root.Delete(true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Records exam, worklist and server-event notifications in lists, locking each list on add.
    /// Patient changes are dropped, and none of the events is ever raised.
    /// </summary>
    public class RecordingNotifications : INotificationService
    {
        public List<ExamChange> Exams { get; } = new List<ExamChange>();
        public List<WorklistChange> Worklists { get; } = new List<WorklistChange>();
        public List<ServerEventType> ServerEvents { get; } = new List<ServerEventType>();

        /// <summary>
        /// The service always reports as started; Start and Stop do nothing.
        /// </summary>
        public bool IsStarted => true;
        public Task Start() => Task.CompletedTask;
        public Task Stop() => Task.CompletedTask;
        public event EventHandler<ExamEventArgs> OnExamChanged;
        public event EventHandler<WorklistEventArgs> OnWorklistChanged;
        public event EventHandler<ServerEventArgs> OnServerEventArrived;
        public event EventHandler<MessageEventArgs> OnMessageArrived;
        public event EventHandler<PPEEventArgs> OnPPEArrived;
        public event EventHandler<PatientEventArgs> OnPatientChanged;

        public Task Notify(ExamChange examChange)
        {
            lock (Exams) Exams.Add(examChange);
            return Task.CompletedTask;
        }

        public void NotifyWorklistChanged(WorklistChange change) { lock (Worklists) Worklists.Add(change); }
        public void NotifyServerEvent(ServerEventType type) { lock (ServerEvents) ServerEvents.Add(type); }
        public void NotifyPatientChanged(PatientChange change) { }
    }

    /// <summary>The channels' message processor: keeps the commands the services hand to it.</summary>
    public class RecordingChannel : IChannelMessageProcessor
    {
        public List<KeyValuePair<string, string>> Messages { get; } = new List<KeyValuePair<string, string>>();

        public Task<MessageResponse> Process(string messageType, string rawMessage)
        {
            lock (Messages) Messages.Add(new KeyValuePair<string, string>(messageType, rawMessage));
            // Every call answers with a null MessageResponse.
            return Task.FromResult<MessageResponse>(null);
        }
    }

    /// <summary>
    /// Keeps only PPE changes. Every other hub call is ignored, and IsConnected is always true.
    /// </summary>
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
        public void PPEChanged(PPEChanged changed) => PPEChanges.Add(changed);
        public void PatientChanged(PatientChange patientChange) { }
    }
}
