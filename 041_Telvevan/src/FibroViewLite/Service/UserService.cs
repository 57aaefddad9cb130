/*
 * Reads and edits User records. The constructor resolves IDbContext, the logger and the workspace
 * from the service container. EditAsync runs in its own transaction and reports its outcome as a
 * bool-plus-message pair instead of throwing. The read methods issue raw Dapper SQL or repository
 * lookups through UserRepo and InstitutionRepo, returning null, or an empty sequence, when nothing
 * matches.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Business.Service;
using Telvevan.Data;

namespace Telvevan.FibroViewLite.Service
{
    public class UserService: IUserService
    {
        readonly IServiceContainer _container;
        readonly IDbContext _dbContext;
        readonly ILogger _log;
        readonly IServerWorkspace _serviceWorkspace;
        /// <summary>
        /// Resolution happens once here, so all registrations must already exist in the container
        /// when UserService is constructed.
        /// </summary>
        public UserService(IServiceContainer container)
        {
            _container = container;
            _dbContext = _container.Resolve<IDbContext>();
            _log = container.Resolve<ILogger>();
            _serviceWorkspace = _container.Resolve<IServerWorkspace>();
        }

        /// <summary>
        /// Returns (true, message) only after a successful update and commit. Duplicate accounts,
        /// unknown ids, a failed update and exceptions all come back as (false, message); for
        /// exceptions the message is the exception's own text.
        /// </summary>
        public async Task<KeyValue<bool,string>> EditAsync(UserViewModel viewModel)
        {
            System.Data.IDbTransaction transaction = null;
            System.Data.IDbConnection connection = null;
            try
            {
                transaction = _dbContext.BeginTransaction();
                // The connection is captured up front so the finally block can still dispose it
                // once the transaction is finished; BeginTransaction leaves that disposal to the
                // caller.
                connection = transaction.Connection;
                // Loads every user inside the transaction and filters in memory, both for the
                // duplicate check and for finding the record to edit.
                var users = (await connection.GetAllAsync<User>(transaction)).AsQueryable();
                // The duplicate check excludes the record being edited. Example: if "alice"
                // belongs to ID 2, editing ID 2 with account "alice" passes, while editing ID 3
                // with account "alice" is rejected.
                if (users.Any(x => x.Account == viewModel.Account && x.ID != viewModel.ID))
                {
                    return new KeyValue<bool, string>(false, "此用户名已存在");
                }
                var userInfo = users.FirstOrDefault(x => x.ID == viewModel.ID);
                if (userInfo == null)
                {
                    return new KeyValue<bool, string>(false, "用户名不存在");
                }
                userInfo.Name = viewModel.Name;
                userInfo.RoleCode = viewModel.RoleCode;
                userInfo.ExtendID = viewModel.ExtendID;
                userInfo.UpdateTime = DateTime.UtcNow;
                userInfo.ImageString = viewModel.ImageString;
                userInfo.ImagePath = viewModel.ImagePath;
                userInfo.InstitutionId = viewModel.InstitutionId; //机构编码
                userInfo.IsValid = viewModel.IsValid;
                // Dapper.Contrib's UpdateAsync returns false when no row is updated; that case
                // rolls back and reports failure.
                if (await connection.UpdateAsync(userInfo, transaction))
                {
                    transaction.Commit();
                    return new KeyValue<bool, string>(true, "修改成功");
                }
                else
                {
                    transaction.Rollback();
                    return new KeyValue<bool, string>(false, "修改失败");
                }
            }
            catch (Exception ex)
            {
                // Null-conditional because BeginTransaction itself may have thrown before the
                // transaction was assigned.
                transaction?.Rollback();
                return new KeyValue<bool, string>(false, ex.Message);
            }
            finally
            {
                // The early returns leave the transaction uncommitted; it is disposed here along
                // with the connection it owns.
                if (transaction != null)
                {
                    transaction.Dispose();
                }
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }

        public async Task<bool> ExistUser(string account)
        {
            // The using block disposes this repository's connection; a later read of UserRepo
            // builds a new repository.
            using (var connection = _dbContext.UserRepo.Connection)
            {
                var users = await connection.QueryAsync<User>("select * from user where account = @account;", new { account });
                return users.FirstOrDefault() != null;
            }
        }

        /// <summary>
        /// Returns accounts of valid users whose comma-separated InstitutionId list holds the
        /// given ID; each ID in the list is compared whole.
        /// </summary>
        public async Task<IEnumerable<string>> GetAllAccount(Institution institution)
        {
            var validUsers = (await _dbContext.UserRepo.Connection.GetAllAsync<User>(null, null)).Where(i => i.IsValid);
            List<string> accountList = new List<string>();
            foreach (var item in validUsers)
            {
                // Example: InstitutionId "A1, B2" splits and trims to "A1" and "B2", so
                // institution "B2" matches but "B" does not. Users with a null InstitutionId are
                // skipped.
                if (item.InstitutionId!=null && item.InstitutionId.Split(',').Select(x => x.Trim()).Contains(institution.InstitutionId))
                {
                    accountList.Add(item.Account);
                }
            }
            return accountList;
        }

        public async Task<IEnumerable<UserInfo>> GetCheckUser()
        {
            // Returns users outside the four listed role codes. Both "administrator" and
            // "Administrator" are listed explicitly, and the numeric ID is converted to a string
            // for UserInfo.
            var users = await _dbContext.UserRepo.Connection.QueryAsync<User>("SELECT * FROM User WHERE RoleCOde NOT IN ( 'administrator','service','Administrator','manufacturer');");
            return users.Select(user => new UserInfo(){ Name = user.Name, ExtendID= user.ExtendID,ID = user.ID.ToString(),RoleCode = user.RoleCode});
        }

        public async Task<User> GetDefaultUserByRoleCode(string roleCode)
        {
            // Only a user whose ESPassID is '-1' qualifies; if several rows match, the first one
            // returned is used.
            var userInfo = (await _dbContext.UserRepo.Connection.QueryAsync<User>("select * from user where roleCode = @roleCode and ESPassID = '-1';", new { roleCode })).FirstOrDefault();
            if (userInfo == null)
            {
                return null;
            }
            userInfo.Password = "admin";
            return userInfo;
        }

        public async Task<User> GetUserByAccount(string account)
        {
            // FindAsync yields null when no account matches. The null-conditional check below then
            // skips the institution lookup and returns null.
            var user = await _dbContext.UserRepo.FindAsync(x => x.Account == account);

            if (!string.IsNullOrWhiteSpace(user?.InstitutionId)){
                string[] InstitutionArr = user.InstitutionId.Split(',');
                string sqlStr = "Select * From institutions Where InstitutionId In @InstitutionId";
                // Dapper expands the string array into an IN list with one parameter per element.
                var institution = await _dbContext.InstitutionRepo.Connection.QueryAsync<Institution>(sqlStr, new { InstitutionId = InstitutionArr });
                // When no institution rows match, user.Institution keeps whatever value it was
                // loaded with.
                if (institution != null && institution.Any()) 
                { 
                    user.Institution = institution.ToList();
                }
                
               
            }
            return user;
        }

        public async Task<User> GetUserById(string id)
        {
            // Returns null when no row has this ID.
            return await _dbContext.UserRepo.Connection.QueryFirstOrDefaultAsync<User>("select *from User where ID = @id", new { id });
        }
    }
}
