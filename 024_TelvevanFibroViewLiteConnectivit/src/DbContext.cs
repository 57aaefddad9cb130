/*
 * Hands out data access for the connectivity module over three database providers: one for main
 * connectivity data, one for logs, and one for channel settings and templates. Every repository
 * property constructs a new MySQL Dapper repository on each read, calling the matching provider's
 * CreateConnection again, so two reads yield two distinct repositories. The transaction and
 * connection methods open the connection before returning it, and from then on the caller owns it.
 */
using System.Data;
using Telvevan.Core.Data;
using Telvevan.Core.MicroOrm;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class DbContext : IDbContext
    {
        /// <summary>
        /// These are set once in the constructor. The provider a member uses decides which database
        /// it reaches: for example, ChannelLogRepo goes to the log provider and ChannelMessageRepo
        /// to the main one.
        /// </summary>
        private IDBProvider _connProvider, _logConnProvider, _fsChannelProvider;

        /// <summary>
        /// Copies the three providers out of connProviders at construction, so later reassignment
        /// of that object's properties is not seen here.
        /// </summary>
        public DbContext(IConnectivityDBProviders connProviders)
        {
            _connProvider = connProviders.ConnectivityDBProvider;
            _logConnProvider = connProviders.ConnectivityLogDBProvider;
            _fsChannelProvider = connProviders.FsconnectChannelDBProvider;
        }


        public IDapperRepository<ChannelInstance> ChannelRepo
        {
            get
            {
                return new DapperRepository<ChannelInstance>(_fsChannelProvider.CreateConnection() , ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<InBoundSetting> InBoundRepo
        {
            get
            {
                return new DapperRepository<InBoundSetting>(_fsChannelProvider.CreateConnection(), ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<OutBoundSetting> OutBoundRepo
        {
            get
            {
                return new DapperRepository<OutBoundSetting>(_fsChannelProvider.CreateConnection(), ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<ChannelLog> ChannelLogRepo
        {
            get
            {
                return new DapperRepository<ChannelLog>(_logConnProvider.CreateConnection(), ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<ChannelMessage> ChannelMessageRepo
        {
            get
            {
                return new DapperRepository<ChannelMessage>(_connProvider.CreateConnection(), ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<MessageTemplate> MessageTemplateRepo
        {
            get
            {
                // Unlike the other repositories, this one gets an explicit NewSqlGenerator built
                // for MySQL with a second argument of false, instead of being passed only the
                // connector.
                return new DapperRepository<MessageTemplate>(_fsChannelProvider.CreateConnection(), new NewSqlGenerator<MessageTemplate>(ESqlConnector.MySQL, false));
            }
        }

        public IDapperRepository<TaskEditInfo> TaskEditInfoRepo
        {
            get
            {
                return new DapperRepository<TaskEditInfo>(_connProvider.CreateConnection(), ESqlConnector.MySQL);
            }
        }
                
        public IDbTransaction BeginTransaction(IsolationLevel? il = null)
        {
            // The connection opened here is the caller's: it disposes transaction.Connection with the transaction.
            var connection = this._connProvider.CreateConnection();
            connection.Open();

            // A null level falls back to ReadCommitted, so BeginTransaction() and
            // BeginTransaction(IsolationLevel.ReadCommitted) behave alike.
            if (il == null)
            {
                return connection.BeginTransaction(IsolationLevel.ReadCommitted);
            }

            return connection.BeginTransaction(il.Value);
        }
        /// <summary>
        /// Works like BeginTransaction but over the channel provider, the same database the
        /// channel, inbound, outbound and template repositories use. The same ReadCommitted default
        /// applies.
        /// </summary>
        public IDbTransaction BeginFSChannelTransaction(IsolationLevel? il = null)
        {
            // The connection opened here is the caller's: it disposes transaction.Connection with the transaction.
            var connection = this._fsChannelProvider.CreateConnection();
            connection.Open();

            if (il == null)
            {
                return connection.BeginTransaction(IsolationLevel.ReadCommitted);
            }

            return connection.BeginTransaction(il.Value);
        }

        /// <summary>
        /// Returns an already opened connection, and disposing it is up to the caller.
        /// </summary>
        public IDbConnection GetConnection()
        {
            var connection = _connProvider.CreateConnection();
            connection.Open();
            return connection;
        }

        public IDbConnection GetFSChannelConnection()
        {
            var connection = _fsChannelProvider.CreateConnection();
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The log counterpart of GetConnection, reaching the same database as ChannelLogRepo.
        /// </summary>
        public IDbConnection GetConnectionLog()
        {
            var connection = _logConnProvider.CreateConnection();
            connection.Open();
            return connection;
        } 
    }
}
