using Dapper;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;
using MySql.Data.MySqlClient;
using System;
using System.Data.SQLite;
using System.Threading.Tasks;
using Telvevan.Core.Pagination;
using Dapper.Contrib.Extensions;

namespace Telvevan.Business.Service
{
    public class UserManagerService : IUserManagerService
    {
        private ILogger _log;

        public UserManagerService(IServiceContainer serviceContainer)
        {
            _log = serviceContainer.Resolve<ILogger>();
        }

        public UserInfo CurrentUser
        {
            get;
        }

        public event Action<UserInfo> LoginSuccessedEvent;
        public event Action<UserInfo> LogoutSuccessedEvent;

        public async Task<string> GetCurrentDBType()
        {
            var databseInfo = DatabseConfigExtensions.GetDatabaseInfo();
            return databseInfo.Key.ToString();
        }

        /// <summary>
        /// 日志数据库连接字符串
        /// </summary>
        private readonly KeyValue<Core.Data.DbType, string> logConnString = DatabseConfigExtensions.GetLogConnString();
        /// <summary>
        /// Failures are logged and swallowed, so the caller never learns that an audit entry was
        /// lost.
        /// </summary>
        public async Task CreateAuditLog(AuditLog auditLog)
        {
            try
            {
                _log.Info("-auditLog- "+ auditLog.RoleName+" -Name-" + auditLog.UserName+" ");
                // The time is stored in UTC, whatever the caller set before.
                auditLog.CreateTime = DateTime.UtcNow;

                // Any database type other than Sqlite or MySql writes nothing and raises no error.
                if (logConnString.Key == Core.Data.DbType.Sqlite)
                {
                    // A new connection is opened for each entry and disposed straight after the
                    // insert.
                    using (var conn = new SQLiteConnection(logConnString.Value))
                    {
                        await conn.InsertAsync(auditLog).ConfigureAwait(false);
                    }
                }
                else if (logConnString.Key == Core.Data.DbType.MySql)
                {
                    using (var conn = new MySqlConnection(logConnString.Value))
                    {
                        await conn.InsertAsync(auditLog).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("SystemConfigService=>CreateAuditLog error", ex);
            }
        }

        public event EventHandler StatusChagned;
    }
}
