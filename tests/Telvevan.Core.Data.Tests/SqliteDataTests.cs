/*
 * Tests the SQLite provider on database files in a temporary folder. It covers creating and
 * upgrading the schema step by step from embedded scripts, with a failing step rolled back. It
 * also checks that committed changes are reported to a backup manager, that DateTime values come
 * back as UTC, and that an online backup lands under its final name. Each test opens with
 * Pooling=false so that no pooled connection keeps the file open when TempDir deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using Telvevan.Core.Data.Schema;
using Telvevan.Core.Data.Sqlite;
using Xunit;

namespace Telvevan.Core.Data.Tests
{
    public class SqliteDataTests
    {
        /// <summary>
        /// Dapper maps the selected At and AtOffset columns onto these properties by name.
        /// </summary>
        public class VisitRow
        {
            public DateTime At { get; set; }
            public DateTimeOffset? AtOffset { get; set; }
        }

        /// <summary>
        /// Builds a new script provider on every access, so tests share no script state.
        /// </summary>
        static IScriptProvider Scripts => new EmbedScriptProvider(typeof(SqliteDataTests).Assembly, "db/sqlite", "Telvevan.Core.Data.Tests", ".sql");

        [Fact]
        public void SchemaHelper_CreatesThenUpgradesInOrder_AndRollsBackAFailingScript()
        {
            using (var dir = new TempDir())
            {
                var provider = new SQLiteDBProvider($"Data Source={dir.File("main.sqlite")};Pooling=false");

                new SQLiteDbSchemaHelper(provider, Scripts, 1).OnInit();
                using (var conn = provider.CreateConnection())
                {
                    // user_version holds the schema version. A journal_mode of "wal" shows that
                    // creating the schema switched the file to write-ahead logging.
                    Assert.Equal(1, conn.ExecuteScalar<int>("PRAGMA user_version;"));
                    Assert.Equal("wal", conn.ExecuteScalar<string>("PRAGMA journal_mode;"));
                }

                // _2 alters the table _1 created; _3 inserts a row and then fails.
                new SQLiteDbSchemaHelper(provider, Scripts, 3).OnInit();
                using (var conn = provider.CreateConnection())
                {
                    // Asking for version 3 stops at 2: script _2 is applied, and _3's insert is
                    // gone after it fails. So a failing script is undone as a whole and does not
                    // advance user_version.
                    Assert.Equal(2, conn.ExecuteScalar<int>("PRAGMA user_version;"));
                    Assert.Equal(0, conn.ExecuteScalar<int>("SELECT count(*) FROM visit WHERE Note = 'v3';"));
                }
            }
        }

        [Fact]
        public void Provider_ReportsCommitsToItsBackupManager_AndDateTimesComeBackAsUtc()
        {
            using (var dir = new TempDir())
            {
                var backup = new CountingBackupManager();
                var provider = new SQLiteDBProvider($"Data Source={dir.File("main.sqlite")};Pooling=false") { BackupManager = backup };
                new SQLiteDbSchemaHelper(provider, Scripts, 1).OnInit();
                // Taking a baseline keeps the notifications caused by schema creation out of the
                // comparison.
                var before = backup.Changes;

                var utc = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                var local = new DateTime(2024, 6, 7, 8, 9, 10, DateTimeKind.Local);
                var offset = new DateTimeOffset(2024, 1, 2, 11, 4, 5, TimeSpan.FromHours(8));
                using (var conn = provider.CreateConnection())
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    {
                        // Row 2 carries a Local-kind time and a NULL offset; row 1 carries a UTC
                        // time and a +08:00 offset.
                        conn.Execute("INSERT INTO visit (ID, At, AtOffset) VALUES (1, @utc, @offset), (2, @local, NULL);", new { utc, local, offset }, tx);
                        tx.Commit();
                    }
                    // The commit must reach the manager through NotifyDbChange, so the count rises
                    // above the baseline.
                    Assert.True(backup.Changes > before);

                    var rows = conn.Query<VisitRow>("SELECT At, AtOffset FROM visit ORDER BY ID;").ToList();
                    // The Kind is checked on its own line because DateTime equality ignores Kind.
                    Assert.Equal(DateTimeKind.Utc, rows[0].At.Kind);
                    Assert.Equal(utc, rows[0].At);
                    // DateTimeOffset equality compares instants: 11:04:05+08:00 is 03:04:05Z, so
                    // this holds whatever offset is read back.
                    Assert.Equal(offset, rows[0].AtOffset);
                    // The Local value is stored as its UTC equivalent, so it equals
                    // local.ToUniversalTime() and not the original wall-clock time.
                    Assert.Equal(local.ToUniversalTime(), rows[1].At);
                }
            }
        }

        /// <summary>
        /// The attribute skips this test on Unix.
        /// </summary>
        [WindowsOnlyFact]
        public void OnlineBackup_WritesACompleteCopyUnderTheFinalName()
        {
            using (var dir = new TempDir())
            {
                var provider = new SQLiteDBProvider($"Data Source={dir.File("main.sqlite")};Pooling=false");
                new SQLiteDbSchemaHelper(provider, Scripts, 1).OnInit();
                using (var conn = provider.CreateConnection())
                    conn.Execute("INSERT INTO patient (Name) VALUES ('a');");

                // The destination folder does not exist yet, so BackupDb must create it, or
                // GetFiles would throw.
                var destination = Path.Combine(dir.Path, "backup");
                provider.BackupDb(new FileBasedBackupOptions { Destination = destination });

                // Single asserts that only the finished backup is left in the folder, with no
                // partial file beside it.
                var file = Directory.GetFiles(destination).Single();
                Assert.StartsWith($"Main{DbType.SQLite}.", Path.GetFileName(file));
            }
        }
    }
}
