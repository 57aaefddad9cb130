/*
 * Declares awaitable user lookups: fetching one User by its ID, and listing account strings for a
 * given Institution.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.UserManagement.Services
{
    public interface IUserService
    {
        /// <summary>
        /// 根据ID获取用户
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<User> GetUserById(string id);

        /// <summary>
        /// 获取所有账户
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<string>> GetAllAccount(Institution institution);

    }
}
