/*
 * Gives the PPE module two Dapper repositories, one for PPE key payloads and one for exam records,
 * both generating MySQL SQL over connections from the injected IDBProvider.
 */
using Telvevan.Core.Data.PPEModel;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using System.Data.Common;
using Telvevan.Core.Data;

namespace Telvevan.FSConnect.PPEManagement.DBContext
{
    public interface IPPEManagementDBContext
    {
        IDapperRepository<RealtimePPEKeyPayload> PPEMagementInfoRepo { get; }

        IDapperRepository<PPEExam> PpeExamPayloadRepo { get; }
    }

    public class PPEManagementDBContext : IPPEManagementDBContext
    {

        public IDBProvider _connProvider;
        public PPEManagementDBContext(IDBProvider connProvider)
        {
            _connProvider = connProvider;
        }

        /// <summary>
        /// Each read of this property calls CreateConnection and builds a new repository, so a
        /// caller that reads it twice works with two separate connections. Keep one reference per
        /// unit of work.
        /// </summary>
        public IDapperRepository<RealtimePPEKeyPayload> PPEMagementInfoRepo => new DapperRepository<RealtimePPEKeyPayload>(_connProvider.CreateConnection(), ESqlConnector.MySQL);


        public IDapperRepository<PPEExam> PpeExamPayloadRepo => new DapperRepository<PPEExam>(_connProvider.CreateConnection(), ESqlConnector.MySQL);
    }
}
