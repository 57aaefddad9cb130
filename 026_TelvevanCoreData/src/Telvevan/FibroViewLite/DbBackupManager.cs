/*
 * Runs periodic database backups driven by how much the data has changed. NotifyDbChange counts
 * changes in a shared BackupContext. A timer callback checks, on each tick, whether the time since
 * the last backup and the change count meet the configured conditions. If they do, it marks the
 * context as backing up, asks the IDBProvider to write a backup file, notifies the server before
 * and after, and deletes old backup files beyond the retention count on a background task. Start
 * must run before Stop. Configuration keys under "Server.DbBackup.<dbname>" take priority over the
 * same keys directly under "Server.DbBackup".
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite
{
    public class DbBackupManager : IDbBackupManager
    {
        const string DB_BACKUP_KEY = "Server.DbBackup";
        private IDBProvider _db;
        private IServiceContainer _container;
        private IConfiguration _configuration;
        private ILogger _log;
        /// <summary>
        /// Guards the check-then-transition of the context status. Without it, an overlapping timer
        /// tick could also see Running and start a second backup.
        /// </summary>
        private object _lockObj = new object();
        /// <summary>
        /// Each condition is a pair: seconds since the last backup start, then the number of
        /// changes required.
        /// </summary>
        private int[] _condition1;
        private int[] _condition2;
        /// <summary>
        /// Number of newest backup files that DoCleanUp keeps.
        /// </summary>
        private int _retention;
        private bool _enableBackup;
        private Timer _timer;
        private bool _started;
        private CancellationTokenSource _tokenSource;
        private INotificationService _notification;
        /// <summary>
        /// The one context shared by the timer callback, NotifyDbChange, Stop and the Status
        /// property. It is replaced each time Start runs.
        /// </summary>
        private BackupContext _current;
        private bool _suppressNotification;
        /// <summary>
        /// Tracks one backup cycle: its status, when the current counting window began, and how
        /// many changes arrived in it.
        /// </summary>
        class BackupContext
        {
            private int changes;
            internal CancellationToken Token { get; set; }
            internal Telvevan.Core.Data.BackupStatus Status { get; set; }
            internal DateTime StartedAt { get; set; }

            internal int Changes => changes;
            internal Exception Error { get; set; }
            internal bool HasError => Error != null;

            /// <summary>
            /// increase db change count if backup is running
            /// </summary>
            internal bool IncreaseChangeCount()
            {
                if (Status == Core.Data.BackupStatus.Running)
                {
                    Interlocked.Increment(ref this.changes);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Opens a new counting window starting now. The caller sets Backuping right after, so
            /// changes made during the backup are not counted toward the next one.
            /// </summary>
            internal void Reset()
            {
                StartedAt = DateTime.UtcNow;
                Status = BackupStatus.Running;
                Interlocked.Exchange(ref changes, 0);
            }
        }
        /// <summary>
        /// Registers itself as the provider's backup manager. The suppress flag comes from the
        /// argument if given, then the per-database key, then the global key.
        /// </summary>
        public DbBackupManager(IServiceContainer container, IDBProvider dbProvider = null, bool? suppressNotification = null)
        {
            _container = container;
            _db = dbProvider ?? _container.Resolve<IDBProvider>();
            if (null == _db)
            {
                throw new ArgumentNullException("dbProvider");
            }

            _db.BackupManager = this;
            _configuration = _container.Resolve<IConfiguration>();
            _log = _container.Resolve<ILogger>();
            _notification = _container.Resolve<INotificationService>();
            _suppressNotification = suppressNotification ?? _configuration.GetValue<bool?>($"{DB_BACKUP_KEY}.{_db.Name}.SuppressNotification") ?? _configuration.GetValue<bool>($"{DB_BACKUP_KEY}.SuppressNotification");
        }
        /// <summary>
        /// Reports the default BackupStatus value before Start has created a context.
        /// </summary>
        public BackupStatus Status => this._current?.Status ?? default(BackupStatus);
        /// <summary>
        /// Arguments are in seconds. With the defaults, the first check runs after 10 s and later
        /// checks every 30 s. Conditions and retention are read once here, while the Enabled flag
        /// is read again on every tick. After Stop, Start can be called again, and it builds a
        /// fresh token and context.
        /// </summary>
        public void Start(int duetime = 10, int interval = 30)
        {
            if (_started)
            {
                throw new InvalidOperationException("backup manager already started. dbname:" + _db.Name);
            }
            else
            {
                _started = true;
            }
            if (null != _timer)
            {
                _timer.Dispose();
            }
            this._tokenSource = new CancellationTokenSource();
            _current = new BackupContext()
            {
                Token = this._tokenSource.Token,
                Status = Core.Data.BackupStatus.Running,
                StartedAt = DateTime.UtcNow
            };
            _condition1 = _configuration.GetValue<int[]>($"{DB_BACKUP_KEY}.{_db.Name}.Condition1") ?? _configuration.GetValue<int[]>($"{DB_BACKUP_KEY}.Condition1");
            _condition2 = _configuration.GetValue<int[]>($"{DB_BACKUP_KEY}.{_db.Name}.Condition2") ?? _configuration.GetValue<int[]>($"{DB_BACKUP_KEY}.Condition2");
            _retention = _configuration.GetValue<int?>($"{DB_BACKUP_KEY}.{_db.Name}.Retention") ?? _configuration.GetValue<int>($"{DB_BACKUP_KEY}.Retention");
            _timer = new Timer(this.CheckBackupCondition, _current, duetime * 1000, interval * 1000);
            _log.Info("db backup manager started. dbname:" + _db.Name);
        }
        /// <summary>
        /// Timer callback. Ticks can overlap when a backup outlasts the interval, but the second
        /// tick sees Backuping and CanDoBackup rejects it. The server is not notified if the backup
        /// throws. The catch block leaves the context in Error, and CanDoBackup accepts only
        /// Running, so later ticks do not back up and changes are no longer counted.
        /// </summary>
        private void CheckBackupCondition(object cxt)
        {
            try
            {
                if (_current.Status == Core.Data.BackupStatus.Stopped)
                {
                    return;
                }
                this._enableBackup = _configuration.GetValue<bool?>($"{DB_BACKUP_KEY}.{_db.Name}.Enabled") ?? _configuration.GetValue<bool>($"{DB_BACKUP_KEY}.Enabled");
                if (_enableBackup)
                {
                    var backupCxt = cxt as BackupContext;
                    if (null != backupCxt)
                    {
                        lock (_lockObj)
                        {
                            if (CanDoBackup(backupCxt))
                            {
                                backupCxt.Reset();
                                backupCxt.Status = Core.Data.BackupStatus.Backuping;
                            }
                            else
                            {
                                return;
                            }
                        }
                        if (!_suppressNotification)
                        {
                            // notify server
                            this._notification?.NotifyServerEvent(Core.Data.ServerEventType.DbBackup);
                        }
                        this.DoBackup();
                        lock (_lockObj)
                        {
                            backupCxt.Status = Core.Data.BackupStatus.Running;
                        }
                        if (!_suppressNotification)
                        {
                            // notify server
                            this._notification?.NotifyServerEvent(Core.Data.ServerEventType.DbBackupFinished);
                        }
                        // do cleanup
                        Task.Factory.StartNew(this.DoCleanUp).Forget(_log);
                    }
                    else
                    {
                        _log.Error("BackupContext is null. dbname:" + _db.Name);
                    }
                }
                else
                {
                    _log.Info("db backup is disabled or cancellation requested. dbname:" + _db.Name);
                }
            }
            catch (Exception ex)
            {
                this._log.Error("db backup is failed.", ex);
                var backupCxt = cxt as BackupContext;
                if (null != backupCxt)
                {
                    backupCxt.Status = Core.Data.BackupStatus.Error;
                    backupCxt.Error = ex;
                }
            }
        }

        /// <summary>
        /// Requires Running status and at least one change before IfMeetCondition is asked about
        /// the time window.
        /// </summary>
        bool CanDoBackup(BackupContext cxt)
        {
            var now = DateTime.UtcNow;
            // 1. fall in scheduled time period
            // 2. existing changes
            // 3. meet condition
            return (cxt.Status == BackupStatus.Running && cxt.Changes > 0
                && IfMeetCondition(cxt.Changes, now, cxt.StartedAt, _condition1, _condition2));
        }

        /// <summary>
        /// Formats nested arrays as bracketed groups, each item followed by a comma. For example,
        /// {{600,100},{3600,10}} becomes "[600,100,][3600,10,]". Null inner arrays are skipped.
        /// </summary>
        string DisplayConditions(int[][] array)
        {
            if (null == array || array.Length == 0)
            {
                return string.Empty;
            }
            var builder = new StringBuilder(32);
            foreach (var item in array)
            {
                if (null == item)
                {
                    continue;
                }
                builder.Append("[");
                foreach (var sub in item)
                {
                    builder.Append($"{sub},");
                }
                builder.Append("]");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Example with condition1 [600,100] and condition2 [3600,10]. At 300 s with 150 changes
        /// the first pair passes. At 1200 s with 20 changes the second pair passes. At 4000 s any
        /// single change passes. Without condition2, any change after 600 s passes. A missing
        /// condition1, or one that is not exactly two numbers, throws.
        /// </summary>
        bool IfMeetCondition(int changes, DateTime now, DateTime startedAt, int[] condition1, int[] condition2 = null)
        {
            if (null == condition1 || condition1.Length == 0)
            {
                throw new ArgumentOutOfRangeException("at lease one backup condition need to be specified.");
            }
            if (condition1.Length != 2 || null != condition1 && condition1.Length != 2)
            {
                throw new ArgumentOutOfRangeException("incorrect backup conditions format");
            }
            double secondsFromStart = (now - startedAt).TotalSeconds;
            var twoConditionIsEmpty = (condition2 == null || condition2.Length == 0);

            var second1 = condition1[0];
            var changes1 = condition1[1];
            int? second2 = (!twoConditionIsEmpty) ? condition2[0] : (int?)null;
            int? changes2 = (!twoConditionIsEmpty) ? condition2[1] : (int?)null;

            var passAll1 = (secondsFromStart <= second1 && changes >= changes1);
            var passAll2 = (!twoConditionIsEmpty) ? (secondsFromStart > second1 && secondsFromStart <= second2 && changes >= changes2) || (secondsFromStart > second2 && changes > 0) : (secondsFromStart > second1 && changes > 0);

            return passAll1 || passAll2;
        }

        private void DoBackup()
        {
            // The per-database Enabled flag overrides the global one, as in CheckBackupCondition.
            this._enableBackup = _configuration.GetValue<bool?>($"{DB_BACKUP_KEY}.{_db.Name}.Enabled") ?? _configuration.GetValue<bool>($"{DB_BACKUP_KEY}.Enabled");
            if (_enableBackup)
            {
                _log.Info("db backup process is started. dbname:" + _db.Name);

                // If no server workspace resolves, the destination falls back to the relative
                // "backups" folder, and DoCleanUp then finds nothing to delete.
                var w = _container.Resolve<IWorkspace>() as IServerWorkspace;
                var destination = (w?.DatabaseRoot.FullName) ?? "backups";
                var options = new FileBasedBackupOptions()
                {
                    Destination = destination,
                    FileName = GetBackupFileName()
                };
                // The shared token lets Stop cancel a backup that runs past its wait.
                this._db.BackupDb(options, _tokenSource.Token);
                _log.Info("db backup process is finished. dbname:" + _db.Name);
            }
            else
            {
                _log.Info("db backup is disabled.");
            }
        }

        /// <summary>
        /// The database name and DbType are joined with no separator. DoCleanUp matches files with
        /// this same prefix plus a wildcard.
        /// </summary>
        private string GetBackupFileName()
        {
            return $"{this._db.Name}{this._db.DbType}";
        }

        private void DoCleanUp()
        {
            try
            {
                var w = _container.Resolve<IWorkspace>() as IServerWorkspace;
                if (null == w)
                {
                    _log.Warning("ServerWorkspace can't be found.");
                    return;
                }
                // Sorts newest first by creation time and skips the retention count. With
                // retention 3 and five matching files, the two oldest are deleted. With retention
                // 0, every match is deleted.
                var files = w.DatabaseRoot.GetFiles(GetBackupFileName() + "*")
                    .OrderByDescending(f => f.CreationTimeUtc)
                    .Skip(this._retention);
                foreach (var item in files)
                {
                    item.Delete();
                }
            }
            catch (Exception ex)
            {
                this._log.Error("Clean up dbbackup file failed.", ex);
            }
        }

        /// <summary>
        /// Disposes the timer first so no new ticks start. It then polls up to 50 times every 100
        /// ms (about 5 s) for a running backup to finish. After that it cancels the token, marks
        /// the context Stopped so any tick already in flight returns early, and clears the started
        /// flag.
        /// </summary>
        public void Stop()
        {
            if (!this._started)
            {
                throw new InvalidOperationException("backup manager not yet start.");
            }
            try
            {
                var isBackuping = this._current.Status == Core.Data.BackupStatus.Backuping;
                _timer?.Dispose();
                for (int i = 0; isBackuping && i < 50; i++) //5s
                {
                    System.Threading.Thread.Sleep(100);
                    isBackuping = this._current.Status == Core.Data.BackupStatus.Backuping;
                }
                this._tokenSource?.Cancel();
                this._tokenSource?.Dispose();
                this._current.Status = Core.Data.BackupStatus.Stopped;
                this._started = false;
                _log.Info("db backup manager stopped.");
            }
            catch (Exception ex)
            {
                this._log.Error("stop dbbackup manager fail", ex);
                throw;
            }
        }

        /// <summary>
        /// Notify backup manager database data has changed.
        /// </summary>
        public void NotifyDbChange()
        {
            try
            {
                this._current?.IncreaseChangeCount();
            }
            catch (Exception ex)
            {
                this._log.Error("error occured when increasing db change count", ex);
                throw;
            }
        }
    }
}
