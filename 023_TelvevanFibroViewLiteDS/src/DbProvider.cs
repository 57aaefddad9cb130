/*
 * Builds MySQL-targeted Dapper repositories for worklists, patients and institutions, and opens
 * transactions, all on connections taken from the injected provider. Each read of a repository
 * property creates a new connection and a new repository, so two reads never share a connection or
 * transaction.
 */
using Telvevan.Core.MicroOrm;
using Telvevan.FibroViewLite.DS.Dtos;
using LinqToDB;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using System.Data;

namespace Telvevan.FibroViewLite.DS
{
    internal class DbContext : IDbContext
    {
        private Telvevan.Core.Data.IDBProvider _connProvider;

        public DbContext(Telvevan.Core.Data.IDBProvider connProvider)
        {
            _connProvider = connProvider;
        }

        public IDapperRepository<Telvevan.Core.Data.Worklist> WorklistRepo
        {
            get
            {
                // Each get opens no shared state: keep the returned repository in a variable when
                // several calls must run on the same connection.
                return new DapperRepository<Telvevan.Core.Data.Worklist>(_connProvider.CreateConnection(), new NewSqlGenerator<Telvevan.Core.Data.Worklist>(ESqlConnector.MySQL, false));
            }
        }

        public IDapperRepository<Telvevan.Core.Data.Patient> PatientRepo
        {
            get
            {
                return new DapperRepository<Telvevan.Core.Data.Patient>(_connProvider.CreateConnection(), new NewSqlGenerator<Telvevan.Core.Data.Patient>(ESqlConnector.MySQL, false));
            }
        }

        public IDapperRepository<Telvevan.Core.Institution> InstitutionRepo
        {
            get
            {
                return new DapperRepository<Telvevan.Core.Institution>(_connProvider.CreateConnection(), new NewSqlGenerator<Telvevan.Core.Institution>(ESqlConnector.MySQL, false));
            }
        }

        public IDbTransaction BeginTransaction(IsolationLevel? il = null)
        {
            // The connection opened here is the caller's: it disposes transaction.Connection with the transaction.
            var connection = _connProvider.CreateConnection();
            // The connection has to be open before a transaction can be started on it.
            connection.Open();
            // A null isolation level falls back to ReadCommitted, so BeginTransaction() behaves
            // like BeginTransaction(IsolationLevel.ReadCommitted).
            if (!il.HasValue)
            {
                return connection.BeginTransaction(IsolationLevel.ReadCommitted);
            }
            return connection.BeginTransaction(il.Value);
        }
    }
}
