using Telvevan.Core.Data;
using MySql.Data.MySqlClient;
using System.Data;

namespace Telvevan.FibroViewLite.Service
{
    public class MySqlDBProvider : IDBProvider
    {
        public MySqlDBProvider(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        public Telvevan.Core.Data.DbType DbType => Telvevan.Core.Data.DbType.MySQL;

        public IDbConnection CreateConnection()
        {        
            // Each call builds a new, unopened connection from the current ConnectionString; the
            // caller opens and disposes it.
            return new MySqlConnection(this.ConnectionString);
        }

        /// <summary>
        /// Settable, so later connections use the new value while existing ones keep theirs.
        /// </summary>
        public string ConnectionString { get; set; }
    }
}
