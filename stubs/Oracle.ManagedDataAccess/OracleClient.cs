// Stand-in for Oracle.ManagedDataAccess (ODP.NET managed): OracleConnection, OracleCommand and
// OracleParameter as ADO.NET classes. There is no Oracle network client here: Open throws an
// OracleException (ORA-12541, no listener), so a job against Oracle fails the way an unreachable
// server makes it fail; parameters and commands are kept as given.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleException : DbException
    {
        public OracleException(int number, string message)
            : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    public class OracleConnection : DbConnection
    {
        private ConnectionState _state = ConnectionState.Closed;

        public OracleConnection()
        {
        }

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database => string.Empty;

        /// <summary>
        /// This gives back the whole connection string. ODP.NET's OracleConnection.DataSource gives
        /// only the Data Source part of it.
        /// </summary>
        public override string DataSource => ConnectionString;

        public override string ServerVersion => string.Empty;

        public override ConnectionState State => _state;

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        public override void Close()
        {
            _state = ConnectionState.Closed;
        }

        public override void Open()
        {
            throw new OracleException(12541, "ORA-12541: TNS:no listener (Oracle.ManagedDataAccess stand-in: no Oracle client on this machine)");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new InvalidOperationException("The connection is not open.");
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OracleCommand { Connection = this };
        }
    }

    public class OracleCommand : DbCommand
    {
        private readonly OracleParameterCollection _parameters = new OracleParameterCollection();

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        /// <summary>
        /// If left unset, this is (CommandType)0, which is none of the enum's named values.
        /// ODP.NET's OracleCommand starts at CommandType.Text.
        /// </summary>
        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get; set; }

        protected override DbParameterCollection DbParameterCollection => _parameters;

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override int ExecuteNonQuery() => throw NotOpen();

        public override object ExecuteScalar() => throw NotOpen();

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => new OracleParameter();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw NotOpen();

        private static Exception NotOpen() => new InvalidOperationException("The connection is not open.");
    }

    public class OracleParameter : DbParameter
    {
        public OracleParameter()
        {
        }

        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override DbType DbType { get; set; } = DbType.String;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }
    }

    public class OracleParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> _items = new List<DbParameter>();

        public override int Count => _items.Count;

        public override object SyncRoot => _items;

        public override int Add(object value)
        {
            _items.Add((DbParameter)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values)
                Add(value);
        }

        public override void Clear() => _items.Clear();

        public override bool Contains(object value) => _items.Contains((DbParameter)value);

        public override bool Contains(string value) => IndexOf(value) >= 0;

        public override void CopyTo(Array array, int index) => ((System.Collections.ICollection)_items).CopyTo(array, index);

        public override System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();

        public override int IndexOf(object value) => _items.IndexOf((DbParameter)value);

        public override int IndexOf(string parameterName) => _items.FindIndex(p => p.ParameterName == parameterName);

        public override void Insert(int index, object value) => _items.Insert(index, (DbParameter)value);

        public override void Remove(object value) => _items.Remove((DbParameter)value);

        public override void RemoveAt(int index) => _items.RemoveAt(index);

        public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));

        protected override DbParameter GetParameter(int index) => _items[index];

        protected override DbParameter GetParameter(string parameterName) => _items.First(p => p.ParameterName == parameterName);

        protected override void SetParameter(int index, DbParameter value) => _items[index] = value;

        protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = value;
    }
}
