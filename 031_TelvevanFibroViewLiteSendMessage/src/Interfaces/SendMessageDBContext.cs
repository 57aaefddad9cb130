/*
 * Supplies the controller's database access: each read of SendMessageInfoRepo wraps a fresh
 * connection from the injected provider in a new Dapper repository, set to generate MySQL SQL.
 */
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.SendMessage.Interfaces
{
    public interface ISendMessageDBContext
    {
        IDapperRepository<SendMessages> SendMessageInfoRepo { get; }
    }

    public class SendMessagesDBContext : ISendMessageDBContext
    {
        /// <summary>
        /// Source of every connection the repository property hands out.
        /// </summary>
        private IDBProvider _connProvider;
        public SendMessagesDBContext(IDBProvider connProvider)
        {
            this._connProvider = connProvider;
        }
        public IDapperRepository<SendMessages> SendMessageInfoRepo => new DapperRepository<SendMessages>(_connProvider.CreateConnection(), ESqlConnector.MySQL);
    }
}
