/*
 * Stores and queries audit and channel log entries, checks the database configuration and
 * connection, and passes a user lookup through to another service. The log database type and
 * connection string are read once per instance into logConnString. Both CreateAuditLog and
 * CreateLogConnection choose a SQLite or MySQL connection from that value, so writes and reads
 * reach the same store when it is one of those two. Each log query opens a fresh connection in a
 * using block. Audit times are stored in UTC, which the paged query relies on when converting its
 * filter bounds.
 */
using Dapper;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;
using Telvevan.Core.Pagination;
using Dapper.Contrib.Extensions;

namespace Telvevan.Business.Service
{
    public class UserManagerService : IUserManagerService
    {
        private ILogger _log;
        private IServiceContainer _container;

        public UserManagerService(IServiceContainer serviceContainer)
        {
            _log = serviceContainer.Resolve<ILogger>();
            _container = serviceContainer;
        }

        public UserInfo CurrentUser
        {
            get;
        }

        public event Action<UserInfo> LoginSuccessedEvent;
        public event Action<UserInfo> LogoutSuccessedEvent;

        public async Task<string> GetCurrentDBType()
        {
            // Reports the configured database type by name, taken from the key of the stored
            // database info; nothing is awaited.
            var databseInfo = DatabaseConfigExtensions.GetDatabaseInfo();
            return databseInfo.Key.ToString();
        }

