/*
 * Reads user records through the connection on the user database context, which the constructor
 * resolves once from the service container. One query returns the accounts of valid users linked
 * to a given institution. The other fetches a single user row by its id.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FSConnect.UserManagement.DBContexts;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.UserManagement.Services
{
    public class UserService : IUserService
    {
        private readonly IServiceContainer _container;
        private readonly IUserDBContext _dbContext;

        public UserService(IServiceContainer container)
        {
            _container = container;
            _dbContext = _container.Resolve<IUserDBContext>();
        }

        /// <summary>
        /// Loads every User row and filters in memory. The result can be empty. An account is added
        /// at most once, because Contains stops at its first match even when an id repeats in the
        /// list.
        /// </summary>
        public async Task<IEnumerable<string>> GetAllAccount(Core.Institution institution)
        {
            var users = await _dbContext.UserInfoRepo.Connection.GetAllAsync<User>();
            var result = users.Where(i => i.IsValid == true);
            List<string> accounts = new List<string>();
            foreach (var item in result)
            {
                // The comma-separated id list is split and each id is compared whole.
                // Accounts with no InstitutionId are skipped.
                if (item.InstitutionId != null && item.InstitutionId.Split(',').Select(x => x.Trim()).Contains(institution.InstitutionId))
                {
                    accounts.Add(item.Account);
                }
            }
            return accounts;
        }

        /// <summary>
        /// 根据ID查找用户
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<User> GetUserById(string id)
        {
            // QueryFirstAsync throws when no row matches, so an unknown id reaches the caller as
            // an exception, not as null.
            return await _dbContext.UserInfoRepo.Connection.QueryFirstAsync<User>("select *from User where ID = @id", new { id });
        }
    }
}
