/*
 * Supplies SQLite connections and makes file backups of the database. Each connection from
 * CreateConnection gets 120-second timeouts and a Commit handler that notifies the optional
 * BackupManager of changes. BackupDb copies the main database step by step into a timestamped file
 * prefixed Temp, checks the cancellation token through BackupCallback after each step, and removes
 * the prefix once a non-empty copy finishes uncancelled.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Threading;

namespace Telvevan.Core.Data.Sqlite
{
    public class SQLiteDBProvider : IDBProvider
    {
        /// <summary>
        /// Holds the token of the latest BackupDb call for BackupCallback to read.
        /// </summary>
        private CancellationToken? _cancellationToken;

        public virtual string Name { get; set; }

        public IDbBackupManager BackupManager { get; set; }

        private bool BackupCallback(SQLiteConnection source, string sourceName, SQLiteConnection destination, string destinationName,
            int pages, int remainingPages, int totalPages, bool retry)
        {
            if (_cancellationToken.HasValue)
            {
                if (_cancellationToken.Value.IsCancellationRequested)
                {
                    // Returning false tells SQLite's backup loop to stop, leaving a partial Temp
                    // file.
                    return false;
                }
            }

            return true;
        }

        //只需要执行一次
        static SQLiteDBProvider()
        {
            // Runs once per process before any instance exists, so the variable and Dapper mapper
            // are set before the first connection.
            Environment.SetEnvironmentVariable("No_SQLiteLog", "TRUE");

            DapperExtensions.InstallDateTimeOffsetMapper();
        }

        public SQLiteDBProvider(string connectionString = null)
        {
            ConnectionString = connectionString;
            this.Name = "Main";
        }

        public DbType DbType
        {
            get
            {
                return DbType.SQLite;
            }
        }

        public string ConnectionString { get; set; }

        public IDbConnection CreateConnection()
        {
            SQLiteConnection conn = new SQLiteConnection(ConnectionString);

            conn.DefaultTimeout = 120;
            conn.WaitTimeout = 120;

            conn.Commit += Conn_Commit;

            return conn;
        }

        private void Conn_Commit(object sender, CommitEventArgs e)
        {
            //当数据库当中的数据发生变化时触发，
            BackupManager?.NotifyDbChange();
        }

        public void BackupDb(object options, CancellationToken? token = null)
        {
            // Only file-based options are accepted; anything else throws before the token is
            // stored or any file is touched.
            if (!(options is FileBasedBackupOptions fileBasedOptions))
                throw new ArgumentException("options should be the type of FileBasedBackupOptions");
            _cancellationToken = token;

            //确保目录存在
            var dir = new System.IO.DirectoryInfo(fileBasedOptions.Destination);
            if (!dir.Exists)
                dir.Create();
            // With Name Main the file is TempMainSQLite, a dot, then the yyyyMMdd_HHmmss
            // timestamp.
            string backupFile = $"Temp{Name}{DbType}.{DateTime.Now.ToString("yyyyMMdd_HHmmss")}";

            using (var source = new SQLiteConnection(ConnectionString))
            using (var destination = new SQLiteConnection($"Data Source={System.IO.Path.Combine(fileBasedOptions.Destination, backupFile)};Password=REPLACE_WITH_BACKUP_PASSWORD;Pooling=true"))
            {
                //打开数据库
                source.Open();
                // Both connections must be open before BackupDatabase, which copies 1024 pages per
                // step, waits 1000 ms before retrying a busy step, and calls BackupCallback after
                // each step.
                destination.Open();

                //每1024页为一个备份单位

                source.BackupDatabase(destination, "main", "main", 1024, BackupCallback, 1000);
            }
            var backupFileInfo = new System.IO.FileInfo(System.IO.Path.Combine(fileBasedOptions.Destination, backupFile));
            // An empty or one-byte file, or a cancelled token, skips the rename, so the
            // Temp-prefixed file stays behind.
            if (backupFileInfo.Exists && backupFileInfo.Length > 1 && !(token?.IsCancellationRequested ?? false))
            {
                // Replace removes every occurrence of Temp, including any inside Name.
                backupFileInfo.MoveTo(System.IO.Path.Combine(fileBasedOptions.Destination, backupFile.Replace("Temp", string.Empty)));
            }
        }
    }
}
