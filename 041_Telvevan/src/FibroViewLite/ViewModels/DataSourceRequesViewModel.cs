using MicroOrm.Dapper.Repositories.Attributes;
using MicroOrm.Dapper.Repositories.DbContext;
using Telvevan.Core;

using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.ViewModels
{
    /// <summary>
    /// Connection settings for a data source; the defaults select a MySQL 5 database named
    /// TelvevanConnect on the standard MySQL port 3306.
    /// </summary>
    public class DataSourceRequesViewModel
    {
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string PassWord { get; set; }
        public bool IsMigrateData { get; set; }
        public string LicUid { get; set; }
        public DbType DbType { get; set; } = DbType.MySQL5;
        public string DataBaseName { get; set; } = "TelvevanConnect";

        public int Port { get; set; } = 3306;
    }
}
