/*
 * Wires the connectivity features into the host's module system in two phases. OnRegister fills
 * the service container with the channel, HTTP listener, test and task wizard services, three
 * database providers, the Web API routes, the proxies and the message handlers. OnStartup then
 * gives those same providers their connection strings and builds the main and log schemas. The
 * IConnectivityDBProviders instance is the state shared by the two phases, so its backend (SQLite
 * by default, MySQL when the database config says so) must match the connection string format
 * OnStartup picks. After the schemas, startup waits five seconds, starts the connectivity manager
 * and initializes the task wizard; OnShutdown stops the manager.
 */
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.MySql.Schema;
using Telvevan.Core.Data.Schema;
using Telvevan.Core.Data.Sqlite;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Service;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using System;
using System.IO;
using Telvevan.External.BradaLix;

namespace Telvevan.FibroViewLite.Connectivity
{
    public partial class ConnectivityModule : IModule
    {
        /// <summary>
        /// Each constant is passed as the version argument of a schema helper. Every backend and
        /// every database (main, log) has its own constant, so the SQLite and MySQL values move
        /// independently of each other.
        /// </summary>
        private const int DB_VERSION_SQLITE = 7;
        private const int LOG_DB_VERSION_SQLITE = 2;

        /// <summary>
        /// MySQL counterparts of the SQLite versions above, read by InitDBSchema and
        /// InitLogDBSchema when the provider's DbType is MySql.
        /// </summary>
        private const int DB_VERSION_MYSQL = 2;
        private const int LOG_DB_VERSION_MYSQL = 2;

        /// <summary>
        /// Version for the FS channel store. InitFSChannelDBSchema builds that store only for
        /// SQLite.
        /// </summary>
        private const int FSCHANNEL_DB_VERSION_SQLITE = 0;

        /// <summary>
        /// Set at the start of OnStartup and read by OnShutdown. It stays null if startup never
        /// ran, and OnShutdown then skips stopping the manager.
        /// </summary>
        private IServiceContainer _container;

        public string ID { get { return "ConnectivityModule"; } }

        public int Version
        {
            get { return 1; }
        }

        public string Description
        {
            get { return ""; }
        }

        public ModuleType Type
        {
            // A flags value holding both kinds, so a HasFlag test for either Business or Utility
            // succeeds on this module.
            get { return ModuleType.Business | ModuleType.Utility; }
        }

