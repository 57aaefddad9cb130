/*
 * Exposes a Dapper repository for User records to the data layer.
 */
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;

namespace Telvevan.FSConnect.UserManagement.DBContexts
{
    public interface IUserDBContext
    {

        /// <summary>
        /// 用户数据仓库
        /// </summary>
        IDapperRepository<User> UserInfoRepo { get; }
    }
}
