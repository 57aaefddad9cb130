/*
 * Declares the client's session and audit log contract: login, admin login, lock and logout,
 * password reset, database state queries, and audit log create, query and delete. CurrentUser is
 * read-only to callers, and login and logout are announced through events so listeners can react
 * after a session changes.
 */
namespace Telvevan.FibroViewLite.Client
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.Pagination;

    public interface IUserManager
    {
        /// 根据实际登录用户再更新
        UserInfo CurrentUser { get; }

        event Action<UserInfo> LoginSuccessedEvent;
        event Action<UserInfo> LogoutSuccessedEvent;

        Task<AuthStatus> Login(string serverUrl, string username, string password, bool IsAccountLogin = false);

        /// <summary>
        /// This overload adds an untyped param object; both Login overloads default IsAccountLogin
        /// to false.
        /// </summary>
        Task<AuthStatus> Login(string serverUrl, string username, string password, object param, bool IsAccountLogin = false);

        Task<AuthStatus> AdminLogin(string serverUrl, string username, string password);

        void Lock();

        Task<AuthStatus> Logout();

        Task<AuthStatus> ResetPassword(string username, string newPassword, string oldPasswordOrRecoveryCode);

        Task<string> GetCurrentDBType();

        Task<bool> IsMigrateData();

        //mysql连接是否失败
        Task<bool> GetMySqlConnIsFail();

        event EventHandler StatusChagned;

        Task CreateAuditLog(AuditLog auditLog);
        Task<IEnumerable<string>> GetAuditLogPlaceNames();
        Task<bool> DeleteAuditLogById(int id);
        /// <summary>
        /// pageSize comes before pageIndex, matching the other paged queries that take them
        /// separately.
        /// </summary>
        Task<PaginationResponse<Core.Data.AuditLog>> QueryAuditLogPagination(int pageSize, int pageIndex, AuditLogFilter filter);
        Task<IEnumerable<Core.Data.AuditLog>> GetAuditLogAll();
        Task< bool> DeleteChannelLog(int day);

        /// <summary>
        /// 获取审核该项工作的用户列表
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<UserInfo>> GetCheckUser();
    }
}
