/*
 * Hosts the OWIN web server and wires up the back-end services once it is running. Start builds
 * the host with OwinStartup and keeps the dependency scope it returns. StartInternal then resolves
 * services from that scope, starts monitoring and notifications, registers plugins, and subscribes
 * handlers that turn exam, worklist and file events into plugin events. Stop waits for the backup
 * manager and the modules to shut down before disposing the host. Logger must be assigned before
 * Start or Stop is called.
 */
using System.Net.Sockets;
using System.Web.Http;
using System.Web;
using Microsoft.Owin.Hosting;
using log4net;
using Microsoft.Owin.Builder;
using Owin;
using System.Web.Http.Dispatcher;
using System;
using System.IO;
using Microsoft.Owin;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ViewModels;
using Newtonsoft.Json;
using Telvevan.FibroViewLite.WindowsService;
using Autofac;
using System.Timers;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FibroViewLite.Middlewares.Session;
using System.Collections.Concurrent;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.Core.Common;
using System.Linq;
using Telvevan.FibroViewLite.Service;
using Microsoft.AspNet.SignalR.Infrastructure;
using Telvevan.Core.Modularity;
using Telvevan.Core.Acl;
using Telvevan.Core.SystemInfo;
using MySql.Data.MySqlClient;
using Telvevan.Business.Service;
using Telvevan.FibroViewLite.Service.Interface;
using Dapper;

namespace Telvevan.FibroViewLite
{
    /// <summary>
    /// FibroViewLite WebApp
    /// </summary>
    public class WebApp
    {

        /// <summary>
        /// Whether the web host is started
        /// </summary>
        private bool isStarted = false;
        /// <summary>
        /// The running host; disposing it in Stop stops listening.
        /// </summary>
        private IDisposable _webApp;
        /// <summary>
        /// Captured inside the startup callback; every service in StartInternal and in the event
        /// handlers is resolved from it.
        /// </summary>
        private ILifetimeScope _scope;

        private Plugin.IPluginManager _pluginManager;
        private IServiceManager _serviceManager;

