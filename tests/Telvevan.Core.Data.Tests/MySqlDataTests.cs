/*
 * Creates a throwaway database on a local MySQL server, builds and then upgrades its schema from
 * embedded scripts, and stores a row with awkward values. It then backs the database up to a dump
 * file and replays that dump into a second, empty database to check that the values survive. The
 * finally block drops both databases whether the assertions pass or not.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using MySql.Data.MySqlClient;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.MySql.Schema;
using Xunit;

namespace Telvevan.Core.Data.Tests
{
    public class MySqlDataTests
    {
        const string Server = "server=127.0.0.1;Port=3306;User Id=telvevan;password=telvevan;";

        [Fact]
        public void MySqlProvider_CreatesAndUpgradesSchema_AndBacksUpToARestorableDump()
        {
            // The "N" format gives 32 hex digits with no hyphens, so the name is a valid unquoted
            // identifier and is different on every run.
            var db = "tvdata_" + Guid.NewGuid().ToString("N");
            // The connection string names no database, so this connection works at server level
            // and can create databases.
            using (var admin = new MySqlConnection(Server))
                admin.Execute($"CREATE DATABASE {db}; CREATE DATABASE {db}_restore;");
            try
            {
                var provider = new MySqlDBProvider(Server + $"Database={db};");
                var scripts = new EmbedScriptProvider(typeof(MySqlDataTests).Assembly, "db/mysql", "Telvevan.Core.Data.Tests", ".sql");

                // The first call, at version 0, creates the schema. The second call upgrades it to
                // version 1, which schema_version then reports.
                new MySqlDbSchemaHelper(provider, scripts, 0).OnInit();
                new MySqlDbSchemaHelper(provider, scripts, 1).OnInit();
                using (var conn = provider.CreateConnection())
                {
                    Assert.Equal(1, conn.ExecuteScalar<int>("SELECT version FROM schema_version;"));
                    // The quote in the name, the 255 byte in the photo and the NULL note test
                    // whether the dump escapes strings, binary data and nulls correctly.
                    conn.Execute("INSERT INTO patient (Name, Photo, CreatedAt, Note) VALUES (@name, @photo, '2024-01-02 03:04:05', NULL);",
                        new { name = "O'Brien", photo = new byte[] { 1, 2, 255 } });
                }

                using (var dir = new TempDir())
                {
                    provider.BackupDb(new FileBasedBackupOptions { Destination = dir.Path });
                    // Single asserts that the backup leaves exactly one file in the destination.
                    var dump = Directory.GetFiles(dir.Path).Single();
                    // The file name begins with "Main", the enum name and a dot, for example
                    // "MainMySQL.".
                    Assert.StartsWith($"Main{DbType.MySQL}.", Path.GetFileName(dump));

                    using (var restore = new MySqlConnection(Server + $"Database={db}_restore;"))
                    {
                        // The whole dump runs as one command text, so it relies on the connector
                        // accepting several statements at once, as the CREATE DATABASE pair does.
                        restore.Execute(File.ReadAllText(dump));
                        var row = restore.QuerySingle("SELECT Name, Photo, CreatedAt, Note FROM patient;");
                        Assert.Equal("O'Brien", (string)row.Name);
                        Assert.Equal(new byte[] { 1, 2, 255 }, (byte[])row.Photo);
                        // DateTime equality compares ticks only, so this passes whatever Kind the
                        // driver gives the value it reads back.
                        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), (DateTime)row.CreatedAt);
                        Assert.Null(row.Note);
                    }
                }
            }
            finally
            {
                // Uses IF EXISTS so cleanup still works when the setup failed part way.
                using (var admin = new MySqlConnection(Server))
                    admin.Execute($"DROP DATABASE IF EXISTS {db}; DROP DATABASE IF EXISTS {db}_restore;");
            }
        }
    }
}
