/*
 * Exercises DatabaseConfigExtensions against a throwaway SQLite file. The test seeds
 * database_config and migratedata_config, then checks three things: that GetDatabaseInfo picks the
 * store named by the newest row, that the connection-string helpers are built from that row, and
 * that GetDatabaseInfoByMigrateData returns the target of the waiting migration job. The
 * extensions reach the file only through the FSCache entry the test plants. GetDatabaseInfo caches
 * its answer under its own name, so that entry is cleared before every read that must see newly
 * inserted rows.
 */
using System;
using System.Data.SQLite;
using Dapper;
using Newtonsoft.Json;
using Telvevan.Core.Data.Sqlite;
using Xunit;

namespace Telvevan.Core.Data.Tests
{
    public class DatabaseConfigTests
    {
        [Fact]
        public void ConnectConfig_NewestRowPicksTheStore_AndAPendingMigrationIsRead()
        {
            using (var dir = new TempDir())
            {
                // DBSqlLiteConfig's own connection string carries Password=, which the Linux SQLite
                // library cannot open; the test hands the extensions its own file through the cache
                // entry that DBSqlLiteConfig fills.
                var connStr = $"Data Source={dir.File("connect_config.sqlite")};Pooling=false";
                // GetConSqlLiteConfigInfo is the key the extensions read their connection string
                // from; the five-minute expiry keeps it alive for the whole test.
                FSCache.Set("GetConSqlLiteConfigInfo", connStr, null, DateTime.Now.AddMinutes(5));
                // A GetDatabaseInfo result cached by an earlier test would otherwise be returned
                // instead of querying this file.
                FSCache.Remove(nameof(DatabaseConfigExtensions.GetDatabaseInfo));
                using (var conn = new SQLiteConnection(connStr))
                {
                    // Column names match DatabaseConfig's property names, so Dapper can bind the
                    // insert below straight from DatabaseConfig objects.
                    conn.Execute(@"CREATE TABLE database_config (ID INTEGER PRIMARY KEY, DbType INT, ServerName TEXT, Port INT, DataBaseName TEXT,
                                       UserName TEXT, PassWord TEXT, CreateType INT, CreateTime DATETIME);
                                   CREATE TABLE migratedata_config (ID INTEGER PRIMARY KEY, DbType INT, DatabaseConfig TEXT, DatabaseName TEXT,
                                       State INT, Attempts INT, Notes TEXT, UpdateTime DATETIME, CreateTime DATETIME);
                                   PRAGMA user_version = 2;");
                    // Dapper binds each @name to the same-named property of the object passed, so
                    // properties a row leaves unset go in as their defaults.
                    const string insert = "INSERT INTO database_config (DbType, ServerName, Port, DataBaseName, UserName, PassWord, CreateTime) VALUES (@DbType, @ServerName, @Port, @DataBaseName, @UserName, @PassWord, @CreateTime);";
                    conn.Execute(insert, new DatabaseConfig { DbType = (int)DbType.MySQL, ServerName = "old", CreateTime = new DateTime(2024, 1, 1) });
                    conn.Execute(insert, new DatabaseConfig { DbType = (int)DbType.SQLite, CreateTime = new DateTime(2024, 2, 1) });
                    // An older MySQL row and a newer SQLite row are present, and the SQLite row
                    // wins, so the choice follows CreateTime rather than insertion order.
                    Assert.Equal(DbType.SQLite, DatabaseConfigExtensions.GetDatabaseInfo().Key);

                    // The password is stored through AESEncrypt; the assertions below show that
                    // GetDatabaseInfo hands it back decrypted.
                    conn.Execute(insert, new DatabaseConfig { DbType = (int)DbType.MySQL, ServerName = "db.local", Port = 3307, DataBaseName = "fv", UserName = "u", PassWord = "secret".AESEncrypt(), CreateTime = new DateTime(2024, 3, 1) });
                    // Without this removal the cached SQLite answer from the first read would come
                    // back.
                    FSCache.Remove(nameof(DatabaseConfigExtensions.GetDatabaseInfo));
                    var info = DatabaseConfigExtensions.GetDatabaseInfo();
                    Assert.Equal(DbType.MySQL, info.Key);
                    Assert.Equal("secret", info.Value.PassWord);
                    // The MySQL string is assembled from the newest row's server, user, decrypted
                    // password, database and port; Contains allows further settings after the
                    // port.
                    Assert.Contains("server=db.local;User Id=u;password=secret;Database=fv;Port=3307;", DatabaseConfigExtensions.GetFSDataBaseConnStr().Value);
                    // The log database name is the configured one with _connectivity_log appended,
                    // so "fv" gives "fv_connectivity_log".
                    Assert.Contains("Database=fv_connectivity_log;", DatabaseConfigExtensions.GetLogConnString().Value);

                    // Each job stores its target DatabaseConfig as JSON in the DatabaseConfig
                    // column, with the target's password encrypted.
                    const string job = "INSERT INTO migratedata_config (DbType, DatabaseConfig, State, Attempts, CreateTime) VALUES (3, @config, @state, @attempts, @at);";
                    string Target(string server) => JsonConvert.SerializeObject(new DatabaseConfig { DbType = (int)DbType.MySQL, ServerName = server, PassWord = "p2".AESEncrypt() });
                    // Of the three jobs, one has succeeded, one failed after three attempts and
                    // one is waiting; only the waiting one ("target") is expected back.
                    conn.Execute(job, new { config = Target("done"), state = (int)MigratedataState.Success, attempts = 0, at = new DateTime(2024, 1, 1) });
                    conn.Execute(job, new { config = Target("failed3"), state = (int)MigratedataState.Error, attempts = 3, at = new DateTime(2024, 1, 2) });
                    conn.Execute(job, new { config = Target("target"), state = (int)MigratedataState.Waitting, attempts = 0, at = new DateTime(2024, 1, 3) });
                    var migration = DatabaseConfigExtensions.GetDatabaseInfoByMigrateData(DbType.MySQL);
                    Assert.Equal(DbType.MySQL, migration.Key);
                    Assert.Equal("target", migration.Value.ServerName);
                    // The target's password, stored encrypted inside the JSON, is decrypted on the
                    // way out.
                    Assert.Equal("p2", migration.Value.PassWord);
                }
                // Removing both entries keeps later tests from reaching this test's file through
                // the cache.
                FSCache.Remove("GetConSqlLiteConfigInfo");
                FSCache.Remove(nameof(DatabaseConfigExtensions.GetDatabaseInfo));
            }
        }
    }
}
