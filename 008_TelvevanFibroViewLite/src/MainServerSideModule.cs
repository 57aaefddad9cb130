/*
 * Service module whose startup registers SQLite and MySQL connection providers, then initialises
 * the schema of the database chosen by Server.Db.Type; registration and shutdown do nothing.
 */
using System;
using System.Threading.Tasks;
using Telvevan.Core.Modularity;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;


namespace Telvevan.FibroViewLite
{
    public class MainServerSideModule : IModule
    {
        public string ID => "MainServerSideModule";

        public int Version => 1;

        public string Description => "Main Server Side Module include service for core features e.g. exam management, patient management, worklist management";

        public ModuleType Type => ModuleType.Service;

        public void OnRegister(IModuleRegistrationContext context)
        {
            
        }

        public async Task OnShutdown(StartupEnvironment environment)
        {
        }

        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            var cfg = container.Resolve<IConfiguration>();
            var serverWorkspace = container.Resolve<IServerWorkspace>();
            // Reads Server.Db.Type as a DbType, which picks the registered provider that the
            // schema step uses.
            var dbType = cfg.GetEnumValue<DbType>("Server.Db.Type");

            string dataDirectory = serverWorkspace.DatabaseRoot.FullName;
            // Every |DataDirectory| token in the configured connection string is replaced with the
            // full path of the workspace database folder.
            var connectionstring = cfg.GetStringValue("Server.Db.ConnectionString").Replace("|DataDirectory|", dataDirectory);
            var initDB = cfg.GetValue<bool>("Server.Db.InitOnStartup");

            // Both providers get the same connection string; only the one matching dbType is
            // created and passed to InitDBSchema.
            Core.Data.SqlConnectionProviderFactory.AddProvider(DbType.SQLite, new SQLiteDBProvider(connectionstring));
            Core.Data.SqlConnectionProviderFactory.AddProvider(Core.Data.DbType.MySql, new Core.Data.MySql.MySqlDBProvider(connectionstring));
            WindowsService.OwinStartup.InitDBSchema(SqlConnectionProviderFactory.Create(dbType));
        }
    }
}
