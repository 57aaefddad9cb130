/*
 * Supplies the dictionary module's data access for a MySQL store. Each repository property and
 * each transaction asks the connection provider for a connection of its own, so repositories and
 * transactions share no connection or state.
 */
using System.Collections.Generic;
using System.Data;
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace Telvevan.FSConnect.DictionaryManagement
{
    internal class DbContext : IDbContext
    {
        private readonly IDBProvider _connProvider;

        private IDapperRepository<Dictionary> _dicRepo;
        private IDapperRepository<DictionaryItem> _dicItemRepo;


        /// <summary>
        /// A new repository and connection are built on every read of this property, so two reads
        /// do not share a connection.
        /// </summary>
        public IDapperRepository<Dictionary> DictionaryRepo { get => new DapperRepository<Dictionary>(_connProvider.CreateConnection(), ESqlConnector.MySQL); }
        public IDapperRepository<DictionaryItem> DictionaryItemRepo { get => new DapperRepository<DictionaryItem>(_connProvider.CreateConnection(), ESqlConnector.MySQL); }

        public DbContext(IDBProvider connProvider)
        {
            _connProvider = connProvider;
        }

        public IDbTransaction BeginTransaction(IsolationLevel? il = default)
        {
            var conn = _connProvider.CreateConnection();
            conn.Open();
            // With no isolation level given, the transaction uses ReadCommitted; a supplied level
            // is passed through unchanged.
            return il == null ? conn.BeginTransaction(IsolationLevel.ReadCommitted) : conn.BeginTransaction(il.GetValueOrDefault());
        }
    }
}
