using Dapper;

namespace Telvevan.Core.Data.MySql.Schema
{
    /// <summary>
    /// MySQL counterpart of SQLiteDbSchemaHelper. MySQL has no PRAGMA user_version, so the schema
    /// version is kept in the one-row table schema_version of the same database. The database
    /// itself must already exist.
    /// </summary>
    public class MySqlDbSchemaHelper : DbSchemaHelper
    {
        private const string VERSION_TABLE = "schema_version";

        IScriptProvider scriptProvider;

        public MySqlDbSchemaHelper(IDBProvider dBProvider, IScriptProvider scriptProvider, int dbVersion)
            : base(dBProvider, dbVersion)
        {
            this.scriptProvider = scriptProvider;
        }

        protected override bool OnCreate()
        {
            // MySQL commits DDL statements implicitly, so a failing creation script can leave the
            // tables created before it in place.
            return ExecuteInTransaction(conn =>
            {
                foreach (var sql in scriptProvider.GetScripts(0))
                    conn.Execute(sql);
            });
        }

        protected override bool OnUpgrade(int oldVersion, int newVersion)
        {
            return ExecuteInTransaction(conn =>
            {
                foreach (var sql in scriptProvider.GetScripts(newVersion))
                    conn.Execute(sql);
            });
        }

        protected override int GetDbVersion()
        {
            using (var conn = DBProvider.CreateConnection())
            {
                var hasTable = conn.ExecuteScalar<int>("SELECT count(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @name;", new { name = VERSION_TABLE }) > 0;
                return hasTable ? conn.ExecuteScalar<int?>($"SELECT version FROM {VERSION_TABLE} LIMIT 1;") ?? 0 : 0;
            }
        }

        protected override int SetDbVersion(int version)
        {
            using (var conn = DBProvider.CreateConnection())
            {
                conn.Execute($"CREATE TABLE IF NOT EXISTS {VERSION_TABLE} (version INT NOT NULL);");
                conn.Execute($"DELETE FROM {VERSION_TABLE};");
                return conn.Execute($"INSERT INTO {VERSION_TABLE} (version) VALUES (@version);", new { version });
            }
        }

        protected override bool IsInitialized()
        {
            using (var conn = DBProvider.CreateConnection())
            {
                // Any table other than the version table means the schema has been created.
                return conn.ExecuteScalar<int>("SELECT count(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name <> @name;", new { name = VERSION_TABLE }) > 0;
            }
        }
    }
}