        /// <summary>
        /// 日志数据库连接字符串
        /// </summary>
        private readonly KeyValue<Core.Data.DbType, string> logConnString = DatabaseConfigExtensions.GetLogConnString();
        public async Task CreateAuditLog(AuditLog auditLog)
        {
            try
            {
                _log.Info("-auditLog- "+ auditLog.RoleName+" -Name-" + auditLog.UserName+" ");
                // Overwrites any time the caller set. QueryAuditLogPagination converts its bounds
                // to UTC to compare against this value.
                auditLog.CreateTime = DateTime.UtcNow;

                if (logConnString.Key == Core.Data.DbType.Sqlite)
                {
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
                // Failures are logged and swallowed, and a type other than SQLite or MySQL writes
                // nothing, so callers get no signal in either case.
                _log.Error("SystemConfigService=>CreateAuditLog error", ex);
            }
        }

        public event EventHandler StatusChagned;

        #region client session (the server signs users in through its Login API, not through this service)
        public Task<AuthStatus> Login(string serverUrl, string username, string password, bool IsAccountLogin = false)
        {
            throw new NotImplementedException();
        }

        public Task<AuthStatus> AdminLogin(string serverUrl, string username, string password)
        {
            throw new NotImplementedException();
        }

        public void Lock()
        {
            throw new NotImplementedException();
        }

        public Task<AuthStatus> Logout()
        {
            throw new NotImplementedException();
        }

        public Task<AuthStatus> ResetPassword(string username, string newPassword, string oldPasswordOrRecoveryCode)
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// True while a migration of the data to MySQL is waiting, paused or failed and retried.
        /// </summary>
        public async Task<bool> IsMigrateData()
        {
            return DatabaseConfigExtensions.GetDatabaseInfoByMigrateData(Core.Data.DbType.MySql).Value != null;
        }

        /// <summary>
        /// True when the configured database is MySQL and no connection to it can be opened.
        /// </summary>
        public async Task<bool> GetMySqlConnIsFail()
        {
            var connInfo = DatabaseConfigExtensions.GetFSDataBaseConnStr();
            if (connInfo.Key != Core.Data.DbType.MySql)
            {
                return false;
            }
            try
            {
                using (var conn = new MySqlConnection(connInfo.Value))
                {
                    // Opening the connection is the whole test. Success returns false at once and
                    // disposes the connection, while any exception, such as a refused connection
                    // or bad credentials, is logged and returns true.
                    await conn.OpenAsync().ConfigureAwait(false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _log.Error("UserManagerService=>GetMySqlConnIsFail", ex);
                return true;
            }
        }

        public async Task<IEnumerable<string>> GetAuditLogPlaceNames()
        {
            using (var conn = CreateLogConnection())
            {
                // Each place appears once, ordered by its earliest entry. If place B was first
                // logged before place A, B comes first even when A has newer entries.
                return await conn.QueryAsync<string>("SELECT Place FROM audit_log GROUP BY Place ORDER BY MIN(CreateTime) ASC;").ConfigureAwait(false);
            }
        }

        public async Task<bool> DeleteAuditLogById(int id)
        {
            using (var conn = CreateLogConnection())
            {
                // True only when a row was deleted; an unknown id gives false.
                return await conn.ExecuteAsync("DELETE FROM audit_log WHERE ID=@id", new { id }).ConfigureAwait(false) > 0;
            }
        }

        /// <summary>
        /// Newest first; the start bound is inclusive and the end bound exclusive, both in UTC as
        /// CreateTime is written.
        /// </summary>
        public async Task<PaginationResponse<AuditLog>> QueryAuditLogPagination(int pageSize, int pageIndex, AuditLogFilter filter)
        {
            // Starting from 1=1 lets each optional filter be appended with a leading "and",
            // whichever filters are present. For example, a filter with only a start time gives
            // "from audit_log where 1=1 and CreateTime>=@startTime".
            var where = "from audit_log where 1=1 ";
            if (filter?.StartTime != null)
            {
                where += "and CreateTime>=@startTime ";
            }
            if (filter?.EndTime != null)
            {
                where += "and CreateTime<@endTime ";
            }
            // A null or empty place array adds no place filter. Otherwise Dapper expands @places
            // into one parameter per place for the IN list.
            if (filter?.Place != null && filter.Place.Length > 0)
            {
                where += "and Place IN @places ";
            }
            // One parameter object serves both the count and the page query. ToUniversalTime
            // converts the bounds to match the UTC CreateTime, so a local 08:00 bound in UTC+8
            // becomes 00:00 UTC.
            var parameters = new { startTime = filter?.StartTime?.ToUniversalTime(), endTime = filter?.EndTime?.ToUniversalTime(), places = filter?.Place };
            using (var conn = CreateLogConnection())
            {
                // The total is counted with the same WHERE clause before the page query runs, and
                // the pagination result is built from that count.
                var total = Convert.ToInt32(await conn.ExecuteScalarAsync("select count(1) " + where, parameters).ConfigureAwait(false));
                var pagination = ("select * " + where + " order by CreateTime desc").GetPagedSql<AuditLog>(total, pageSize, pageIndex, out var pagedSql, null, true);
                pagination.Data = await conn.QueryAsync<AuditLog>(pagedSql, parameters).ConfigureAwait(false);
                return pagination;
            }
        }

        public async Task<IEnumerable<AuditLog>> GetAuditLogAll()
        {
            using (var conn = CreateLogConnection())
            {
                return await conn.QueryAsync<AuditLog>("SELECT * FROM audit_log ORDER BY CreateTime DESC;").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Removes the channel log entries that started more than the given number of days ago.
        /// </summary>
        public async Task<bool> DeleteChannelLog(int day)
        {
            // Zero or negative days deletes nothing and returns false. Otherwise the result is
            // true however many rows were removed.
            if (day <= 0)
            {
                return false;
            }
            using (var conn = CreateLogConnection())
            {
                // The cutoff uses local time, unlike the UTC audit times. With day 30, entries
                // whose StartTime is earlier than 30 days before now are deleted.
                await conn.ExecuteAsync("DELETE FROM channel_log WHERE StartTime<@startTime", new { startTime = DateTime.Now.AddDays(-day) }).ConfigureAwait(false);
                return true;
            }
        }

        public async Task<IEnumerable<UserInfo>> GetCheckUser()
        {
            // Resolves the user service from the container on each call and passes its result
            // through.
            return await _container.Resolve<Telvevan.FibroViewLite.Service.IUserService>().GetCheckUser().ConfigureAwait(false);
        }

        /// <summary>
        /// A connection to the log database (SQLite or MySQL, as CreateAuditLog writes it).
        /// </summary>
        private System.Data.IDbConnection CreateLogConnection()
        {
            // Any type other than SQLite gets a MySQL connection. The connection is returned
            // closed; Dapper opens it around each query, and the caller disposes it.
            if (logConnString.Key == Core.Data.DbType.Sqlite)
            {
                return new SQLiteConnection(logConnString.Value);
            }
            return new MySqlConnection(logConnString.Value);
        }
    }
}
