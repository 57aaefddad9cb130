/*
 * Gives access to DataManagementview records by wrapping connections from the injected provider in
 * a Dapper repository.
 */
using Dapper;
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using MicroOrm.Dapper.Repositories;

namespace Telvevan.FSConnect.DataManagement.Controller
{
    public class DataManagementDBContext : IDataManagementDBContext
    {
        private IDBProvider _connProvider;
        public DataManagementDBContext(IDBProvider connProvider)
        {
            _connProvider = connProvider;
        }

        /// <summary>
        /// Each read builds a new repository on a fresh provider connection; nothing is cached
        /// between reads.
        /// </summary>
        public MicroOrm.Dapper.Repositories.IDapperRepository<DataManagementview> DataMagementInfoRepo => new DapperRepository<DataManagementview>(_connProvider.CreateConnection(), ESqlConnector.MySQL);
    }
}
