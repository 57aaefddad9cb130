/*
 * Declares user account operations. It edits from a UserViewModel with a bool and string result,
 * and looks users up by id, by account or by role code. It also lists an institution's accounts
 * and checked users, and tests whether an account exists.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    public interface IUserService
    {
        Task<KeyValue<bool, string>> EditAsync(UserViewModel user);
        Task<Core.Data.User> GetUserById(string id);
        Task<IEnumerable<string>> GetAllAccount(Institution institution);
        Task<IEnumerable<UserInfo>> GetCheckUser();
        Task<Core.Data.User> GetUserByAccount(string account);
        Task<Core.Data.User> GetDefaultUserByRoleCode(string roleCode);
        Task<bool> ExistUser(string account);
    }
}
