/*
 * Wraps another database provider under the name "Connectivity" and forwards its type, connection
 * string, backup manager, connections and backups to it.
 */
using System.Data;
using System.Threading;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class ConnectivityDBProvider : IDBProvider
    {
        private IDBProvider _provider;
        public string Name { get; set; }
        /// <summary>
        /// DbType is read-only here and comes straight from the wrapped provider.
        /// </summary>
        public Telvevan.Core.Data.DbType DbType => _provider.DbType;

        public string ConnectionString { get => _provider.ConnectionString; set => _provider.ConnectionString = value; }

        public IDbBackupManager BackupManager { get => _provider.BackupManager; set => _provider.BackupManager = value; }

        public ConnectivityDBProvider(IDBProvider provider)
        {
            _provider = provider;
            this.Name = "Connectivity";
            // The inner provider is renamed only here; setting Name later changes the wrapper's
            // name alone.
            _provider.Name = this.Name;
        }

        public IDbConnection CreateConnection()
        {
            return _provider.CreateConnection();
        }

        public void BackupDb(object options, CancellationToken? token = null)
        {
            _provider.BackupDb(options, token);
        }
    }
}
