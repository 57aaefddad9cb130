/*
 * Declares a database provider that creates connections and backs up its database, a backup
 * manager with start, stop and change notification, and a factory that builds managers from a
 * BackupSetting.
 */
using System.Data;
using System.Threading;

namespace Telvevan.Core.Data
{
    public interface IDbBackupManager
    {
        BackupStatus Status { get; }

        void NotifyDbChange();

        void Start(int duetime = 10, int interval = 10);

        void Stop();
    }

    public interface IDbBackupManagerFactory
    {
        IDbBackupManager Create(BackupSetting setting);
    }

    public interface IDBProvider
    {
        string Name { get; set; }

        IDbConnection CreateConnection();

        DbType DbType { get; }

        string ConnectionString { get; set; }

        void BackupDb(object options, CancellationToken? token = default(CancellationToken?));

        IDbBackupManager BackupManager { get; set; }
    }
}
