/*
 * Turns the configured connection string and database type into LinqToDB connections. The
 * constructor checks both once, and GetDb then returns a new DataConnection on each call. The
 * caller owns that connection and must dispose it, as BaseController.Device does with a using
 * block.
 */
using Telvevan.Core.Data;
using LinqToDB;
using System;

namespace Telvevan.FibroViewLite.DS.Repository
{
    /// <summary>
    /// Thrown by GetDb when the provider name or connection string is empty.
    /// </summary>
    public class DbNotInitException : Exception
    {
        public DbNotInitException() : base() { }
    }
    /// <summary>
    /// linq2db
    /// </summary>
    public class DataContextProvider : IDataContextProvider
    {
        string providerName;
        string connectionString;
        public DataContextProvider(IDBProvider dbProvider)
        {
            Init(dbProvider.ConnectionString, dbProvider.DbType);
        }

        /// <summary>
        /// Only MSSQL, SQLite and MYSQL are mapped, to LinqToDB's SqlServer, SQLite and MySql
        /// provider names. Any other DbType throws NotSupportedException, and a null connection
        /// string throws ArgumentNullException, both during construction.
        /// </summary>
        void Init(string connString, DbType dbProvider)
        {
            connectionString = connString ?? throw new ArgumentNullException("connString");

            switch (dbProvider)
            {
                case DbType.MSSQL:
                    providerName = "SqlServer";
                    break;

                case DbType.SQLite:
                    providerName = "SQLite";
                    break;

                case DbType.MYSQL:
                    providerName = "MySql";
                    break;
                default: throw new NotSupportedException(string.Format("{0} is not supported yet.", dbProvider));
            }
        }

        public IDataContext GetDb()
        {
            // An empty connection string passes the null check in Init but is rejected here on
            // every call.
            if (string.IsNullOrEmpty(providerName) || string.IsNullOrEmpty(connectionString))
            {
                throw new DbNotInitException();
            }
            return new LinqToDB.Data.DataConnection(
                providerName,
                connectionString);
        }
    }
}
