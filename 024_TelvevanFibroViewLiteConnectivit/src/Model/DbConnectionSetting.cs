/*
 * Holds the settings for a database-backed source: the connection and provider, the script or
 * stored procedure to run, and how it is polled.
 */
using Telvevan.Core.Data;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class DbConnectionSetting
    {
        public string ConnectionString { get; set; }
        public Telvevan.Core.Data.DbType DbProvider { get; set; }
        public DbScriptType DbScriptType { get; set; }
        public string StoredProcedureName { get; set; }
        /// <summary>
        /// The arguments are kept in an observable collection, so bound views see arguments being
        /// added or removed.
        /// </summary>
        public ObservableItemCollection<StoredProcedureArgument> StoredProcedureArguments { get; set; }
        public string StoredProcedureExecuteValidateExpression { get; set; }
        public string SqlScript { get; set; }
        public int Interval { get; set; }

        public PollingType PollingType { get; set; }
        public string QuartzExpression { get; set; }
    }
}
