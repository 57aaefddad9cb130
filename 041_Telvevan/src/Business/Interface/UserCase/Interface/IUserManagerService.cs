/*
 * Declares the user session and audit service. It exposes the current user and raises events after
 * login, after logout and on status change. It offers login, admin login, lock, logout and
 * password reset, with login taking a server URL. It also reports database type and migration or
 * MySQL connection state, and creates, queries, pages and deletes audit logs and channel logs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;


namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IUserManagerService    
    {
        UserInfo CurrentUser { get; }
        event Action<UserInfo> LoginSuccessedEvent;
        event Action<UserInfo> LogoutSuccessedEvent;
        Task<AuthStatus> Login(string serverUrl, string username, string password, bool IsAccountLogin = false);
        Task<AuthStatus> AdminLogin(string serverUrl, string username, string password);
        void Lock();
        Task<AuthStatus> Logout();
        /// <summary>
        /// The third argument accepts either the old password or a recovery code.
        /// </summary>
        Task<AuthStatus> ResetPassword(string username, string newPassword, string oldPasswordOrRecoveryCode);
        Task<String> GetCurrentDBType();
        Task<bool> IsMigrateData();
        Task<bool> GetMySqlConnIsFail();
        Task CreateAuditLog(AuditLog auditLog);
        Task<IEnumerable<string>> GetAuditLogPlaceNames();
        Task<bool> DeleteAuditLogById(int id);
        /// <summary>
        /// Arguments go page size first, then page index, then the AuditLogFilter.
        /// </summary>
        Task<PaginationResponse<AuditLog>> QueryAuditLogPagination(int pageSize, int pageIndex, AuditLogFilter filter);
        Task<IEnumerable<AuditLog>> GetAuditLogAll();
        Task<bool> DeleteChannelLog(int day);
        event EventHandler StatusChagned;
        Task<IEnumerable<UserInfo>> GetCheckUser();

    }
}
