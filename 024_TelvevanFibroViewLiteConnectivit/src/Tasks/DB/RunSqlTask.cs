/*
 * Runs either a SQL text or a stored procedure over a connection made by the base class, returns
 * rows as name-to-value dictionaries, and records progress and failures in a TaskResult instead of
 * throwing. In both modes StoredProcedureArguments are bound as command parameters, and GetValue
 * renders each value from SqlParameters, so SqlParameters should be set before Execute. In
 * stored-procedure mode the first returned row holds every parameter's name and value. An optional
 * Dynamic LINQ expression over the whole row list then decides whether the run succeeded, and on
 * failure the input values are rendered again into the log.
 */
namespace Telvevan.FibroViewLite.Connectivity.Tasks.DB
{
    using Telvevan.Core.Connectivity;
    using Telvevan.Core.Data;
    using Telvevan.FibroViewLite.Connectivity.Model;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.Text;
    using System.Linq;
    using DbType = System.Data.DbType;

    public class RunSqlTask : BaseSqlTask
    {

        public DbScriptType DbScriptType { get; set; }

        public string SqlScript { get; set; }

        public string StoredProcedureName { get; set; }

        /// <summary>
        /// Read only in StoredProcedure mode, and a blank value skips validation. It is parsed as a
        /// lambda from the row list to bool, so it sees row 0, the parameter row, as well as the
        /// result rows.
        /// </summary>
        public string StoredProcedureExecuteValidateExpression { get; set; }

        /// <summary>
        /// Bound as command parameters in both script modes, not only for stored procedures; null
        /// means the command carries no parameters.
        /// </summary>
        public Telerik.Windows.Data.ObservableItemCollection<StoredProcedureArgument> StoredProcedureArguments { get; set; }


        public RunSqlTask(string connectionString, Telvevan.Core.Data.DbType dbProvider)
            : base(connectionString, dbProvider)
        {
        }
        /// <summary>
        /// Copies the script mode and procedure details from the setting after the chained
        /// constructor has stored the connection string and provider.
        /// </summary>
        public RunSqlTask(DbConnectionSetting setting)
            : this(setting.ConnectionString, setting.DbProvider)
        {
            this.DbScriptType = setting.DbScriptType;
            this.SqlScript = setting.SqlScript;
            this.StoredProcedureName = setting.StoredProcedureName;
            this.StoredProcedureArguments = setting.StoredProcedureArguments;
            this.StoredProcedureExecuteValidateExpression = setting.StoredProcedureExecuteValidateExpression;
        }
        public override string Name => "RunSqlTask";

        /// <summary>
        /// Source dictionary against which each argument's ArgumentMapping is rendered; it can be
        /// assigned only inside this assembly.
        /// </summary>
        public IDictionary<string, object> SqlParameters { get; internal set; }

        /// <summary>
        /// Connectivity problems are added by the base TestConnectivity, and an empty SqlScript
        /// only adds a warning to the same result.
        /// </summary>
        public override ITaskResult CanExecute()
        {
            var result = new TaskResult();
            this.TestConnectivity(ref result);
            if (string.IsNullOrEmpty(this.SqlScript))
            {
                result.Warn($"{Name} the {GetTaskName()} is null.");
            }
            else
            {
                result.Info($"{Name} the {GetTaskName()} is ready.");
            }
            return result;
        }

