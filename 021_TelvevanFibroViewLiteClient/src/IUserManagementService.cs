/*
 * Declares async user administration: list, edit, delete, create, fetch by id or account, password
 * reset, temporary and default users, existence checks and a ping.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;


namespace Telvevan.FibroViewLite.Client
{
    using Telvevan.Data;
    public interface IUserManagementService
    {
        Task<IEnumerable<UserViewModel>> GetAllUsersAsync();

        /// <summary>
        /// Edit, delete, create and AddTempUser return object, so the shape of the result is fixed
        /// only by the implementation.
        /// </summary>
        Task<object> EditAsync(UserViewModel user);

        Task<object> DeleteAsync(string id);

        Task<UserViewModel> GetUserById(string id);

        Task<object> CreateUserAsync(UserViewModel user);

        Task<IEnumerable<string>> GetAllAccount(Institution institution);

        Task<AuthStatus> ResetPasswordAsync(UserViewModel user);


        Task<string> Ping();

        Task<User> GetUserByAccount(string account);

        Task<object> AddTempUser(UserViewModel user);

        Task<int> UpdateBindDefaultUser(UserViewModel userViewModel);

        Task<User> GetDefaultUserByRoleCode(string roleCode);

        Task<bool> ExistUser(string account);
    }
}