        public void OnRegister(IModuleRegistrationContext context)
        {
            // Server-side services, storage and routes are registered only when the Application
            // flag is present. The WPF check below is independent, so an environment carrying both
            // flags gets both sets.
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.Application))
            {
                // Registered with Register, unlike the managers below, which use
                // RegisterSingleton.
                context.Register<ChannelFactory>(typeof(ChannelFactory));
                // One singleton registration under two interfaces. OnStartup and OnShutdown reach
                // it through IConnectivityManager to call Start and Stop.
                context.RegisterSingleton<ConnectivityManager>(typeof (IConnectivityManager), typeof (IChannelManager));
                context.RegisterSingleton<HttpMessageManager>(typeof(IChannelMessageProcessor), typeof(IHttpListenerManager));
                context.RegisterSingleton<ChannelTestEngine>(typeof (IChannelTestEngine));

                // Also as ITaskWizardService, which TaskWizardJobController and the report API resolve.
                context.RegisterSingleton<Telvevan.FibroViewLite.Connectivity.Service.TaskWizardService>(typeof(Telvevan.FibroViewLite.Connectivity.Service.TaskWizardService), typeof(Interface.ITaskWizardService));

                // IDbContext is backed by a DbContext singleton. The connectivity storage itself
                // goes through the provider set built next.
                context.RegisterSingleton<DbContext>(typeof (IDbContext));
                // SQLite is the default for all three stores. Each provider is created with a null
                // argument and gets its ConnectionString only later, in OnStartup.
                var dbProviders = new ConnectivityDBProviders
                {
                    ConnectivityDBProvider = new ConnectivityDBProvider(new SQLiteDBProvider(null)),
                    ConnectivityLogDBProvider = new ConnectivityDBProvider(new SQLiteDBProvider(null)),
                    FsconnectChannelDBProvider = new ConnectivityDBProvider(new SQLiteDBProvider(null))
                };
                // The config is read again in OnStartup. Both places test for a non-null result
                // whose key is MySql, and they must agree, or a MySQL provider would be handed a
                // SQLite file string or the reverse.
                var databse = DatabaseConfigExtensions.GetDatabaseInfo();
                if (databse != null && DbType.MySql == databse.Key)
                {
                    // The SQLite set built above is replaced as a whole, so the main, log and FS
                    // channel providers always share one backend.
                    dbProviders = new ConnectivityDBProviders
                    {
                        ConnectivityDBProvider = new ConnectivityDBProvider(new MySqlDBProvider(null)),
                        ConnectivityLogDBProvider = new ConnectivityDBProvider(new MySqlDBProvider(null)),
                        FsconnectChannelDBProvider = new ConnectivityDBProvider(new MySqlDBProvider(null))
                    };

                }
                // An instance is registered rather than a type, so OnStartup resolves these very
                // objects and sets their connection strings in place.
                context.RegisterInstance(dbProviders, typeof(IConnectivityDBProviders));

                // Every route is added under the module ID with a route name, a URL template and
                // default controller and action values. A template such as "getchannel/{id}" or
                // "drop/{channelId}" binds that segment to the action parameter of the same name.
                // For messagetemplatebyid, id is marked RouteParameter.Optional, so the bare
                // "messagetemplatebyid" URL also reaches GetById. Route names must stay unique
                // within the chain. The task wizard routes at the end map onto the TaskWizardJob
                // controller, which resolves ITaskWizardService registered above.
                context.RegisterApi(ID, Assembly.GetExecutingAssembly())
                    .AddApiRoute(ID, "httpInbound", "httpinbound", new {controller = "HttpListener", action = "Inbound"})
                    .AddApiRoute(ID, "channelhttplistener", "drop/{channelId}",
                        new {controller = "HttpListener", action = "ChannelInbound"})
                    .AddApiRoute(ID, "channeltest", "channeltest", new {controller = "ChannelTest", action = "Index"})
                    .AddApiRoute(ID, "channeltestlogs", "channeltestlogs/{id}",
                        new {controller = "ChannelTest", action = "Logs"})
                    .AddApiRoute(ID, "channeltestlogsclear", "channeltestlogsclear",
                        new {controller = "ChannelTest", action = "ClearTestLog"})
                    .AddApiRoute(ID, "channelruntest", "channelruntest",
                        new {controller = "ChannelTest", action = "Run"})
                    .AddApiRoute(ID, "createchannel", "createchannel",
                        new {controller = "ConnectivityApi", action = "CreateChannel"})
                    .AddApiRoute(ID, "updatechannel", "updatechannel",
                        new {controller = "ConnectivityApi", action = "UpdateChannel"})
                    .AddApiRoute(ID, "deletechannel", "deletechannel/{id}",
                        new {controller = "ConnectivityApi", action = "DeleteChannel"})
                    .AddApiRoute(ID, "allchannels", "allchannels",
                        new {controller = "ConnectivityApi", action = "GetChannels"})
                    .AddApiRoute(ID, "getchannel", "getchannel/{id}",
                        new {controller = "ConnectivityApi", action = "GetChannel"})
                    .AddApiRoute(ID, "updatechannelstatus", "updatechannelstatus/{id}/status/{targetStatus}", new { controller = "ConnectivityApi", action = "UpdateChannelStatus" })
                    .AddApiRoute(ID, "updateinbound", "channel/{channelId}/inbound/{id}",
                        new {controller = "ConnectivityApi", action = "UpdateInBound"})
                    .AddApiRoute(ID, "updateoutbound", "channel/{channelId}/outbound/{id}",
                        new {controller = "ConnectivityApi", action = "UpdateOutBound"})
                    .AddApiRoute(ID, "createchannelmessage", "createchannelmessage",
                        new {controller = "ConnectivityApi", action = "CreateChannelMessage"})
                    .AddApiRoute(ID, "upsertchannelmessage", "upsertchannelmessage",
                        new { controller = "ConnectivityApi", action = "UpsertChannelMessage" })
                    .AddApiRoute(ID, "updatechannelmessage", "updatechannelmessage/{id}",
                        new {controller = "ConnectivityApi", action = "UpdateChannelMessage"})
                    .AddApiRoute(ID, "createchannellog", "createchannellog",
                        new {controller = "ConnectivityApi", action = "CreateChannelLog"})
                    .AddApiRoute(ID, "createAuditLog", "createAuditLog",
                        new {controller = "ConnectivityApi", action = "CreateAuditLog"})
                    .AddApiRoute(ID, "queryAuditLogPagination", "queryAuditLogPagination/{pageSize}/{pageIndex}",
                        new {controller = "ConnectivityApi", action = "QueryAuditLogPagination"})
                    .AddApiRoute(ID, "deleteAuditLogById", "deleteAuditLogById/{id}",
                        new {controller = "ConnectivityApi", action = "DeleteAuditLogById"})
                    .AddApiRoute(ID, "deleteChannelLog", "deleteChannelLog/{day}", new { controller = "ConnectivityApi", action = "DeleteChannelLog" })
                     .AddApiRoute(ID, "getDicItem", "getDicItem/{dicName}/{disValue}",
                        new { controller = "ConnectivityApi", action = "GetDicItem" })
                    .AddApiRoute(ID, "getAuditLogPlaceNames", "getAuditLogPlaceNames",
                        new { controller = "ConnectivityApi", action = "GetAuditLogPlaceNames" })
                    .AddApiRoute(ID, "getAuditLogAll", "getAuditLogAll",
                        new { controller = "ConnectivityApi", action = "GetAuditLogAll" })
                    .AddApiRoute(ID, "getchannellogs", "getchannellogs/{channelId}",
                        new {controller = "ConnectivityApi", action = "GetChannelLogs"})
                    .AddApiRoute(ID, "getchannelstatistic", "getchannelstatistic/{channelId}",
                        new {controller = "ConnectivityApi", action = "GetChannelStatistic"})
                    .AddApiRoute(ID, "getchannelstatistics", "getchannelstatistics",
                        new {controller = "ConnectivityApi", action = "GetChannelStatistics"})
                    .AddApiRoute(ID, "getunprocessedchannelmessages", "getunprocessedchannelmessages/{channelId}",
                        new {controller = "ConnectivityApi", action = "GetUnprocessedChannelMessages"})
                    .AddApiRoute(ID, "getmessagebyid", "getmessagebyid/{id}", 
                        new {controller = "ConnectivityApi", action = "GetMessageById"})
                    .AddApiRoute(ID, "importchannel", "importchannel",
                        new {controller = "ConnectivityApi", action = "ImportChannel"})
                    .AddApiRoute(ID, "clonechannel", "clonechannel",
                        new {controller = "ConnectivityApi", action = "CloneChannel"})

                    .AddApiRoute(ID, "querymessage", "querymessage/{pageSize}/{pageIndex}",
                        new {controller = "ConnectivityApi", action = "QueryMessage"})
                    .AddApiRoute(ID, "externalids", "externalids/{channelid}",
                        new {controller = "ConnectivityApi", action = "GetExternalIds"})
                    .AddApiRoute(ID, "resend", "resend/{channelid}",
                        new {controller = "ConnectivityApi", action = "Resend"})
                    .AddApiRoute(ID, "cleanlog", "cleanlog/{channelid}",
                        new { controller = "ConnectivityApi", action = "CleanLog" })

                    .AddApiRoute(ID, "isduplicated", "isduplicated/{channelid}/{externalid}",
                        new {controller = "ConnectivityApi", action = "IsDuplicated"})

                    .AddApiRoute(ID, "updatechannelsupportPatientSearch", "updatechannelsupportPatientSearch/{channelid}/{supportPatientSearch}",
                        new { controller = "ConnectivityApi", action = "UpdateSupportPatientSearch" })
                    .AddApiRoute(ID, "updatechannelenabledetailedLog", "updatechannelenableDetailedLog/{channelid}/{enableDetailedLog}",
                        new { controller = "ConnectivityApi", action = "UpdateEnableDetailedLog" })
                    .AddApiRoute(ID, "updatescript", "updatescript/{channelid}",
                        new { controller = "ConnectivityApi", action = "UpdateScript" })

                    // Message Template Api
                    .AddApiRoute(ID, "messagetemplatequery", "messagetemplatequery",
                        new {controller = "MessageTemplateApi", action = "Query"})
                    .AddApiRoute(ID, "querymessagetemplateswithpagination",
                        "querymessagetemplateswithpagination/{pageSize}/{pageIndex}",
                        new {controller = "MessageTemplateApi", action = "QueryMessageTemplatesWithPagination"})
                    .AddApiRoute(ID, "deletemessagetemplatebyid", "deletemessagetemplatebyid/{id}",
                        new {controller = "MessageTemplateApi", action = "DeleteById"})
                    .AddApiRoute(ID, "messagetemplatebyid", "messagetemplatebyid/{id}",
                        new
                        {
                            controller = "MessageTemplateApi",
                            action = "GetById",
                            id = RouteParameter.Optional
                        })
                    .AddApiRoute(ID, "messagetemplatebyids", "messagetemplatebyids",
                        new {controller = "MessageTemplateApi", action = "GetByIds"})
                    .AddApiRoute(ID, "allmessagetemplates", "allmessagetemplates",
                        new {controller = "MessageTemplateApi", action = "GetAll"})
                    .AddApiRoute(ID, "updatemessagetemplate", "updatemessagetemplate",
                        new {controller = "MessageTemplateApi", action = "Update"})
                    .AddApiRoute(ID, "createmessagetemplate", "createmessagetemplate",
                        new {controller = "MessageTemplateApi", action = "Create"})
                    .AddApiRoute(ID, "deletemessagetemplate", "deletemessagetemplate/{id}",
                        new {controller = "MessageTemplateApi", action = "Delete"})
                    .AddApiRoute(ID, "importtemplate", "importtemplate",
                        new {controller = "MessageTemplateApi", action = "ImportTemplate"})

                    .AddApiRoute(ID, "checkmessageretiention", "checkmessageretiention/{channelid}",
                        new { controller = "ConnectivityApi", action = "CheckMessageRetiention" })

                    // 业务流程管理
                    .AddApiRoute(ID, "AddTaskWizTask", "AddTaskWizTask",
                        new { controller = "TaskWizardJob", action = "AddTaskWizTask" })
                    .AddApiRoute(ID, "StarTask", "StarTask",
                        new { controller = "TaskWizardJob", action = "StarTask" })
                    .AddApiRoute(ID, "StopTask", "StopTask",
                        new { controller = "TaskWizardJob", action = "StopTask" })
                    .AddApiRoute(ID, "GetTaskByID", "GetTaskByID/{taskId}",
                        new { controller = "TaskWizardJob", action = "GetTaskByID" })
                    .AddApiRoute(ID, "GetAllTask", "GetAllTask",
                        new { controller = "TaskWizardJob", action = "GetAllTask" })
                    .AddApiRoute(ID, "UpdateTask", "UpdateTask",
                        new { controller = "TaskWizardJob", action = "UpdateTask" });


            }

