/*
 * Runs SQL text against one of four database providers and returns the rows as name-to-value
 * dictionaries. It is an abstract base: concrete tasks supply Name, CanExecute and the
 * parameterless Execute. The connection string and provider are fixed at construction.
 * CreateConnection maps the provider to an ADO.NET connection class, and CreateSqlParameters maps
 * a dictionary to parameter objects for the same provider. TestConnectivity opens and closes a
 * connection only to record whether the database can be reached. Execute opens a fresh connection
 * on each call, binds the parameters, reads every row through ReadAsListDictionary and disposes
 * the connection before returning.
 */
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using DbType = Telvevan.Core.Data.DbType;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.DB
{
    public abstract class BaseSqlTask : ITask
    {
        public abstract string Name { get; }
        protected string ConnectionString { get; set; }
        protected Core.Data.DbType DbProvider { get; set; }
        public BaseSqlTask(string connectionString, DbType dbProvider)
        {
            this.ConnectionString = connectionString;
            this.DbProvider = dbProvider;
        }

        /// <summary>
        /// Opens and then closes a connection, and reports the outcome both as the return value and
        /// as an info or error entry in result. A null result is replaced with a new TaskResult,
        /// which the caller sees through ref. Any exception is caught and reported as false,
        /// including an empty connection string or an unsupported provider from CreateConnection.
        /// </summary>
        public bool TestConnectivity(ref TaskResult result)
        {
            IDbConnection conn = null;
            if (result == null)
            {
                result = new TaskResult();
            }
            try
            {
                conn = CreateConnection(ConnectionString, DbProvider);
                conn.Open();
                result.Info("[SqlTask] database connected.");
                return true;
            }
            catch (Exception ex)
            {
                result.Error("[SqlTask] database can NOT be connected.", ex);
                return false;
            }
            finally
            {
                // conn stays null when CreateConnection throws, so only a connection that was
                // actually created is closed and disposed.
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Picks the connection class by provider and returns it unopened; callers open it. A null
        /// or empty string throws before the provider is looked at. Providers other than the four
        /// listed throw NotSupportedException. The method is virtual, so a subclass can add
        /// providers.
        /// </summary>
        protected virtual IDbConnection CreateConnection(string connString, DbType dbProvider)
        {
            if (string.IsNullOrEmpty(connString))
            {
                throw new ArgumentNullException("ConnectionString is null or empty");
            }
            switch (dbProvider)
            {
                case DbType.MSSQL:

                    return new SqlConnection(connString);

                case DbType.SQLite:

                    return new System.Data.SQLite.SQLiteConnection(connString);
                case DbType.MySQL:
                    return new MySqlConnection(connString);
                case DbType.Oracle:
                    return new OracleConnection(connString);

                default:
                    throw new NotSupportedException($"{dbProvider} is not supported yet.");
            }
        }

        /// <summary>
        /// Returns null, not an empty sequence, when parameters is null or empty; Execute checks
        /// for that null and skips binding. Each key is passed unchanged as the parameter name. The
        /// Select is lazy, so the parameter objects are built only when Execute enumerates them.
        /// </summary>
        protected virtual IEnumerable<object> CreateSqlParameters(Core.Data.DbType dbProvider, IDictionary<string, object> parameters)
        {
            if (parameters != null && parameters.Count > 0)
            {
                switch (dbProvider)
                {
                    case Core.Data.DbType.MSSQL:
                        return parameters.Select(kv => new SqlParameter(kv.Key, kv.Value));

                    case Core.Data.DbType.SQLite:
                        return parameters.Select(kv => new System.Data.SQLite.SQLiteParameter(kv.Key, kv.Value));
                    case DbType.MySQL:
                        return parameters.Select(kv => new MySqlParameter(kv.Key, kv.Value));
                    case DbType.Oracle:
                        return parameters.Select(kv => new OracleParameter(kv.Key, kv.Value));
                    default:
                        throw new NotSupportedException($"{dbProvider} is not supported yet.");
                }
            }
            return null;
        }

        /// <summary>
        /// Runs script as plain text on a new connection. Every result row is materialized before
        /// the reader, command and connection are disposed, so the returned collection stays usable
        /// after the call. Example: a query that returns 2 rows with columns Id and Name yields 2
        /// dictionaries, each keyed Id and Name. A script that returns no rows gives an empty
        /// collection.
        /// </summary>
        public virtual IReadOnlyCollection<IDictionary<string, object>> Execute(string script, IDictionary<string, object> parameters = null)
        {
            using (var conn = CreateConnection(this.ConnectionString, this.DbProvider))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = script;
                    cmd.CommandType = CommandType.Text;
                    var sqlParameters = CreateSqlParameters(this.DbProvider, parameters);
                    if (sqlParameters != null)
                    {
                        cmd.Parameters.Clear();
                        foreach (var param in sqlParameters)
                        {
                            cmd.Parameters.Add(param);
                        }
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        return ReadAsListDictionary(reader).AsReadOnly();
                    }
                }

            }
        }

        /// <summary>
        /// Builds one ExpandoObject per row, keyed by the column names the reader reports, and
        /// turns DBNull into null. The IDictionary Add on an ExpandoObject throws on a duplicate
        /// key, so a result with two columns of the same name fails here.
        /// </summary>
        protected List<IDictionary<string, object>> ReadAsListDictionary(IDataReader reader)
        {
            var ret = new List<IDictionary<string, object>>();
            while (reader.Read())
            {
                IDictionary<string, object> obj = new ExpandoObject();
                foreach (var i in Enumerable.Range(0, reader.FieldCount))
                {
                    var propName = reader.GetName(i);
                    var propValue = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    obj.Add(propName, propValue);
                }
                ret.Add(obj);
            }
            return ret;
        }



        /// <summary>
        /// The parameterless ITask members are left to each subclass.
        /// </summary>
        public abstract ITaskResult CanExecute();
        public abstract ITaskResult Execute();
    }
}