        public override ITaskResult Execute()
        {
            var result = new TaskResult().Info($"start to {GetTaskName()}");
            try
            {
                // SqlScript is passed in both modes; the stored-procedure branch of the overload
                // ignores it and uses StoredProcedureName.
                var resultSet = this.Execute(SqlScript, SqlParameters);
                if (DbScriptType == DbScriptType.StoredProcedure && !string.IsNullOrWhiteSpace(StoredProcedureExecuteValidateExpression))
                {
                    // Compiled again on every run. The lambda's single input is the full row list,
                    // so an expression can inspect row 0 with the parameter names and values.
                    var query = System.Linq.Dynamic.Core.DynamicExpressionParser.ParseLambda<List<IDictionary<string, object>>, bool>(null, false, StoredProcedureExecuteValidateExpression).Compile();
                    var paramList = resultSet.ToList();
                    // A false result stores the rows in Data before throwing, so after the catch
                    // below they still sit next to the error, and WriteErrorLog runs.
                    if (query != null && query(paramList) == false)
                    {
                        result.Data = resultSet;
                        throw new Exception("expression executed and return false.");
                    }
                    else// 执行成功的时候增加一些信息反馈
                    {
                        StringBuilder errorTrace = new StringBuilder();
                        errorTrace.AppendLine("StoredProcedure Parameters And Results");
                        // paramList[0] exists here because the stored-procedure branch inserts the
                        // parameter row before returning.
                        foreach (var kv in paramList[0])
                        {
                            errorTrace.AppendLine(string.Format("{0} : {1}", kv.Key, kv.Value));
                        }
                        result.Info(errorTrace.ToString());
                    }
                }
                // In stored-procedure mode the count includes the inserted parameter row, so a
                // procedure returning 3 rows is reported as 4 records.
                result.Info($"successfully executed {GetTaskName()} and got {resultSet.Count} records.");
                result.Data = resultSet;
            }
            catch (Exception ex)
            {
                // Failures land here, including NotSupportedException for an unknown provider and
                // the validation exception above, and are recorded as errors instead of
                // propagating.
                result.Error($"failed to execute {GetTaskName()}", ex);
                this.WriteErrorLog(result);
            }
            return result;
        }

        /// <summary>
        /// Logs the argument values rendered again from SqlParameters, so they are the inputs, not
        /// any values returned after execution. Its own try means a rendering failure appends a
        /// second error rather than escaping.
        /// </summary>
        private void WriteErrorLog(ITaskResult result)
        {
            try
            {
                if (DbScriptType == DbScriptType.StoredProcedure && !string.IsNullOrWhiteSpace(StoredProcedureExecuteValidateExpression))
                {
                    StringBuilder errorTrace = new StringBuilder();
                    errorTrace.AppendLine("StoredProcedure Parameters Error Trace");
                    foreach (var argument in StoredProcedureArguments)
                    {
                        errorTrace.AppendLine(argument.ArgumentName + " : " + GetValue(SqlParameters, argument.ArgumentMapping));
                    }
                    result.Info(errorTrace.ToString());
                }
            }
            catch (Exception ex)
            {
                result.Error($"failed to get StoredProcedure Parameters {GetTaskName()}", ex);
            }
        }

