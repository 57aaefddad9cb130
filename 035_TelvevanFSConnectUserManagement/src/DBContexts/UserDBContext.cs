/*
 * Supplies a User repository that uses the MySQL SQL dialect and a connection from the injected
 * provider.
 */
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace Telvevan.FSConnect.UserManagement.DBContexts
{
    public class UserDBContext : IUserDBContext
    {
        /// <summary>
        /// 连接提供者
        /// </summary>
        public IDBProvider _connProvider;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="connProvider"></param>
        public UserDBContext(IDBProvider connProvider)
        {
            _connProvider = connProvider;
        }

       
        /// <summary>
        /// This property is expression-bodied, so every read builds a new repository over a fresh
        /// CreateConnection result. Keep the returned instance if one connection should serve
        /// several calls.
        /// </summary>
        public IDapperRepository<User> UserInfoRepo => new DapperRepository<User>(_connProvider.CreateConnection(),ESqlConnector.MySQL);
                       
    }
}
