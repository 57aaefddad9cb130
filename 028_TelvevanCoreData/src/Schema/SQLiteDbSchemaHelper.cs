using Dapper;
using System.Data.SQLite;

namespace Telvevan.Core.Data.Schema
{
    public class SQLiteDbSchemaHelper : DbSchemaHelper
    {
        /// <summary>
        /// Version handed to the base class by the two-argument constructor; the three-argument one
        /// lets the caller choose it.
        /// </summary>
        private const int DB_VERSION = 42;

        IScriptProvider scriptProvider;

        public SQLiteDbSchemaHelper(IDBProvider dBProvider, IScriptProvider scriptProvider)
            : base(dBProvider, DB_VERSION)
        {
            this.scriptProvider = scriptProvider;
        }

        public SQLiteDbSchemaHelper(IDBProvider dBProvider, IScriptProvider scriptProvider,int dbVersion)
            : base(dBProvider, dbVersion)
        {
            this.scriptProvider = scriptProvider;
        }

        protected override bool OnCreate()
        {
            // WAL is set on its own connection before the transaction opens, because SQLite
            // refuses to change journal_mode while a transaction is active.
            EnableWalMode();

            return ExecuteInTransaction(conn =>
            {
                var scripts = scriptProvider.GetScripts(0);

                foreach (var sql in scripts)
                    conn.Execute(sql);
            });
        }

        protected override bool OnUpgrade(int oldVersion, int newVersion)
        {
            return ExecuteInTransaction(conn =>
            {
                // Only the scripts keyed by newVersion are fetched; oldVersion is not passed to
                // the provider.
                var scripts = scriptProvider.GetScripts(newVersion);

                foreach (var sql in scripts)
                    conn.Execute(sql);
            });
        }

        protected override int GetDbVersion()
        {
            using (var conn = DBProvider.CreateConnection())
            {
                return conn.ExecuteScalar<int>("PRAGMA user_version;");
            }
        }

        protected override int SetDbVersion(int version)
        {
            using (var conn = DBProvider.CreateConnection())
            {
                return conn.Execute($"PRAGMA user_version = {version};");
            }
        }

        protected override bool IsInitialized()
        {
            using (var conn = DBProvider.CreateConnection())
            {
                return conn.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type = 'table';") > 0;
            }
        }

        void EnableWalMode()
        {
            using (var conn = DBProvider.CreateConnection())
            {
                conn.Execute("PRAGMA journal_mode = 'wal';");
            }
        }
    }
}
