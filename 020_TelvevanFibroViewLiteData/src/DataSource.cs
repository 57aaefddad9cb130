/*
 * Declares the abstract bases for typed data sources. DBDataSource keeps a connection string and a
 * database kind name and turns them into an ADO.NET connection for subclasses. DBContext adds a
 * write operation for a batch of entities.
 */
using System;
using System.Threading.Tasks;
using System.Data;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Telvevan.FibroViewLite.Data
{
    public abstract class DataSource<T> : IDataSource<T>
    {
        public abstract Task<IEnumerable<T>> Get(Request request);
    }

    public abstract class DBDataSource<T> : IDataSource<T>
    {
        protected string _connString;
        protected string _db;

        public abstract Task<IEnumerable<T>> Get(Request request);

        public DBDataSource(string connectionString, string db)
        {
            _db = db;
            _connString = connectionString;
        }

        /// <summary>
        /// The argument overrides the stored kind. A case-insensitive "MYSQL" gives a
        /// MySqlConnection; any other value, including null, gives a SqlConnection. A null
        /// connection string falls back to the local-db string. The caller owns the connection and
        /// must dispose it.
        /// </summary>
        protected IDbConnection GetConnection(string database = null)
        {
            database = database ?? _db;
            switch (database?.ToUpper())
            {
                case "MYSQL":
                    return new MySqlConnection(_connString ?? "Server=(localdb)\\MSSQLLocalDB;Integrated Security=true;");
                case "SQLSERVER":
                    return new SqlConnection(_connString ?? "Server=(localdb)\\MSSQLLocalDB;Integrated Security=true;");
                default:
                    return new SqlConnection(_connString ?? "Server=(localdb)\\MSSQLLocalDB;Integrated Security=true;");
            }
        }
    }

    public abstract class DBContext<T> : DBDataSource<T>, IDataContext<T>
    {
        public DBContext(string connectionString, string db) : base(connectionString, db)
        {
        }

        public abstract Task<bool> Update(IEnumerable<T> entities);
    }
}