        /// <summary>
        /// Opens a new connection per call and disposes it before returning. StoredProcedure and
        /// Default are handled here, and any other DbScriptType falls through to the base
        /// implementation.
        /// </summary>
        public override IReadOnlyCollection<IDictionary<string, object>> Execute(string script, IDictionary<string, object> parameters = null)
        {
            if (DbScriptType == DbScriptType.StoredProcedure)
            {
                using (var conn = CreateConnection(ConnectionString, DbProvider))
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        // The script argument is unused in this branch; the command text is the
                        // procedure name.
                        command.CommandText = StoredProcedureName;
                        command.CommandType = CommandType.StoredProcedure;
                        if (StoredProcedureArguments != null)
                        {
                            foreach (var argument in StoredProcedureArguments)
                            {
                                var parameter = GetDbParameter(DbProvider, argument, parameters);
                                command.Parameters.Add(parameter);
                            }
                        }

                        using (var reader = command.ExecuteReader())
                        {
                            var result = this.ReadAsListDictionary(reader);
                            Dictionary<string, object> outputObj = new Dictionary<string, object>();
                            // Every bound parameter, input and output alike, is copied into one
                            // dictionary keyed by ParameterName. With no arguments this row is
                            // empty but is still inserted.
                            foreach (var p in command.Parameters)
                            {
                                var dbp = p as DbParameter;
                                outputObj.Add(dbp.ParameterName, dbp.Value);
                            }
                            // Index 0 is the parameter row, which Execute() and its validation
                            // expression rely on; result rows start at index 1.
                            result.Insert(0, outputObj);
                            return result;
                        }
                    }
                }
            }
            else if (DbScriptType == DbScriptType.Default)
            {
                using (var conn = CreateConnection(ConnectionString, DbProvider))
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = script;
                        command.CommandType = CommandType.Text;
                        if (StoredProcedureArguments != null)
                        {
                            // Arguments are bound to the text command by ArgumentName, the same
                            // way as for stored procedures.
                            command.Parameters.Clear();
                            foreach (var argument in StoredProcedureArguments)
                            {
                                var parameter = GetDbParameter(DbProvider, argument, parameters);
                                command.Parameters.Add(parameter);
                            }
                        }

                        using (var reader = command.ExecuteReader())
                            return this.ReadAsListDictionary(reader).AsReadOnly();
                    }
                }
            }
            return base.Execute(script, parameters);
        }


        /// <summary>
        /// Any DbScriptType other than StoredProcedure, unknown values included, is described as a
        /// sql script.
        /// </summary>
        private string GetTaskName()
        {
            switch (DbScriptType)
            {
                case DbScriptType.StoredProcedure:
                    return "stored procedure";
                case DbScriptType.Default:
                default:
                    return "sql script";
            }
        }

        /// <summary>
        /// Creates the parameter type of the given provider so it can be added to that provider's
        /// command; providers other than the four listed throw NotSupportedException.
        /// </summary>
        private DbParameter GetDbParameter(Telvevan.Core.Data.DbType dbProvider, StoredProcedureArgument argument, IDictionary<string, object> parameters)
        {
            DbParameter result = null;
            switch (dbProvider)
            {
                case Telvevan.Core.Data.DbType.SqlServer:
                    result = new System.Data.SqlClient.SqlParameter();
                    break;
                case Telvevan.Core.Data.DbType.Sqlite:
                    result = new System.Data.SQLite.SQLiteParameter();
                    break;
                case Telvevan.Core.Data.DbType.MySQL:
                    result = new MySql.Data.MySqlClient.MySqlParameter();
                    break;
                case Telvevan.Core.Data.DbType.Oracle:
                    result = new Oracle.ManagedDataAccess.Client.OracleParameter();
                    break;
                default:
                    throw new NotSupportedException($"{dbProvider} is not supported yet.");
            }
            result.ParameterName = argument.ArgumentName;
            result.Direction = argument.ParameterDirection;
            result.DbType = argument.ArgumentType;
            // A null ArgumentLength becomes 0.
            result.Size = argument.ArgumentLength ?? default;
            // The value is a rendered string here, and apart from the two cases below, converting
            // it to the declared DbType is left to the provider.
            var objValue = GetValue(parameters, argument.ArgumentMapping);
            result.Value = objValue;
            // An empty rendering means NULL for non-string types. For example, an empty mapping on
            // a DateTime argument binds DBNull, while a String argument keeps the empty string.
            if (string.IsNullOrEmpty(objValue) && IsStringDbType(result.DbType) == false)
            {
                result.Value = DBNull.Value;
            }
            else if (bool.TryParse(objValue, out var boolValue) && IsIntegerDbType(result.DbType))
            {
                // Boolean text on an integer type becomes 1 or 0: the mapping '#true' with Int32
                // renders 'true' and binds 1. DbType.Boolean is not in the integer list, so it
                // keeps the text.
                result.Value = boolValue ? 1 : 0;
            }
            return result;
        }
        
        /// <summary>
        /// A blank path gives an empty string and a leading '#' marks a literal, so '#abc' gives
        /// 'abc'. Anything else is a DotLiquid template rendered against source, e.g. '{{Id}}' with
        /// Id = 42 gives '42'.
        /// </summary>
        private static string GetValue(IDictionary<string, object> source, string keyPath)
        {
            if (string.IsNullOrWhiteSpace(keyPath))
                return string.Empty;
            else if (keyPath.StartsWith("#"))
                return keyPath.Substring(1);

            var template = DotLiquid.Template.Parse(keyPath);
            return template.Render(DotLiquid.Hash.FromDictionary(source));
        }

        /// <summary>
        /// Matches the four string types: ANSI and Unicode, each in fixed and variable length.
        /// </summary>
        private bool IsStringDbType(DbType dbType)
        {
            switch (dbType)
            {
                case DbType.AnsiString:
                case DbType.AnsiStringFixedLength:
                case DbType.String:
                case DbType.StringFixedLength:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Covers signed and unsigned integers from 8 to 64 bits; Boolean, Decimal and
        /// floating-point types are excluded.
        /// </summary>
        private bool IsIntegerDbType(DbType dbType)
        {
            switch (dbType)
            {
                case DbType.Byte:
                case DbType.Int16:
                case DbType.Int32:
                case DbType.Int64:
                case DbType.SByte:
                case DbType.UInt16:
                case DbType.UInt32:
                case DbType.UInt64:
                    return true;
                default:
                    return false;
            }
        }
    }
}
