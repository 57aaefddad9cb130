/*
 * SQLite provider named "Log" whose InitDb creates the Log table if it does not exist, on a
 * connection opened through the base provider's CreateConnection and disposed straight after.
 */
#region using
using Telvevan.Core;
using Telvevan.Business.Service;
using Telvevan.Core.Data.Sqlite;
using Dapper;
#endregion

namespace Telvevan.FibroViewLite.Service
{
    public class SQLiteLogDBProvider : SQLiteDBProvider
    {

        #region SQL

        /// <summary>
        /// In SQLite, LogId INTEGER PRIMARY KEY aliases the rowid, so omitting it on insert assigns
        /// the next id. Only Message may be null.
        /// </summary>
        private const string SQL_CREATE_LOG_TABLE = @"CREATE TABLE IF NOT EXISTS Log (
    LogId        INTEGER PRIMARY KEY,
    Date        DATETIME NOT NULL,
    Level        VARCHAR(50) NOT NULL,
    Logger        VARCHAR(255) NOT NULL,
    Message        TEXT DEFAULT NULL
);";

        #endregion

        #region Instance Members

        public override string Name
        {
            get
            {
                return "Log";
            }
        }

        #endregion

        #region Constructor

        public SQLiteLogDBProvider(string connectionString)
            : base(connectionString)
        { }

        #endregion

        #region IDBProvider Members

        /// <summary>
        /// IF NOT EXISTS makes repeated calls harmless, but an existing Log table with different
        /// columns is left as it is.
        /// </summary>
        public void InitDb()
        {
            using (var conn = base.CreateConnection())
            {
                conn.Execute(SQL_CREATE_LOG_TABLE);
            }
        }
        #endregion
    }
}
