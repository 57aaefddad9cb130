using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Data;
using Telvevan.FibroViewLite.Client;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.UserManagement.Services
{
    /// <summary>
    /// 用户管理Service接口
    /// </summary>
    public interface IUserManagementService
    {
        /// <summary>
        /// 获取全部用户列表
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<UserViewModel>> GetAllUsersAsync();

        /// <summary>
        /// 更新用户
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        Task<object> EditAsync(UserViewModel user);
        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<object> DeleteAsync(string id);

        /// <summary>
        /// 根据ID获取用户
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<UserViewModel> GetUserById(string id);

        /// <summary>
        ///新增
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        Task<object> CreateUserAsync(UserViewModel user);

        /// <summary>
        /// 所有account
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<string>> GetAllAccount(Institution institution);




        /// <summary>
        /// Returns an AuthStatus rather than a bool so the UI can show why a reset failed.
        /// </summary>
        Task<AuthStatus> ResetPasswordAsync(UserViewModel user);

        /// <summary>
        /// Returns the server's reply text, or null when it is unreachable or reports an error.
        /// </summary>
        Task<string> Ping();
    }
}