        /// <summary>
        /// Logger
        /// </summary>
        public ESLogger Logger { get; internal set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="WebApp"/> class.
        /// </summary>
        public WebApp()
        {
        }


        private IDbBackupManager _dbbackupMgr;
        private IModuleManager _moduleManager;
        private IReportApiService _reportApiService;
        /// <summary>
        /// Create/Start the webserver.
        /// </summary>
        /// <param name="url">Url to listen on.</param>
        public void Start(string url)
        {
            try
            {
                if (url == null)
                {
                    throw new ArgumentNullException("url");
                }
                var options = new StartOptions(url);

                // The configuration callback runs while the host starts, so _scope is set by the
                // time StartInternal runs; a failure anywhere is logged and rethrown.
                _webApp = Microsoft.Owin.Hosting.WebApp.Start(options, app =>
                {
                    var startup = new WindowsService.OwinStartup();
                    var scope = startup.Configuration(app).Scope;
                    _scope = scope;
                });

                StartInternal();
            }
            catch (System.Exception e)
            {
                Logger.Error("Web host start failed.", e);
                throw;
            }
        }
        //================================================================
        private void StartInternal()
        {
            Logger.Info(string.Format("Web App Started at {0:F}", DateTime.UtcNow));
            var notiService = _scope.Resolve<Telvevan.Core.Data.INotificationService>();

            var fileMonitor = _scope.Resolve<FileMonitorService>();
            // The file monitor is started on a pool thread and not awaited, so startup goes on
            // without waiting for it; Logger is passed to Forget.
            Task.Run(() => fileMonitor.Start()).Forget(Logger);

            notiService.Start();
            // Set before the remaining steps, so a failure later in StartInternal still leaves
            // Stop treating the app as started.
            isStarted = true;
            // Plugins are resolved by name and registered in this fixed order, each with a null
            // second argument.
            _pluginManager = _scope.Resolve<Plugin.IPluginManager>();
            var esCloudPlugin = _scope.ResolveNamed<Plugin.IPlugin>("ESCloud");
            _pluginManager.RegisterPlugin(esCloudPlugin, null);

            var patientInfoPlugin = _scope.ResolveNamed<Plugin.IPlugin>("ESCloudPatientInfo");
            _pluginManager.RegisterPlugin(patientInfoPlugin, null);

            var ftpPlugin = _scope.ResolveNamed<Plugin.IPlugin>("FTPUpload");
            _pluginManager.RegisterPlugin(ftpPlugin, null);

            var bindExamPatient = _scope.ResolveNamed<Plugin.IPlugin>("BindExamPatient");
            _pluginManager.RegisterPlugin(bindExamPatient, null);

            var appTracker = _scope.ResolveNamed<Plugin.IPlugin>("AppTracker");
            _pluginManager.RegisterPlugin(appTracker, null);

            // Modules start with the shared service container before any notification handlers are
            // attached.
            _moduleManager = _scope.Resolve<IModuleManager>();
            var container = _scope.Resolve<Core.IServiceContainer>();
            _moduleManager.Startup(container);

            // Handlers are attached only after the plugins are registered, so they can rely on
            // _pluginManager being set.
            notiService.OnExamChanged += ExamNotification_OnExamArrived;
            notiService.OnWorklistChanged += WorklistNotification_OnWorklistChanged;

            var examMonitor = _scope.Resolve<IExamMonitor>();
            examMonitor.OnSaved += ExamMonitor_OnSaved;

            _serviceManager = _scope.Resolve<IServiceManager>();

            var aclManager = _scope.Resolve<IAclManager>();
            // On each license activation the ACL is reapplied with the licensed module list, which
            // is null when the activation info or the license is missing.
            _serviceManager.Activated += (s, e) =>
            {
                var moduleList = e.ActivationInfo?.License?.Modules;
                aclManager.ApplyAcl(moduleList);
            };

            // Plugins get the service-start event once the above is wired; the task is not
            // awaited.
            _pluginManager.ExecuteEventType(PluginEventType.SerivceStart).Forget(Logger);

            _dbbackupMgr = _scope.Resolve<IDbBackupManager>();
            // The Server.DbBackup.Check setting must hold at least two integers, passed in order
            // as Start's two arguments; a shorter array throws here and fails Start.
            int[] time = _scope.Resolve<IConfiguration>().GetValue<int[]>((KeyPath)"Server.DbBackup.Check");
            _dbbackupMgr.Start(time[0], time[1]);

            _reportApiService = _scope.Resolve<IReportApiService>();
            _reportApiService.Init();

            // Old *.log files are cleaned from the log folder under the workspace root, with 15
            // and the yyyyMMdd pattern passed through.
            LogCleanupUtility.CleanOldLogs(Path.Combine(_scope.Resolve<IServerWorkspace>().Root.FullName, "log"), 15, "*.log", "yyyyMMdd", this.Logger);

            var rptMrg = _scope.Resolve<IReportTemplateManager>();
            rptMrg.Init();

            //初始化Connect 版本
            InitConnectVersion();
        }

        /// <summary>
        /// Only the saved file's name, without its directory, is handed to plugins as the exam's
        /// Source.
        /// </summary>
        private void ExamMonitor_OnSaved(object sender, ExamFileSavedEventArgs e)
        {
            var exam = new Exam
            {
                Source = Path.GetFileName(e.FileName),
            };
            _pluginManager.ExecuteEventType(PluginEventType.FileCreated, exam);
        }

        /// <summary>
        /// Only NewExam changes raise plugin events; other change types are ignored.
        /// </summary>
        private void ExamNotification_OnExamArrived(object sender, ExamEventArgs e)
        {
            var examType = e.ExamChange.Type;
            switch (examType)
            {
                case ExamChange.ExamChangeType.NewExam:
                {
                    // Neither event is awaited, so the second one starts without waiting for the
                    // first to finish.
                    _pluginManager.ExecuteEventType(PluginEventType.NewExamArrived, e.ExamChange.Exam).Forget(Logger);
                    // A new exam's code may name a clinical study and its subject (AutoResolveSubjectByCode).
                    _pluginManager.ExecuteEventType(PluginEventType.ClinicalStudyAssociated, e.ExamChange.Exam).Forget(Logger);
                    break;
                }
            }
        }

        /// <summary>
        /// A worklist whose exam is done (WorklistChangedType.ExamFinished) ends that exam for the plugins.
        /// </summary>
        private void WorklistNotification_OnWorklistChanged(object sender, WorklistEventArgs e)
        {
            if (e.Change.Type == WorklistChange.WorklistChangedType.ExamFinished)
            {
                ExamFinished(e.Change.ExamUID).Forget(Logger);
            }
        }

        /// <summary>
        /// A null or empty UID skips the lookup, and plugins then receive a null exam.
        /// </summary>
        private async Task ExamFinished(string examUid)
        {
            var exam = string.IsNullOrEmpty(examUid) ? null : await _scope.Resolve<Telvevan.Business.Service.Interface.IExamService>().GetById(examUid);
            await _pluginManager.ExecuteEventType(PluginEventType.ExamFinished, exam);
        }

        /// <summary>
        /// Stop Server
        /// </summary>
        public void Stop()
        {

            // After a completed Stop the flag is false, so a second call throws.
            if (isStarted)
            {
                try
                {
                    // Stopping the backup manager on a pool thread and shutting down the modules
                    // run concurrently, and both must finish before the host is disposed.
                    Task.WaitAll(Task.Factory.StartNew(() =>
                    {
                        _dbbackupMgr.Stop();
                    }),
                    _moduleManager.Shutdown());

                    isStarted = false;
                    _webApp.Dispose();
                    Logger.Info("Web Server Stopped.");
                }
                catch (System.Exception e)
                {
                    // If stopping fails, isStarted stays true and the host is not disposed, so
                    // Stop can be called again.
                    Logger.Error("Error stopping web host", e);
                }
            }
            else
            {
                throw new System.Exception("Web Appp not started yet.");
            }
        }
        /// <summary>
        /// 安装服务前处理
        /// </summary>
        public void BeforeInstall()
        {
           
        }
        /// <summary>
        /// 初始化 Connect 版本信息
        /// </summary>
        private void InitConnectVersion()
        {
            try
            {
                var userRepo = _scope.Resolve<IDbContext>().UserRepo;
                var con = userRepo.Connection;
                // Version bookkeeping applies only to MySQL connections; any other database skips
                // it.
                if (con is MySqlConnection)
                {
                    var svrWorkspace = _scope.Resolve<IServerWorkspace>();
                    var versionPath = Path.Combine(svrWorkspace.PublishRoot.FullName, "version.json");
                    // Without publish/version.json, nothing is written.
                    if (!File.Exists(versionPath))
                    {
                        return;
                    }
                    var model = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(versionPath));
                    var mVersion = model["version"]?.ToString();
                    var mRelease_Date = model["date"]?.ToString();
                    // The table is expected to hold at most one row; SingleOrDefault throws on
                    // more, which lands in the catch and is only logged.
                    var dbVersion = con.Query<string>("Select version from fsconnect_version").SingleOrDefault();
                    // With no row yet, the file's version and date are inserted; if the file lacks
                    // those keys, nulls are written.
                    if (dbVersion == null)
                    {
                        var sql = @"Insert into fsconnect_version (version,release_date,created_at) 
                                Values(@Version,@ReleaseDate,UTC_TIMESTAMP())";
                        con.Execute(sql, new { Version = mVersion, ReleaseDate = mRelease_Date });
                    }
                    else if (dbVersion != mVersion)
                    {
                        // Where 1 = 1 updates every row, keeping the stored row in step with the
                        // file; a matching version writes nothing.
                        var sql = @"Update fsconnect_version 
                                Set version=@Version,release_date=@ReleaseDate,created_at=UTC_TIMESTAMP()
                                Where 1 = 1";
                        con.Execute(sql, new { Version = mVersion, ReleaseDate = mRelease_Date });
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged and swallowed, so a version problem never fails startup.
                Logger.Error("InitConnectVersion Error!",ex);
            }

        }
    }

}
