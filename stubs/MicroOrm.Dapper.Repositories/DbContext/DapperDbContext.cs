// Stand-in for the MicroOrm.Dapper.Repositories package (not served): a unit of work over one
// connection, opened on first use and closed on Dispose.
using System;
using System.Data;

namespace MicroOrm.Dapper.Repositories.DbContext
{
    /// <summary>
    /// Connection opens the wrapped connection whenever it is neither open nor connecting, so
    /// BeginTransaction opens it too; Dispose only closes it.
    /// </summary>
    public interface IDapperDbContext : IDisposable
    {
        IDbConnection Connection { get; }

        IDbTransaction BeginTransaction();
    }

    public class DapperDbContext : IDapperDbContext
    {
        protected readonly IDbConnection InnerConnection;

        protected DapperDbContext(IDbConnection connection)
        {
            InnerConnection = connection;
        }

        public virtual IDbConnection Connection
        {
            get
            {
                if (InnerConnection.State != ConnectionState.Open && InnerConnection.State != ConnectionState.Connecting)
                    InnerConnection.Open();
                return InnerConnection;
            }
        }

        public virtual IDbTransaction BeginTransaction()
        {
            return Connection.BeginTransaction();
        }

        public void Dispose()
        {
            if (InnerConnection != null && InnerConnection.State != ConnectionState.Closed)
                InnerConnection.Close();
        }
    }
}
