/*
 * Copies the application's data from its SQLite files into MySQL as a scheduled Quartz job, then
 * starts a restart script. Each tick reads one migration record from the configuration SQLite
 * database and builds connection strings for three MySQL databases from the record's settings. It
 * checks the target with a test query, then copies each table page by page through
 * MigrateDateToMySql. Per-table failures collect in a MigratedataInfoModel, and
 * UpdateMigrateDataInfo saves it into the record's Notes. On a later tick a failed record is
 * retried from those entries, table by table, until its attempt count runs out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Data.Sqlite;
using Telvevan.Core.Logging;
using Telvevan.Core.SystemInfo;
using Telvevan.FibroViewLite.DS.Dtos;
using Telvevan.FibroViewLite.ViewModels;
using log4net;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Quartz;
using ILogger = Telvevan.Core.ILogger;
using User = Telvevan.Core.Data.User;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// MigratedataQuartzJob
    /// </summary>
    public class MigratedataQuartzJob : IJob
    {
        /// <summary>
        /// log4net instance
        /// </summary>
        protected ILogger _log { get; } = new ESLogger(LogManager.GetLogger("FsConnect.Service"));

        /// <summary>
        /// Set and cleared only under _lockObj. It stops a second Execute on the same job object
        /// from starting while one is still copying.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// Guards _isProcessing, so that checking and setting the flag happen as one step between
        /// concurrent ticks.
        /// </summary>
        private object _lockObj = new object();

        /// <summary>
        /// Gets quartz expression.
        /// </summary>
        public string _quartzExpression { get; set; }

        //FS数据库sql lite文件配置
        private static string sqlLiteFSConnString = DBSqlLiteConfig.GetFSConnectSqlLiteConfig();
        /// <summary>
        /// Both static paths are read once, when the class is first used. This one points at the
        /// configuration database that holds migratedata_config and dic_config; the other at the FS
        /// data source for MigrateFSDataToMySql.
        /// </summary>
        private static string connectConfigSqlLite = DBSqlLiteConfig.GetConnectConfigSqlLiteConfig();

        #region Execute       

        /// <summary>
        /// Execute
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Execute(IJobExecutionContext context)
        {
            // The check and the set share one lock, so two ticks can't both see false and both
            // start copying.
            lock (_lockObj)
            {
                if (_isProcessing)
                {
                    _log.Info(string.Format("MigratedataQuartzJob:migratedata quartz job skipped at {0},Migratedata quartz expression is '{1}', still in processing", DateTime.Now, _quartzExpression));
                    // This return comes before the try, so the finally block does not run. The
                    // flag stays owned by the call that is still processing.
                    return;
                }
                _isProcessing = true;
            }

            _log.Info(string.Format("migratedata quartz job ticks at {0}", DateTime.Now));

            //FS数据库转换配置
            MigratedataConfig migrateDataConfig = null;
            // Declared outside the try so the catch can tell whether a migration record was loaded
            // from a configuration database of version above 1.
            var sqliteDBVersion = 0;
            try
            {
                // Declared before the using block so the values outlive the SQLite connection used
                // to read the record. The copy steps below use them.
                var mySqlFSConnString = string.Empty;
                var mySqlConnectivityConnString = string.Empty;
                var mySqlConnectivityLogConnString = string.Empty;
                // A first run starts from this empty model; on a retry it is replaced by the model
                // stored in the record's Notes.
                var migratedataInfoModel = new MigratedataInfoModel() { };
                DataSourceRequesViewModel sqlConnModel = null;
                // The connection is not opened explicitly; the Dapper calls on it work with the
                // closed connection.
                using (SQLiteConnection conn = new SQLiteConnection(connectConfigSqlLite))
                {
                    // Reads SQLite's user_version header integer. Migration only proceeds when the
                    // configuration database reports a version above 1.
                    sqliteDBVersion = conn.ExecuteScalar<int>("PRAGMA user_version;");
                    if (sqliteDBVersion > 1)
                    {
                        //是否已未SQLite库
                        var connDB = Core.Data.Sqlite.DatabaseConfigExtensions.GetDatabaseInfo();
                        // If the configured database is no longer SQLite, the switch already
                        // happened. The job then removes its own Quartz trigger so later ticks
                        // stop.
                        if (connDB.Key != DbType.SqlLite)
                        {
                            _log.Info($"The system has successfully switched from the SQLite database to the {connDB.Key.ToString()} database, so there is no need to execute a data migration task. The data migration task will be stopped immediately. Stop time: [{DateTime.Now}].");
                            QuartzBase.DeleteRunningQuartzJob("migratedataJobs", "migratedataTrigger", "migratedataGroup", _log);
                            return;
                        }
                        //开始查询数据数据迁移任务记录
                        var sql = "select *from migratedata_config where DbType=3 and (State=0 or (State=3 and Attempts<3)) order by CreateTime desc limit 1 offset 0";
                        // Picks the single newest record by CreateTime that has DbType 3 and is
                        // either in state 0, or in state 3 with fewer than 3 attempts.
                        // QueryFirstOrDefaultAsync yields null when none match.
                        migrateDataConfig = await conn.QueryFirstOrDefaultAsync<MigratedataConfig>(sql);
                        if (migrateDataConfig != null)
                        {
                            // Dapper type handlers are registered process-wide, so this affects
                            // every later DateTime? mapping in the process. It is registered
                            // before any table rows are read.
                            SqlMapper.AddTypeHandler<DateTime?>(new MySqlMigrateDateTimeHandler());
                            _log.Info("MigratedataConfig：" + JsonConvert.SerializeObject(new { migrateDataConfig.ID, migrateDataConfig.DatabaseName, migrateDataConfig.State, migrateDataConfig.Attempts }));
                            // The record is left unchanged here, so the same record is selected
                            // again on every tick until it has a DatabaseConfig.
                            if (string.IsNullOrEmpty(migrateDataConfig.DatabaseConfig))
                            {
                                _log.Info($"MigratedataConfig id:{migrateDataConfig.ID} this is DatabaseConfig is null");
                                return;
                            }
                            // A new record moves to Doing. It is saved to SQLite only after the
                            // target has answered the test query.
                            if(migrateDataConfig.State == (int)MigratedataState.NotStarted)
                            {

                                //更新状态为开始迁移
                                migrateDataConfig.State = (int)MigratedataState.Doing;
                            }
                            //如果失败状态，则是尝试去处理表结构
                            if (migrateDataConfig.State == (int)MigratedataState.Fail)
                            {
                                // Traced from 0, a record that keeps failing is retried with
                                // Attempts 1, 2 and then 3. After that the query's Attempts<3 test
                                // no longer selects it.
                                migrateDataConfig.Attempts = migrateDataConfig.Attempts + 1;
                                // Notes holds the model serialized by UpdateMigrateDataInfo on the
                                // failed run. Its DataTableInfo entries name the tables to copy
                                // again.
                                migratedataInfoModel = JsonConvert.DeserializeObject<MigratedataInfoModel>(migrateDataConfig.Notes);
                            }

                            //开始创建MySql数据库
                            //反序列化数据库配置
                            sqlConnModel = JsonConvert.DeserializeObject<DataSourceRequesViewModel>(migrateDataConfig.DatabaseConfig);
                            //解码
                            var passWord = AESExtension.AESDecrypt(sqlConnModel.PassWord, "");
                            //创建FS数据库
                            mySqlFSConnString = string.Format("server={0};User Id={1};password={2};Database={3};Port={4};charset=utf8mb4;Pooling=True;Min Pool Size=0;Connect Timeout=120;Max Pool Size=4000;SslMode=Disabled;",
                                sqlConnModel.ServerName, sqlConnModel.UserName, passWord, sqlConnModel.DataBaseName, sqlConnModel.Port);
                            //创建Connection数据库
                            mySqlConnectivityConnString = string.Format("server={0};User Id={1};password={2};Database={3}_connectivity;Port={4};charset=utf8mb4;Pooling=True;Min Pool Size=0;Connect Timeout=120;Max Pool Size=4000;SslMode=Disabled;",
                                sqlConnModel.ServerName, sqlConnModel.UserName, passWord, sqlConnModel.DataBaseName, sqlConnModel.Port);
                            //创建ConnectionLog数据库
                            mySqlConnectivityLogConnString = string.Format("server={0};User Id={1};password={2};Database={3}_connectivity_log;Port={4};charset=utf8mb4;Pooling=True;Min Pool Size=0;Connect Timeout=120;Max Pool Size=4000;SslMode=Disabled;",
                                sqlConnModel.ServerName, sqlConnModel.UserName, passWord, sqlConnModel.DataBaseName, sqlConnModel.Port);

                            //更新日期
                            migrateDataConfig.UpdateTime = DateTime.UtcNow;
                            // Runs before anything else is written to MySQL. An unreachable server
                            // or a dropped database is caught here rather than in the middle of a
                            // table copy.
                            try
                            {
                                //测试一下
                                var testsql = "SELECT COUNT(*) FROM fsconnect_dictionary;";
                                using (MySqlConnection mysqlConn = new MySqlConnection(mySqlFSConnString))
                                {
                                    // The count itself is discarded; only whether the query
                                    // succeeds matters.
                                    await mysqlConn.ExecuteScalarAsync<int?>(testsql);
                                }
                            }
                            catch (Exception ex)
                            {
                                //更新迁移失败
                                migrateDataConfig.State = 4;
                                // State 4 is outside the states the selection query accepts, so
                                // this record is not picked up again. The in-memory Doing state
                                // and Attempts change are overwritten by, or saved with, this
                                // update.
                                await conn.UpdateAsync(migrateDataConfig);

                                // The return skips all copying; the finally block still clears the
                                // processing flag.
                                _log.Error($"migratedata config id:{migrateDataConfig.ID},target database name {migrateDataConfig.DatabaseName}.The database has been deleted or cannot be connected.", ex);
                                return;
                            }

                            // The new state, attempt count and time are saved before copying
                            // starts. A crash mid-copy therefore leaves the record in Doing or
                            // Fail rather than NotStarted.
                            await conn.UpdateAsync(migrateDataConfig);
                        }
                        else
                        {
                            // Nothing is eligible: no record is new, or every failed record has
                            // used its attempts.
                            _log.Info("migratedata config state=0 or state=3 is null");
                            return;
                        }
                    }
                    else
                    {
                        // Versions 0 and 1 end the tick here without touching any migration
                        // record.
                        _log.Info($"sqllite DB Version {sqliteDBVersion},is not greater than 2");
                        return;
                    }
                }

                //如果是尝试操作，则表结构初始化为成功
                if (migrateDataConfig.State == (int)MigratedataState.Fail)
                {
                    // On a retry the overall flag starts as true. Only a table that fails again
                    // sets it back to false through AddMigratedataInfo.
                    migratedataInfoModel.IsOk = true;
                }

                //迁移FSConnect数据到MySql
                if (!string.IsNullOrEmpty(mySqlFSConnString))
                {
                    // A new record was switched to Doing above, so the in-memory state is Fail
                    // only when the record arrived as a retry.
                    if (migrateDataConfig.State == (int)MigratedataState.Fail)
                    {
                        //重试执行
                        await RetryMigrateFSDataToMySql(mySqlFSConnString, migratedataInfoModel);
                    }
                    else
                    {
                        //迁移
                        await MigrateFSDataToMySql(mySqlFSConnString, migratedataInfoModel);
                    }
                }
                //迁移Connectivity数据到MySql
                var startTime = DateTime.Now;
                // Only the connectivity tables use this cutoff; FS tables are copied whole.
                // DateTime.AddMonths clamps the day, so the 31st of a month moves to the last day
                // of a shorter month.
                startTime = startTime.AddMonths(-6);

                //string连接
                var _startTime = startTime.ToString("yyyy-MM-dd HH:mm:ss");
                // The cutoff is compared as text in SQLite. The fixed yyyy-MM-dd HH:mm:ss format
                // makes text order match time order for values stored the same way.
                if (!string.IsNullOrEmpty(mySqlConnectivityConnString))
                {
                    // The source is a separate SQLite file from the FS one, and the target is the
                    // _connectivity MySQL database.
                    var _sqlLiteConnectivityConnString = Core.Data.DBSqlLiteConfig.GetConnectivitySqlLiteConfig();
                    if (migrateDataConfig.State == (int)MigratedataState.Fail)
                    {
                        //重试执行
                        var table1 = migratedataInfoModel.DataTableInfo.FirstOrDefault(p => p.DataBase == DataBaseEnum.Connectivity);
                        // Only the first Connectivity entry is examined. If it names
                        // channel_message that table is copied again; any other name stays in the
                        // list as it was.
                        if (table1 != null && table1.DataTableName == "channel_message")
                        {
                            // The old entry is removed first. AddMigratedataInfo adds a new one
                            // only if the re-copy fails, so a success leaves no entry behind.
                            migratedataInfoModel.DataTableInfo.Remove(table1);
                            //增加channel_message at 8-12
                            AddMigratedataInfo<ChannelMessage>(migratedataInfoModel, await MigrateDateToMySql<ChannelMessage>(_sqlLiteConnectivityConnString, mySqlConnectivityConnString, orderBy: "ID asc", queryPageSize: 30000, insertPageSize: 3000, whereSql: "UpdatedAt>'" + _startTime + "'"), "", DataBaseEnum.Connectivity);
                        }
                    }
                    else
                    {
                        // On a first run channel_message is always copied, using 30000-row pages
                        // and the six-month UpdatedAt window.
                        AddMigratedataInfo<ChannelMessage>(migratedataInfoModel, await MigrateDateToMySql<ChannelMessage>(_sqlLiteConnectivityConnString, mySqlConnectivityConnString, orderBy: "ID asc", queryPageSize: 30000, insertPageSize: 3000, whereSql: "UpdatedAt>'" + _startTime + "'"), "", DataBaseEnum.Connectivity);
                    }
                }
                //迁移ConnectivityLog数据到MySql
                if (!string.IsNullOrEmpty(mySqlConnectivityLogConnString))
                {
                    // The source is the connectivity log SQLite file, and the target is the
                    // _connectivity_log MySQL database.
                    var sqlLiteConnectivityLogConnString = Core.Data.DBSqlLiteConfig.GetConnectivityLogSqlLiteConfig();
                    if (migrateDataConfig.State == (int)MigratedataState.Fail)
                    {
                        //重试执行
                        // On retry, every ConnectivityLog failure entry is examined. Each is re-run
                        // if it names channel_log or audit_log.
                        foreach (var connectivityLogTableError in migratedataInfoModel.DataTableInfo.Where(p => p.DataBase == DataBaseEnum.ConnectivityLog).ToList())
                        {
                            // Each entry is matched by name on its own, so two separate failures
                            // for channel_log and audit_log each get one re-run.
                            if (connectivityLogTableError.DataTableName == "channel_log")
                            {
                                migratedataInfoModel.DataTableInfo.Remove(connectivityLogTableError);
                                //expanded:channel_log at 8-12
                                AddMigratedataInfo<ChannelLog>(migratedataInfoModel, await MigrateDateToMySql<ChannelLog>(sqlLiteConnectivityLogConnString, mySqlConnectivityLogConnString, orderBy: "ID asc", queryPageSize: 50000, insertPageSize: 5000, whereSql: "StartTime>'" + _startTime + "'"), dataBase: DataBaseEnum.ConnectivityLog);
                            }
                            if (connectivityLogTableError.DataTableName == "audit_log")
                            {
                                migratedataInfoModel.DataTableInfo.Remove(connectivityLogTableError);
                                //expanded:audit_log at 8-12
                                AddMigratedataInfo<AuditLog>(migratedataInfoModel, await MigrateDateToMySql<AuditLog>(sqlLiteConnectivityLogConnString, mySqlConnectivityLogConnString, orderBy: "ID asc", queryPageSize: 30000, insertPageSize: 3000, whereSql: "CreateTime>'" + _startTime + "'"), dataBase: DataBaseEnum.ConnectivityLog);
                            }
                        }
                    }
                    else
                    {
                        // On a first run both log tables are copied. channel_log uses 50000-row
                        // pages and filters on StartTime, and audit_log uses 30000-row pages and
                        // filters on CreateTime.
                        AddMigratedataInfo<ChannelLog>(migratedataInfoModel, await MigrateDateToMySql<ChannelLog>(sqlLiteConnectivityLogConnString, mySqlConnectivityLogConnString, orderBy: "ID asc", queryPageSize: 50000, insertPageSize: 5000, whereSql: "StartTime>'" + _startTime + "'"), dataBase: DataBaseEnum.ConnectivityLog);
                        //expanded:audit_log at 8-12
                        AddMigratedataInfo<AuditLog>(migratedataInfoModel, await MigrateDateToMySql<AuditLog>(sqlLiteConnectivityLogConnString, mySqlConnectivityLogConnString, orderBy: "ID asc", queryPageSize: 30000, insertPageSize: 3000, whereSql: "CreateTime>'" + _startTime + "'"), dataBase: DataBaseEnum.ConnectivityLog);
                    }
                }

                //判断表数据迁移是否OK
                await UpdateMigrateDataInfo(sqlConnModel, migrateDataConfig, migratedataInfoModel, mySqlFSConnString);

                //如果迁移OK，则重启Host
                if (migratedataInfoModel.IsOk)
                {
                    // The restart runs only if IsOk is still true after UpdateMigrateDataInfo,
                    // which can clear it when resetting channels fails. If that method throws,
                    // control goes to the catch and there is no restart.
                    await Task.Run(() =>
                    {
                        // The script path comes from the process's current working directory, so
                        // the directory the host was started in decides which script runs.
                        Process.Start(Environment.CurrentDirectory + "/script/netstart.cmd");
                    });
                }
            }
            catch (Exception ex)
            {
                //表示创建了数据迁移记录
                if (migrateDataConfig != null && sqliteDBVersion > 1)
                {
                    // A new connection is opened because the one used to read the record was
                    // disposed when its using block ended.
                    using (SQLiteConnection conn = new SQLiteConnection(connectConfigSqlLite))
                    {
                        //迁移失败，则更新
                        var migratedataInfoModel = new MigratedataInfoModel()
                        {
                            IsOk = false,
                            DataTableInfo = new List<DataTableInfoModel>()
                            {
                                 new DataTableInfoModel(){
                                      // This entry has no table name or database, so no retry
                                      // branch matches it. That agrees with Attempts being set to
                                      // 3 below.
                                      IsOk=false,
                                      Info="migrate data global error,"+JsonConvert.SerializeObject(ex)
                                 }
                            }
                        };
                        migrateDataConfig.State = (int)MigratedataState.Fail;
                        //全局异常时不再回滚了，赋值为3，即不会重试了
                        migrateDataConfig.Attempts = 3;
                        migrateDataConfig.UpdateTime = DateTime.UtcNow;
                        // Notes is overwritten, so the per-table entries from earlier runs are
                        // lost and only this global error remains.
                        migrateDataConfig.Notes = JsonConvert.SerializeObject(migratedataInfoModel);
                        // If this update throws, the exception leaves Execute; the finally block
                        // still runs.
                        await conn.UpdateAsync(migrateDataConfig);
                    }
                }
                //记录错误日志
                _log.Error("error occured during migratedata quartz job db pooling", ex);
                // The job swallows the error, so Quartz sees the tick as completed.
                return;
            }
            finally
            {
                // Every path inside the try reaches this block, including the early returns, so
                // the flag is always released for the next tick.
                lock (_lockObj)
                {
                    _isProcessing = false;
                }
            }
        }

        #endregion

        #region 更新迁移数据信息

        /// <summary>
        /// 更新迁移数据信息
        /// </summary>
        /// <param name="sqlConnModel"></param>
        /// <param name="migrateDataConfig"></param>
        /// <param name="migratedataInfoModel"></param>
        /// <param name="mySqlFSConnString"></param>
        /// <returns></returns>
        private async Task UpdateMigrateDataInfo(DataSourceRequesViewModel sqlConnModel, MigratedataConfig migrateDataConfig, MigratedataInfoModel migratedataInfoModel, string mySqlFSConnString)
        {
            // Runs after all copies. It resets the activated channels in MySQL, then records
            // success or failure on the migration record and, on success, adds a new database
            // configuration row.
            using (SQLiteConnection conn = new SQLiteConnection(connectConfigSqlLite))
            {
                // Opened explicitly because BeginTransaction below needs an open connection.
                conn.Open();

                //处理已激活Channels,复制到MySql数据库
                List<int> channelIds = new List<int>();
                var sql = "select *from dic_config where Key='ActivatedChannels' order by CreateTime desc limit 1;";
                // Only the newest ActivatedChannels entry by CreateTime is used; its Value holds a
                // JSON array of channel IDs.
                var activated = await conn.QueryFirstOrDefaultAsync<DicConfig>(sql);
                if (activated != null && !string.IsNullOrEmpty(activated.Value))
                {
                    // DeserializeObject can return null for a JSON null value, which is why the
                    // count check below also tests for null.
                    channelIds = JsonConvert.DeserializeObject<List<int>>(activated.Value);
                }
                _log.Info("migrate data cache activatedChannels is:" + JsonConvert.SerializeObject(channelIds));
                // With no activated channels, no MySQL connection is opened and the method goes
                // straight to updating the record.
                if (channelIds != null && channelIds.Count > 0)
                {
                    using (MySqlConnection mysqlConn = new MySqlConnection(mySqlFSConnString))
                    {
                        mysqlConn.Open();
                        using (MySqlTransaction tran = mysqlConn.BeginTransaction())
                        {
                            try
                            {
                                // The IDs are ints, so the joined text holds only digits and
                                // commas; for example, [3,7] gives "ID IN (3,7)". The count check
                                // above keeps the list from being empty.
                                var activatedChannels = await mysqlConn.QueryAsync<ChannelInstance>("SELECT *FROM channel WHERE ID IN (" + string.Join(",", channelIds) + ")");
                                if (activatedChannels != null && activatedChannels.Count() > 0)
                                {
                                    foreach (var c in activatedChannels)
                                    {
                                        // Every listed channel gets the same status inside one
                                        // transaction, so either all the copied channels are reset
                                        // or none of them are.
                                        c.Status = ChannelStatus.NotOperating; //更新为操作状态
                                        await mysqlConn.UpdateAsync<ChannelInstance>(c, tran);
                                    }
                                }
                                // The commit happens only after every update; one failed update
                                // rolls back all of them.
                                tran.Commit();
                            }
                            catch (Exception ex)
                            {
                                tran.Rollback();

                                //修改状态为迁移失败，注意：这里只更新channel状态，而非channel log记录状态
                                migratedataInfoModel.IsOk = false;
                                // The FSConnect "channel" entry matches the "channel" case in
                                // RetryMigrateFSDataToMySql. A retry therefore copies the channel
                                // table again, and this method then resets the channels once more.
                                migratedataInfoModel.DataTableInfo.Add(new DataTableInfoModel() { DataBase = DataBaseEnum.FSConnect, DataTableName = "channel", IsOk = false, Info = "message:" + ex.Message + ";error:" + JsonConvert.SerializeObject(ex) });
                                _log.Error("MigratedataQuartzJob=>UpdateMigrateDataInfo error:" + ex.Message, ex);
                            }
                        }
                    }
                }
                //修改迁移数据状态
                using (var tran = conn.BeginTransaction())
                {
                    // The record update, the new DatabaseConfig row and the removal of the cached
                    // ActivatedChannels share one SQLite transaction. Either all are stored or none is.
                    try
                    {
                        //判断是否迁移成功
                        if (migratedataInfoModel.IsOk)
                        {
                            //更新为完成
                            migrateDataConfig.State = (int)MigratedataState.Success;

                            // Every ActivatedChannels entry is deleted only with the success record,
                            // so a retry still finds the list and resets the re-copied channels.
                            sql = "delete from dic_config where Key='ActivatedChannels';";
                            // The delete is part of the transaction, so if the insert or the
                            // record update fails, the list survives the rollback.
                            await conn.ExecuteAsync(sql, transaction: tran);

                            //更新数据库配置
                            await conn.InsertAsync(new DatabaseConfig()
                            {
                                DbType = (int)sqlConnModel.DbType,
                                DataBaseName = sqlConnModel.DataBaseName,
                                Port = sqlConnModel.Port,
                                ServerName = sqlConnModel.ServerName,
                                UserName = sqlConnModel.UserName,
                                PassWord = sqlConnModel.PassWord,
                                CreateTime = DateTime.UtcNow,
                                CreateType = (int)DatabseConfigCreateTypeEnum.Host
                            }, tran);

                            // After this log the transaction still has to commit; a failure below
                            // rolls back the success state as well.
                            _log.Info($"The system has successfully switched from the SQLite database to the {sqlConnModel.DbType.ToString()} database,The application system will be restarted immediately and then automatically switch to the " + sqlConnModel.DbType.ToString() + " database.");
                        }
                        else
                        {
                            //更新为失败
                            migrateDataConfig.State = (int)MigratedataState.Fail;
                        }
                        //更新日期
                        migrateDataConfig.UpdateTime = DateTime.UtcNow;
                        // The whole model, including every failed table entry, is stored as JSON.
                        // Execute reads it back on the next retry.
                        migrateDataConfig.Notes = JsonConvert.SerializeObject(migratedataInfoModel);
                        // The record update uses the same transaction as the delete and the insert
                        // above.
                        await conn.UpdateAsync(migrateDataConfig, tran);

                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The rollback undoes the state change, the delete and the insert, so the
                        // record keeps the values it had before this method.
                        tran.Rollback();
                        _log.Error("error occured during migratedata quartz job db pooling", ex);
                        // The wrapped exception reaches the catch in Execute. That catch sets
                        // Attempts to 3, so the record is not retried.
                        throw new Exception("error occured during migratedata quartz job db pooling,error:" + JsonConvert.SerializeObject(ex));
                    }
                }
            }
        }

        #endregion

        #region 迁移FSDataToMySql

        /// <summary>
        /// 迁移FSDataToMySql
        /// </summary>
        /// <param name="mySqlFSConnString"></param>
        /// <param name="migratedataInfoModel"></param>
        /// <returns></returns>
        private async Task MigrateFSDataToMySql(string mySqlFSConnString, MigratedataInfoModel migratedataInfoModel)
        {
            //第一步：迁移SQLite中ChannelInstance数据到MySql
            AddMigratedataInfo<ChannelInstance>(migratedataInfoModel, await MigrateDateToMySql<ChannelInstance>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第二步：迁移SQLite中ChannelLog数据到MySql
            AddMigratedataInfo<ChannelLog>(migratedataInfoModel, await MigrateDateToMySql<ChannelLog>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第三步：迁移SQLite中ChannelMessage数据到MySql
            AddMigratedataInfo<ChannelMessage>(migratedataInfoModel, await MigrateDateToMySql<ChannelMessage>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第四步：迁移SQLite中ClinicalStudy数据到MySql
            AddMigratedataInfo<ClinicalStudy>(migratedataInfoModel, await MigrateDateToMySql<ClinicalStudy>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第五步：迁移SQLite中Subject数据到MySql
            AddMigratedataInfo<Subject>(migratedataInfoModel, await MigrateDateToMySql<Subject>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第六步：迁移SQLite中Device数据到MySql
            AddMigratedataInfo<Core.Data.Device>(migratedataInfoModel, await MigrateDateToMySql<Core.Data.Device>(sqlLiteFSConnString, mySqlFSConnString, "SigninTime asc", queryPageSize: 20000, insertPageSize: 2000));
            //第七步：迁移SQLite中Dictionary数据到MySql
            AddMigratedataInfo<Dictionary>(migratedataInfoModel, await MigrateDateToMySql<Dictionary>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第八步：迁移SQLite中DictionaryItem数据到MySql
            AddMigratedataInfo<DictionaryItem>(migratedataInfoModel, await MigrateDateToMySql<DictionaryItem>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第九步：迁移SQLite中Entity数据到MySql
            AddMigratedataInfo<Exam>(migratedataInfoModel, await MigrateDateToMySql<Exam>(sqlLiteFSConnString, mySqlFSConnString, "Timestamp asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十步：迁移SQLite中InBoundSetting数据到MySql
            AddMigratedataInfo<InBoundSetting>(migratedataInfoModel, await MigrateDateToMySql<InBoundSetting>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十一步：迁移SQLite中MessageTemplate数据到MySql
            AddMigratedataInfo<MessageTemplate>(migratedataInfoModel, await MigrateDateToMySql<MessageTemplate>(sqlLiteFSConnString, mySqlFSConnString, "CreatedAt asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十二步：迁移SQLite中OutBoundSetting数据到MySql
            AddMigratedataInfo<OutBoundSetting>(migratedataInfoModel, await MigrateDateToMySql<OutBoundSetting>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十三步：迁移SQLite中Patient数据到MySql
            AddMigratedataInfo<Patient>(migratedataInfoModel, await MigrateDateToMySql<Patient>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十四步：迁移SQLite中Report
            AddMigratedataInfo<Report>(migratedataInfoModel, await MigrateDateToMySql<Report>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十五步：迁移SQLite中Role数据到MySql
            AddMigratedataInfo<Role>(migratedataInfoModel, await MigrateDateToMySql<Role>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十六步：迁移SQLite中SendMessages数据到MySql
            AddMigratedataInfo<SendMessages>(migratedataInfoModel, await MigrateDateToMySql<SendMessages>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十七步：迁移SQLite中User数据到MySql
            AddMigratedataInfo<User>(migratedataInfoModel, await MigrateDateToMySql<User>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十八步：迁移SQLite中WorkList数据到MySql
            AddMigratedataInfo<Worklist>(migratedataInfoModel, await MigrateDateToMySql<Worklist>(sqlLiteFSConnString, mySqlFSConnString, "ts asc", queryPageSize: 20000, insertPageSize: 2000));
            //第十九步：迁移SQLite中BaseEntity数据到MySql
            AddMigratedataInfo<Doctor>(migratedataInfoModel, await MigrateDateToMySql<Doctor>(sqlLiteFSConnString, mySqlFSConnString, "update_date asc", queryPageSize: 20000, insertPageSize: 2000, dataTableName: "gateway_velmetec_doctor"), "gateway_velmetec_doctor", DataBaseEnum.FSConnect);
            //第二十步：迁移SQLite中EmrMessage数据到MySql
            AddMigratedataInfo<EmrMessage>(migratedataInfoModel, await MigrateDateToMySql<EmrMessage>(sqlLiteFSConnString, mySqlFSConnString, "update_date asc", queryPageSize: 20000, insertPageSize: 2000, dataTableName: "gateway_velmetec_emr_message"), "gateway_velmetec_emr_message", DataBaseEnum.FSConnect);
            //第二十一步：迁移SQLite中EmrMessageAdditionalField数据到MySql
            AddMigratedataInfo<EmrMessageAdditionalField>(migratedataInfoModel, await MigrateDateToMySql<EmrMessageAdditionalField>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, dataTableName: "gateway_velmetec_emr_message_additional_fields"), "gateway_velmetec_emr_message_additional_fields", DataBaseEnum.FSConnect);
            //第二十二步：迁移SQLite中VelmetecResult数据到MySql
            AddMigratedataInfo<VelmetecResult>(migratedataInfoModel, await MigrateDateToMySql<VelmetecResult>(sqlLiteFSConnString, mySqlFSConnString, "update_date asc", queryPageSize: 20000, insertPageSize: 2000, dataTableName: "gateway_velmetec_velmetec_result"), "gateway_velmetec_velmetec_result", DataBaseEnum.FSConnect);
            //第二十三步：迁移SQLite中BaseEntity数据到MySql
            AddMigratedataInfo<Institution>(migratedataInfoModel, await MigrateDateToMySql<Institution>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000, dataTableName: "institutions"), "institutions", DataBaseEnum.FSConnect);
            //第二十四步：迁移SQLite中PPEExam数据到MySql
            AddMigratedataInfo<PPEExam>(migratedataInfoModel, await MigrateDateToMySql<PPEExam>(sqlLiteFSConnString, mySqlFSConnString, "ExamAt asc", queryPageSize: 20000, insertPageSize: 2000));
            //第二十五步：迁移SQLite中RealtimePPEKeyPayload数据到MySql
            AddMigratedataInfo<RealtimePPEKeyPayload>(migratedataInfoModel, await MigrateDateToMySql<RealtimePPEKeyPayload>(sqlLiteFSConnString, mySqlFSConnString, "CreatedOn asc", queryPageSize: 20000, insertPageSize: 2000));
            //第二十六步：迁移SQLite中ScoreMedicalIndexValue数据到MySql
            AddMigratedataInfo<ScoreMedicalIndexValue>(migratedataInfoModel, await MigrateDateToMySql<ScoreMedicalIndexValue>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
            //第二十七步：迁移SQLite中ScoreCalculation数据到MySql
            AddMigratedataInfo<ScoreCalculation>(migratedataInfoModel, await MigrateDateToMySql<ScoreCalculation>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
            //第二十八步：迁移SQLite中ScoreCalculationRecord数据到MySql
            AddMigratedataInfo<ScoreCalculationRecord>(migratedataInfoModel, await MigrateDateToMySql<ScoreCalculationRecord>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
            //第二十九步：迁移SQLite中InstitutionUser数据到MySql
            AddMigratedataInfo<InstitutionUser>(migratedataInfoModel, await MigrateDateToMySql<InstitutionUser>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
            //第三十步：迁移SQLite中LicDevice数据到MySql
            AddMigratedataInfo<LicDevice>(migratedataInfoModel, await MigrateDateToMySql<LicDevice>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
            //第三十一步：迁移SQLite中InstitutionDevice数据到MySql
            AddMigratedataInfo<InstitutionDevice>(migratedataInfoModel, await MigrateDateToMySql<InstitutionDevice>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
            //第三十二步：迁移SQLite中ReportScore数据到MySql
            AddMigratedataInfo<ReportScore>(migratedataInfoModel, await MigrateDateToMySql<ReportScore>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreatedAt asc"));
        }

        #endregion

        #region 重试迁移FSDataToMySql

        /// <summary>
        /// 重试迁移FSDataToMySql
        /// </summary>
        /// <param name="mySqlFSConnString"></param>
        /// <param name="migratedataInfoModel"></param>
        /// <returns></returns>
        private async Task RetryMigrateFSDataToMySql(string mySqlFSConnString, MigratedataInfoModel migratedataInfoModel)
        {
            // Taken as a separate list because the loop removes entries from DataTableInfo while
            // going through them; changing a List during foreach over it would throw.
            var fsMigrateTableInfos = migratedataInfoModel.DataTableInfo.Where(p => p.DataBase == DataBaseEnum.FSConnect).ToList();
            if (fsMigrateTableInfos != null && fsMigrateTableInfos.Count > 0)
            {
                // Each entry is removed before its table is copied. A table that succeeds
                // therefore leaves no entry, and one that fails gets a fresh entry from
                // AddMigratedataInfo.
                foreach (var item in fsMigrateTableInfos)
                {
                    //移除表状态
                    migratedataInfoModel.DataTableInfo.Remove(item);
                    // The cases must match the names stored in DataTableInfo: the first attribute
                    // argument of the entity type, an explicit name such as institutions, or
                    // "channel" from UpdateMigrateDataInfo.
                    switch (item.DataTableName)
                    {
                        case "channel":
                            //第一步：迁移SQLite中ChannelInstance数据到MySql
                            AddMigratedataInfo<ChannelInstance>(migratedataInfoModel, await MigrateDateToMySql<ChannelInstance>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "channel_log":
                            //第二步：迁移SQLite中ChannelLog数据到MySql
                            AddMigratedataInfo<ChannelLog>(migratedataInfoModel, await MigrateDateToMySql<ChannelLog>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "channel_message":
                            //第三步：迁移SQLite中ChannelMessage数据到MySql
                            AddMigratedataInfo<ChannelMessage>(migratedataInfoModel, await MigrateDateToMySql<ChannelMessage>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "clinicalstudy":
                            //第四步：迁移SQLite中ClinicalStudy数据到MySql
                            AddMigratedataInfo<ClinicalStudy>(migratedataInfoModel, await MigrateDateToMySql<ClinicalStudy>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "subject":
                            //第五步：迁移SQLite中Subject数据到MySql
                            AddMigratedataInfo<Subject>(migratedataInfoModel, await MigrateDateToMySql<Subject>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "fsconnect_device":
                            //第六步：迁移SQLite中Device数据到MySql
                            AddMigratedataInfo<Core.Data.Device>(migratedataInfoModel, await MigrateDateToMySql<Core.Data.Device>(sqlLiteFSConnString, mySqlFSConnString, "SigninTime asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "fsconnect_dictionary":
                            //第七步：迁移SQLite中Dictionary数据到MySql
                            AddMigratedataInfo<Dictionary>(migratedataInfoModel, await MigrateDateToMySql<Dictionary>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "fsconnect_dictionary_item":
                            //第八步：迁移SQLite中DictionaryItem数据到MySql
                            AddMigratedataInfo<DictionaryItem>(migratedataInfoModel, await MigrateDateToMySql<DictionaryItem>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "exam":
                            //第九步：迁移SQLite中Exam数据到MySql
                            AddMigratedataInfo<Exam>(migratedataInfoModel, await MigrateDateToMySql<Exam>(sqlLiteFSConnString, mySqlFSConnString, "Timestamp asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "inbound":
                            //第十步：迁移SQLite中InBoundSetting数据到MySql
                            AddMigratedataInfo<InBoundSetting>(migratedataInfoModel, await MigrateDateToMySql<InBoundSetting>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "message_template":
                            //第十一步：迁移SQLite中MessageTemplate数据到MySql
                            AddMigratedataInfo<MessageTemplate>(migratedataInfoModel, await MigrateDateToMySql<MessageTemplate>(sqlLiteFSConnString, mySqlFSConnString, "CreatedAt asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "outbound":
                            //第十二步：迁移SQLite中OutBoundSetting数据到MySql
                            AddMigratedataInfo<OutBoundSetting>(migratedataInfoModel, await MigrateDateToMySql<OutBoundSetting>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "fsconnect_patient":
                            //第十三步：迁移SQLite中Patient数据到MySql
                            AddMigratedataInfo<Patient>(migratedataInfoModel, await MigrateDateToMySql<Patient>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "fsconnect_report":
                            //第十四步：迁移SQLite中Report
                            AddMigratedataInfo<Report>(migratedataInfoModel, await MigrateDateToMySql<Report>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "role":
                            //第十五步：迁移SQLite中Role数据到MySql
                            AddMigratedataInfo<Role>(migratedataInfoModel, await MigrateDateToMySql<Role>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "sendMessage":
                            //第十六步：迁移SQLite中SendMessages数据到MySql
                            AddMigratedataInfo<SendMessages>(migratedataInfoModel, await MigrateDateToMySql<SendMessages>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "user":
                            //第十七步：迁移SQLite中User数据到MySql
                            AddMigratedataInfo<User>(migratedataInfoModel, await MigrateDateToMySql<User>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "fsconnect_worklist":
                            //第十八步：迁移SQLite中WorkList数据到MySql
                            AddMigratedataInfo<Worklist>(migratedataInfoModel, await MigrateDateToMySql<Worklist>(sqlLiteFSConnString, mySqlFSConnString, "ts asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "gateway_velmetec_doctor":
                            //第十九步：迁移SQLite中BaseEntity数据到MySql
                            AddMigratedataInfo<Doctor>(migratedataInfoModel, await MigrateDateToMySql<Doctor>(sqlLiteFSConnString, mySqlFSConnString, "update_date asc", queryPageSize: 20000, insertPageSize: 2000, dataTableName: "gateway_velmetec_doctor"), "gateway_velmetec_doctor", DataBaseEnum.FSConnect);
                            break;
                        case "gateway_velmetec_emr_message":
                            //第二十步：迁移SQLite中EmrMessage数据到MySql
                            AddMigratedataInfo<EmrMessage>(migratedataInfoModel, await MigrateDateToMySql<EmrMessage>(sqlLiteFSConnString, mySqlFSConnString, "update_date asc", queryPageSize: 20000, insertPageSize: 2000, dataTableName: "gateway_velmetec_emr_message"), "gateway_velmetec_emr_message", DataBaseEnum.FSConnect);
                            break;
                        case "gateway_velmetec_emr_message_additional_fields":
                            //第二十一步：迁移SQLite中EmrMessageAdditionalField数据到MySql
                            AddMigratedataInfo<EmrMessageAdditionalField>(migratedataInfoModel, await MigrateDateToMySql<EmrMessageAdditionalField>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, dataTableName: "gateway_velmetec_emr_message_additional_fields"), "gateway_velmetec_emr_message_additional_fields", DataBaseEnum.FSConnect);
                            break;
                        case "gateway_velmetec_velmetec_result":
                            //第二十二步：迁移SQLite中VelmetecResult数据到MySql
                            AddMigratedataInfo<VelmetecResult>(migratedataInfoModel, await MigrateDateToMySql<VelmetecResult>(sqlLiteFSConnString, mySqlFSConnString, "update_date asc", queryPageSize: 20000, insertPageSize: 2000, dataTableName: "gateway_velmetec_velmetec_result"), "gateway_velmetec_velmetec_result", DataBaseEnum.FSConnect);
                            break;
                        case "institutions":
                            //第二十三步：迁移SQLite中BaseEntity数据到MySql
                            AddMigratedataInfo<Institution>(migratedataInfoModel, await MigrateDateToMySql<Institution>(sqlLiteFSConnString, mySqlFSConnString, "ID asc", queryPageSize: 20000, insertPageSize: 2000, dataTableName: "institutions"), "institutions", DataBaseEnum.FSConnect);
                            break;
                        case "ppe_exam":
                            //第二十四步：迁移SQLite中PPEExam数据到MySql
                            AddMigratedataInfo<PPEExam>(migratedataInfoModel, await MigrateDateToMySql<PPEExam>(sqlLiteFSConnString, mySqlFSConnString, "ExamAt asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "realtime_ppe_key_payload":
                            //第二十五步：迁移SQLite中RealtimePPEKeyPayload数据到MySql
                            AddMigratedataInfo<RealtimePPEKeyPayload>(migratedataInfoModel, await MigrateDateToMySql<RealtimePPEKeyPayload>(sqlLiteFSConnString, mySqlFSConnString, "CreatedOn asc", queryPageSize: 20000, insertPageSize: 2000));
                            break;
                        case "score_medicalIndex_value":
                            //第二十六步：迁移SQLite中ScoreMedicalIndexValue数据到MySql
                            AddMigratedataInfo<ScoreMedicalIndexValue>(migratedataInfoModel, await MigrateDateToMySql<ScoreMedicalIndexValue>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
                            break;
                        case "score_calculation":
                            //第二十七步：迁移SQLite中ScoreCalculation数据到MySql
                            AddMigratedataInfo<ScoreCalculation>(migratedataInfoModel, await MigrateDateToMySql<ScoreCalculation>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
                            break;
                        case "score_calculation_record":
                            //第二十八步：迁移SQLite中ScoreCalculationRecord数据到MySql
                            AddMigratedataInfo<ScoreCalculationRecord>(migratedataInfoModel, await MigrateDateToMySql<ScoreCalculationRecord>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
                            break;
                        case "institution_user":
                            //第二十九步：迁移SQLite中InstitutionUser数据到MySql
                            AddMigratedataInfo<InstitutionUser>(migratedataInfoModel, await MigrateDateToMySql<InstitutionUser>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
                            break;
                        case "lic_device":
                            //第三十步：迁移SQLite中LicDevice数据到MySql
                            AddMigratedataInfo<LicDevice>(migratedataInfoModel, await MigrateDateToMySql<LicDevice>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
                            break;
                        case "institution_device":
                            //第三十一步：迁移SQLite中InstitutionDevice数据到MySql
                            AddMigratedataInfo<InstitutionDevice>(migratedataInfoModel, await MigrateDateToMySql<InstitutionDevice>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreateTime asc"));
                            break;
                        case "fsconnect_reportScore":
                            //第三十二步：迁移SQLite中ReportScore数据到MySql
                            AddMigratedataInfo<ReportScore>(migratedataInfoModel, await MigrateDateToMySql<ReportScore>(sqlLiteFSConnString, mySqlFSConnString, queryPageSize: 20000, insertPageSize: 2000, orderBy: "CreatedAt asc"));
                            break;
                        // A name with no case has already been removed above, so it is dropped
                        // from the model without a re-copy.
                        default:
                            break;
                    }
                }
            }
        }
        #endregion

        #region 转换表

        /// <summary>
        /// 增加迁移记录信息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="migratedataInfoModel"></param>
        /// <param name="migrateTableInfo"></param>
        /// <param name="dataTableName"></param>
        /// <param name="dataBase"></param>
        /// <returns></returns>
        private static bool AddMigratedataInfo<T>(MigratedataInfoModel migratedataInfoModel, KeyValue<bool, string> migrateTableInfo, string dataTableName = "", DataBaseEnum dataBase = DataBaseEnum.FSConnect)
        {
            // Returns true and changes nothing when the copy succeeded. On failure it marks the
            // whole model as failed and adds one entry that names the table and carries the error
            // text.
            var isok = true;
            if (!migrateTableInfo.Key)
            {
                isok = false;
                if (string.IsNullOrEmpty(dataTableName))
                {
                    // The table name comes from the first custom attribute's first constructor
                    // argument, the same lookup MigrateDateToMySql uses. This keeps the recorded
                    // name equal to the copied table.
                    Type entityType = typeof(T);
                    if (entityType.CustomAttributes != null && entityType.CustomAttributes.Count() > 0)
                    {
                        var t = entityType.CustomAttributes.FirstOrDefault();
                        if (t != null)
                        {
                            dataTableName = t.ConstructorArguments[0].Value.ToString();
                        }
                    }
                }
                migratedataInfoModel.IsOk = false;
                // DataBase tells Execute and RetryMigrateFSDataToMySql which retry branch should
                // pick this entry up.
                migratedataInfoModel.DataTableInfo.Add(new DataTableInfoModel() { IsOk = false, DataBase = dataBase, DataTableName = dataTableName, Info = migrateTableInfo.Value });
            }
            return isok;
        }


        /// <summary>
        /// 每个表执行迁移，从Sqlite到MySQL
        /// </summary>
        /// <typeparam name="T">范型</typeparam>
        /// <param name="sqlLiteConnString">sqllite连接符</param>
        /// <param name="mySqlConnString">MySQL连接符</param>
        /// <param name="orderBy">先根据什么排序</param>
        /// <param name="queryPageSize">查询数据记录页大小</param>
        /// <param name="insertPageSize">插入数据记录页大小</param>
        /// <param name="dataTableName">如果为空,则自动检查数据表枚举上的标签配置</param>
        /// <param name='whereSql'>where条件</param>
        /// <returns></returns>
        private async Task<KeyValue<bool, string>> MigrateDateToMySql<T>(string sqlLiteConnString, string mySqlConnString, string orderBy = "", int queryPageSize = 20000, int insertPageSize = 2000, string dataTableName = "", string whereSql = "")
        {
            // Replaces one MySQL table with rows from the SQLite table of the same name. It
            // returns Key true on success, or Key false with the error text; it does not throw.
            Type entityType = typeof(T);
            StringBuilder sb = new StringBuilder();
            try
            {
                // pageSize is both the LIMIT and the step between OFFSET values of the SQLite
                // reads.
                var pageSize = queryPageSize;
                if (string.IsNullOrEmpty(dataTableName))
                {
                    if (entityType.CustomAttributes != null && entityType.CustomAttributes.Count() > 0)
                    {
                        var t = entityType.CustomAttributes.FirstOrDefault();
                        if (t != null)
                        {
                            // Reached only when the caller gave no name; an explicit dataTableName
                            // skips the attribute lookup.
                            dataTableName = t.ConstructorArguments[0].Value.ToString();
                        }
                    }
                }
                //先删除MySql数据表中的数据
                using (MySqlConnection mysqlConn = new MySqlConnection(mySqlConnString))
                {
                    mysqlConn.Open();
                    // Truncating first means a re-copy replaces the table's rows instead of adding
                    // duplicates. Foreign key checks are off because MySQL refuses to TRUNCATE a
                    // table referenced by a foreign key while they are on.
                    var truncateSql = "SET FOREIGN_KEY_CHECKS=0;" + "TRUNCATE " + dataTableName + ";" + "SET FOREIGN_KEY_CHECKS=1;";
                    await mysqlConn.ExecuteAsync(truncateSql);
                }
                var selectSql = "select  * ";
                var countSelectSql = "select count(1) ";
                var fromSql = "from " + dataTableName;
                if (!string.IsNullOrEmpty(whereSql))
                {
                    // whereSql is joined as raw SQL text, so callers pass a complete condition,
                    // such as the quoted time filter built in Execute.
                    fromSql = fromSql + " where " + whereSql;
                }
                if (!string.IsNullOrEmpty(orderBy))
                {
                    // The count query shares fromSql, so it carries the same filter as the page
                    // queries; without an orderBy there is no order by clause.
                    fromSql = fromSql + " order by " + orderBy;
                }
                using (SQLiteConnection conn = new SQLiteConnection(sqlLiteConnString))
                {
                    conn.Open();
                    //获取总条数
                    var total = Convert.ToInt32(conn.ExecuteScalar(countSelectSql + fromSql));
                    // total counts the rows that match the filter, not all rows in the table.
                    _log.Info(string.Format("table name:{0} migratedata data begin,count:{1}", dataTableName, total));
                    // With zero rows the MySQL table stays truncated and the method still reports
                    // success.
                    if (total > 0)
                    {
                        //插入前更新数据
                        //更新主键ID列记录为标识ID列记录
                        string insertSql = string.Empty;
                        //特殊处理dictionaryitem
                        if (dataTableName == "fsconnect_dictionary_item")
                        {
                            // Key is wrapped in backticks because KEY is a reserved word in MySQL.
                            insertSql = "INSERT INTO fsconnect_dictionary_item(ID,ExternalID,DictionaryID,`Key`,ValueType,Value,DisplayValue,Ts) VALUES(@ID,@ExternalID, @DictionaryID, @Key, @ValueType, @Value, @DisplayValue, @Ts)";
                        }
                        else
                        {
                            // The statement is built once for T and the table name, then reused
                            // for every row on every page.
                            insertSql = ConvertToSqlHelp.ModelConvertToSql<T>(dataTableName, false);
                        }
                        // Example: 45000 rows with pageSize 20000 gives Ceiling(2.25) = 3 pages,
                        // at offsets 0, 20000 and 40000; the last page returns 5000 rows.
                        var totalPageCount = Convert.ToInt32(Math.Ceiling(((decimal)total / pageSize)));
                        for (var j = 0; j < totalPageCount; j++)
                        {
                            //设置每页取多少条
                            var _selectSql = selectSql + fromSql + string.Format(" limit {0} offset {1}", pageSize, j * pageSize);
                            // Maps the rows to instances of the entity type given at runtime,
                            // which become the parameter objects for the insert.
                            var data = await conn.QueryAsync(entityType, _selectSql);
                            //把查询的数据放到队列中
                            ConcurrentQueue<object> queue = new ConcurrentQueue<object>(data);
                            //插入数据
                            using (MySqlConnection mysqlConn = new MySqlConnection(mySqlConnString))
                            {
                                // Each page gets its own connection and transaction, so a failure
                                // rolls back only the current page.
                                mysqlConn.Open();
                                using (MySqlTransaction tran = mysqlConn.BeginTransaction())
                                {
                                    try
                                    {
                                        int numThread = 1; //插入数据的线程数
                                        // One worker drains the queue: the page's single connection
                                        // and transaction take one command at a time. The page
                                        // commits only after the worker has finished.
                                        await Task.WhenAll(Enumerable.Range(0, numThread).Select(async i =>
                                        {
                                            while (true)
                                            {
                                                // TryDequeue returns false once the queue is empty,
                                                // which ends the worker.
                                                if (!queue.TryDequeue(out object item))
                                                {
                                                    break;
                                                }
                                                // One INSERT per row, with the row's properties
                                                // bound to the statement's parameters.
                                                await mysqlConn.ExecuteAsync(insertSql, item, tran);
                                            }
                                        }));

                                        // Pages already committed stay in MySQL when a later page
                                        // fails; a retry truncates the table and copies it again.
                                        tran.Commit();
                                    }
                                    catch (Exception ex)
                                    {
                                        _log.Error("MigrateDateToMySql batch submit to mysql error=>TableName:" + dataTableName, ex);
                                        tran.Rollback();
                                        // Returning here skips the remaining pages, so the table
                                        // is left partly copied and reported as failed.
                                        return new KeyValue<bool, string>()
                                        {
                                            Key = false,
                                            Value = "MigrateDateToMySql batch submit to mysql error=>TableName:" + dataTableName + ",error message:" + ex.Message + ",error detail info:" + JsonConvert.SerializeObject(ex)
                                        };
                                    }
                                }
                            }
                        }
                        _log.Info(string.Format("table name:{0} migratedata data end,count:{1}", dataTableName, total));
                    }
                }
                // Reached after every page has committed, or at once when no rows matched.
                return new KeyValue<bool, string>() { Key = true };
            }
            catch (Exception ex)
            {
                // Catches failures outside the page inserts, such as the truncate, the count query
                // or the attribute lookup. It reports them in the same Key false form.
                _log.Error("migrate data name:" + entityType.Name + " is error,error message:" + ex.Message, ex);
                sb.Append("migrate data name:" + entityType.Name + " is error,error message:" + ex.Message + ",error detail info:" + JsonConvert.SerializeObject(ex));
                return new KeyValue<bool, string>() { Key = false, Value = sb.ToString() };
            }
        }

        #endregion
    }
}
