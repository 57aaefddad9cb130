/*
 * Serves the HTTP API for stored send messages: Query returns every sendMessage row newest first,
 * and Insert stores one posted record and returns its ID. Both methods reach the database through
 * the injected context's repository connection. Any exception ends in the base class's Error
 * result instead of propagating. For Sqlite, Insert assigns the ID itself inside a transaction, as
 * one more than the current maximum; for other database types it uses the key that
 * Dapper.Contrib's insert returns.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;
using Telvevan.FibroViewLite.SendMessage.Interfaces;
using Dapper;
using Dapper.Contrib.Extensions;
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.SendMessage.Controller
{
    public class SendMessagesController : ApiControllerBase
    {
        /// <summary>
        /// Each read of SendMessageInfoRepo on the shown context builds a new repository with a new
        /// connection, so one request can hold several connections.
        /// </summary>
        private ISendMessageDBContext _dbContext;
        private readonly IServiceContainer _container;

        public SendMessagesController(ISendMessageDBContext dbCxt, IServiceContainer container) : base(container)
        {
            this._dbContext = dbCxt;
            _container = container;
        }

        [HttpGet]
        public async Task<IHttpActionResult> Query()
        {
            try
            {
                _log.Info($"SendMessageApi Query start");
                // Newest first, assuming IDs only grow; rows are mapped to SendMessages, the type the
                // desktop's SendMessageService reads.
                string queryStr = "select * from sendMessage order by ID DESC";

                // Dapper opens the closed connection for this query and closes it again
                // afterwards.
                var result = await _dbContext.SendMessageInfoRepo.Connection.QueryAsync<SendMessages>(queryStr);
                _log.Info($"SendMessageApi Query end.");
                return Ok(result);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> Insert([FromBody]SendMessages sendMessages)
        {
            try
            {
                _log.Info($"SendMessageApi Insert start");
                // Holds the ID sent back to the caller; both branches set it before the Ok result.
                int ID = 0;

                // Chooses how the ID is made from the configured database type: Sqlite computes it
                // here, other types rely on InsertAsync's returned key.
                if (DatabaseConfigExtensions.GetDatabaseInfo().Key ==DbType.Sqlite)
                {
                    // A repository's connection comes closed; a transaction needs it open.
                    var connection = _dbContext.SendMessageInfoRepo.Connection;
                    connection.Open();
                    using (var transaction = connection.BeginTransaction())
                    using (transaction.Connection)
                    {
                        try
                        {
                            // COALESCE makes an empty table yield 0, so the first row gets ID 1;
                            // with max 41 the next row gets 42. FOR UPDATE is MySQL's row lock;
                            // Sqlite has no such clause.
                            string sqlIDStr = "SELECT COALESCE(MAX(id),0) FROM sendMessage" + (connection is MySqlConnection ? " FOR UPDATE;" : ";");

                            // Runs inside the transaction, so the maximum and the insert see the
                            // same state.
                            var maxId = await transaction.Connection.QueryFirstOrDefaultAsync<int>(sqlIDStr, transaction: transaction);
                            sendMessages.ID = maxId + 1;

                            await transaction.Connection.InsertAsync(sendMessages, transaction);
                            transaction.Commit();
                            // Read only after the commit, so a rolled-back insert never reports an
                            // ID.
                            ID = sendMessages.ID;
                        }
                        catch (Exception e)
                        {
                            // Undoes the partial insert; the early return means ID is never read
                            // on failure.
                            transaction.Rollback();
                            return Error(e);
                        }
                    }
                }
                else
                {
                    // For a single entity, Dapper.Contrib's InsertAsync returns the key the
                    // database generated.
                    ID = await _dbContext.SendMessageInfoRepo.Connection.InsertAsync(sendMessages);
                }
                _log.Info($"SendMessageApi Insert end");
                return Ok(ID);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }
    }
}