            // Runs independently of the Application check above. A desktop-only start registers
            // the views and the proxies below, but no server services.
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.WPFUserInterface))
            {
                // The views are WPF types: they stay in their own method, so the server never
                // compiles a method that names them.
                RegisterViews(context);
            }

            // These proxy registrations and the handler additions below sit outside both flag
            // checks, so they run in every startup environment.
            context.Register<DevicePropertyProxy>(typeof(IDevicePropertyProxy));
            context.Register<ConnectivityServiceProxy>(typeof(IConnectivityService));
            context.Register<MirthServiceProxy>(typeof(IMirthService));
            context.Register<Clogger>(typeof(IClogger));

            context.Register<MessageTemplateProxy>(typeof(IMessageTemplateService));


            // MessageHandlerManager.Current is a shared instance rather than the container, so
            // these five handler types are added to it whatever the environment flags are.
            MessageHandlerManager.Current.Add<BS002MessageHandler>();
            MessageHandlerManager.Current.Add<BS003MessageHandler>();
            MessageHandlerManager.Current.Add<BS004MessageHandler>();
            MessageHandlerManager.Current.Add<BS005MessageHandler>();
            MessageHandlerManager.Current.Add<BS320MessageHandler>();
        }

        /// <summary>
        /// Registers the WPF screens (ConnectivityModule.Views.cs, built with the desktop).
        /// </summary>
        partial void RegisterViews(IModuleRegistrationContext context);

        /// <summary>
        /// Builds the main connectivity schema for the given provider. The provider's DbType picks
        /// the embedded script folder (db/sqlite/connectivity or db/mysql/connectivity) and the
        /// matching version constant. The schema helper is then created and its OnInit runs. The
        /// provider's ConnectionString has to be set before this call, because the helper is handed
        /// the provider itself.
        /// </summary>
        private static void InitDBSchema(IDBProvider db)
        {
            // Both locals stay null unless one of the two supported cases assigns them, and the
            // null check after the switch relies on that.
            IScriptProvider scriptProvider = null;
            DbSchemaHelper schemaHelper = null;
            switch (db.DbType)
            {
                case DbType.SQLite:
                    scriptProvider = new EmbedScriptProvider(Assembly.GetExecutingAssembly(), "db/sqlite/connectivity",
                        "Telvevan.FibroViewLite.Connectivity", ".sql");
                    schemaHelper = new SQLiteDbSchemaHelper(db, scriptProvider, DB_VERSION_SQLITE);
                    break;

                case DbType.MySql:
                    scriptProvider = new EmbedScriptProvider(Assembly.GetExecutingAssembly(), "db/mysql/connectivity",
                        "Telvevan.FibroViewLite.Connectivity", ".sql");
                    schemaHelper = new MySqlDbSchemaHelper(db, scriptProvider, DB_VERSION_MYSQL);
                    break;
                case DbType.Sql:
                    break;
                case DbType.Oracle:
                    break;
                case DbType.Unknown:
                    break;
                default:
                    break;
            }

            // The Sql, Oracle and Unknown cases, like the default branch, leave schemaHelper null
            // and end up here.
            if (schemaHelper == null)
            {
                // For example, a provider whose DbType is Oracle throws "DbType of Oracle is not
                // supported!" before any script is touched.
                throw new NotSupportedException(string.Format("DbType of {0} is not supported!", db.DbType));
            }

            // Runs with the provider, the script source and the version chosen by the matching
            // case.
            schemaHelper.OnInit();
        }

        /// <summary>
        /// Same shape as InitDBSchema, but it reads the connectivity_log script folders and passes
        /// the LOG_DB_VERSION constants, so the log store's schema is versioned apart from the main
        /// one.
        /// </summary>
        private static void InitLogDBSchema(IDBProvider db)
        {
            IScriptProvider scriptProvider = null;
            DbSchemaHelper schemaHelper = null;
            switch (db.DbType)
            {
                case DbType.SQLite:
                    scriptProvider = new EmbedScriptProvider(Assembly.GetExecutingAssembly(), "db/sqlite/connectivity_log",
                        "Telvevan.FibroViewLite.Connectivity", ".sql");
                    schemaHelper = new SQLiteDbSchemaHelper(db, scriptProvider, LOG_DB_VERSION_SQLITE);
                    break;

                case DbType.MySql:
                    scriptProvider = new EmbedScriptProvider(Assembly.GetExecutingAssembly(), "db/mysql/connectivity_log",
                        "Telvevan.FibroViewLite.Connectivity", ".sql");
                    schemaHelper = new MySqlDbSchemaHelper(db, scriptProvider, LOG_DB_VERSION_MYSQL);
                    break;
                case DbType.Sql:
                    break;
                case DbType.Oracle:
                    break;
                case DbType.Unknown:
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

        /// <summary>
        /// Handles only SQLite, using the db/channelFS/sqlite scripts and
        /// FSCHANNEL_DB_VERSION_SQLITE. MySql falls through with Sql and Oracle, so a MySQL
        /// provider passed here throws NotSupportedException.
        /// </summary>
        private static void InitFSChannelDBSchema(IDBProvider db)
        {
            IScriptProvider scriptProvider = null;
            DbSchemaHelper schemaHelper = null;
            switch (db.DbType)
            {
                case DbType.SQLite:
                    scriptProvider = new EmbedScriptProvider(Assembly.GetExecutingAssembly(), "db/channelFS/sqlite",
                        "Telvevan.FibroViewLite.Connectivity", ".sql");
                    schemaHelper = new SQLiteDbSchemaHelper(db, scriptProvider, FSCHANNEL_DB_VERSION_SQLITE);
                    break;
                case DbType.Sql:
                    break;
                case DbType.Oracle:
                    break;
                case DbType.Unknown:
                    break;
                case DbType.MySql:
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

        /// <summary>
        /// The storage setup is skipped entirely outside the Application environment, and so are
        /// the manager start and the task wizard init. The order inside matters: connection strings
        /// are set, then schemas are built, then the manager starts after a delay, then the task
        /// wizard initializes.
        /// </summary>
        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            // Kept so that OnShutdown, which receives no container, can resolve the manager again.
            _container = container;

            if (environment.HasFlag(StartupEnvironment.Application))
            {
                var serverWorkspace = container.Resolve<IServerWorkspace>();
                // With no server workspace, no connection string is assigned and no schema runs,
                // but the code still goes on to start the manager below.
                if (serverWorkspace != null)
                {
                    var dbProviders = container.Resolve<IConnectivityDBProviders>();
                    // Each SQLite store is a file under DatabaseRoot. With a root of /srv/db, the
                    // main string begins "Data Source=/srv/db/connectivity.sqlite" and the log
                    // string begins "Data Source=/srv/db/connectivity_log.sqlite".
                    string fsconnectDBConnectionString = "Data Source=" + Path.Combine(serverWorkspace.DatabaseRoot.FullName, "velmetecconnect.sqlite") +
                                 ";Password=<db-password>;Polling=Ture";
                    string DBConnectionString = "Data Source=" + Path.Combine(serverWorkspace.DatabaseRoot.FullName, "connectivity.sqlite") +
                                 ";Password=<db-password>;Polling=Ture";
                    string logDBConnectionString = "Data Source=" + Path.Combine(serverWorkspace.DatabaseRoot.FullName, "connectivity_log.sqlite") +
                                 ";Password=<db-password>;Polling=Ture";
                    // Same condition as in OnRegister. When it holds, the SQLite defaults above
                    // are overwritten with MySQL strings to match the MySQL providers registered
                    // there.
                    var database = DatabaseConfigExtensions.GetDatabaseInfo();
                    if (database != null && DbType.MySql == database.Key)
                    {
                        var info = database.Value;
                        // All three stores share one server and one set of credentials and differ
                        // only in database name. With DataBaseName "fv", the FS channel store uses
                        // "fv", the main store "fv_connectivity" and the log store
                        // "fv_connectivity_log".
                        fsconnectDBConnectionString = string.Format("server={0};Port={1};User Id={2};password={3};Database={4};charset=utf8mb4;Connect Timeout=300;Max Pool Size=4000;SslMode=Disabled;", info.ServerName, info.Port, info.UserName, info.PassWord, info.DataBaseName);
                        DBConnectionString = string.Format("server={0};Port={1};User Id={2};password={3};Database={4}_connectivity;charset=utf8mb4;Connect Timeout=300;Max Pool Size=4000;SslMode=Disabled;", info.ServerName, info.Port, info.UserName, info.PassWord, info.DataBaseName);
                        logDBConnectionString = string.Format("server={0};Port={1};User Id={2};password={3};Database={4}_connectivity_log;charset=utf8mb4;Connect Timeout=300;Max Pool Size=4000;SslMode=Disabled;", info.ServerName, info.Port, info.UserName, info.PassWord, info.DataBaseName);
                        // AddTypeHandler changes Dapper's process-wide mapping. Here it happens
                        // only when MySQL is the main backend, not for a MySQL migration target
                        // alone.
                        Dapper.SqlMapper.AddTypeHandler(new MySqlDateTimeHandler());
                    }
                    // The FS channel provider gets its string here, but this method builds schemas
                    // only for the main and log providers.
                    dbProviders.FsconnectChannelDBProvider.ConnectionString = fsconnectDBConnectionString;
                    dbProviders.ConnectivityDBProvider.ConnectionString = DBConnectionString;
                    // Each provider's ConnectionString is assigned on the line just before its
                    // Init call, because the schema helper works through that provider.
                    InitDBSchema(dbProviders.ConnectivityDBProvider);
                    dbProviders.ConnectivityLogDBProvider.ConnectionString = logDBConnectionString;
                    InitLogDBSchema(dbProviders.ConnectivityLogDBProvider);
                    // 如果开启了数据迁移
                    var migrationData = DatabaseConfigExtensions.GetDatabaseInfoByMigrateData(DbType.MySql);
                    // The migration config is requested for MySql, and its key is checked again.
                    // When both hold, the MySQL target gets its main and log schemas created,
                    // whichever backend the running service uses.
                    if (migrationData != null && migrationData.Key == DbType.MySql)
                    {
                        var mSqlInfo = migrationData.Value;
                        // The target keeps the same "_connectivity" and "_connectivity_log" naming
                        // as above, but its strings leave out the timeout and pool size settings.
                        string mySqlDBConnectionString = string.Format("server={0};Port={1};User Id={2};password={3};Database={4}_connectivity;charset=utf8mb4;SslMode=Disabled;", mSqlInfo.ServerName, mSqlInfo.Port, mSqlInfo.UserName, mSqlInfo.PassWord, mSqlInfo.DataBaseName);
                        string mySqlLogDBConnectionString = string.Format("server={0};Port={1};User Id={2};password={3};Database={4}_connectivity_log;charset=utf8mb4;SslMode=Disabled;", mSqlInfo.ServerName, mSqlInfo.Port, mSqlInfo.UserName, mSqlInfo.PassWord, mSqlInfo.DataBaseName);
                        // These two providers are local and are never put in the container. They
                        // exist only so the schema helpers can run against the migration target.
                        var dbProvider = new ConnectivityDBProvider(new MySqlDBProvider(null)) { ConnectionString = mySqlDBConnectionString };
                        var logDbProvider = new ConnectivityDBProvider(new MySqlDBProvider(null));
                        logDbProvider.ConnectionString = mySqlLogDBConnectionString;
                        InitDBSchema(dbProvider);
                        InitLogDBSchema(logDbProvider);
                    }
                }




                // Resolved from the same singleton registration made in OnRegister. Because this
                // line is outside the workspace check, it runs even when no storage was
                // configured.
                var connectivityManager = container.Resolve<IConnectivityManager>();
                // The await covers the five-second delay and then the continuation that calls
                // Start, so the task wizard init below begins only after Start has been called.
                await Task.Delay(5000).ContinueWith(t =>
            {
                connectivityManager.Start();
            });

                // The task wizard's saved jobs start once the channels are up (Init waits for
                // the manager's Started event).
                await container.Resolve<Interface.ITaskWizardService>().Init();
            }

        }

        /// <summary>
        /// Does nothing unless the Application flag is set and OnStartup has stored the container.
        /// </summary>
        public async  Task OnShutdown(StartupEnvironment environment)
        {
            if (environment.HasFlag(StartupEnvironment.Application) && _container != null)
            {
                // Resolves the manager again and awaits its Stop, so shutdown finishes only once
                // that task completes.
                await _container.Resolve<IConnectivityManager>().Stop();
            }
        }
    }
}
