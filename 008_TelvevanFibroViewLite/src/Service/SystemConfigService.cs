/*
 * Stores and clears the wizard's data-source settings in the local SQLite configuration database.
 * InitDataSource either queues the request as a migration row, or creates the MySQL databases and
 * records them in database_config; in that second case it then imports a license when one is
 * given. ResetInit and ResetMigrateData delete rows through ClearConfig. After each successful
 * change the cached GetDatabaseInfo entry is dropped and an audit log is written; any exception is
 * logged and returned as a false KeyValue holding its message. Every operation opens its own
 * connection through OpenConfigDb.
 */
using System;
using System.Data.SQLite;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Licensing;
using Telvevan.FibroViewLite.ViewModels;
using DbType = Telvevan.Core.Data.DbType;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Keeps the wizard's choices in connect_config.sqlite, where DatabaseConfigExtensions reads
    /// them: a database_config row switches the server to a MySQL database, a migratedata_config row
    /// asks MigratedataQuartzJob to copy the SQLite data there first. Passwords are stored
    /// AES-encrypted as those readers expect.
    /// </summary>
    public class SystemConfigService : ISystemConfigService
    {
        /// <summary>
        /// The migration rows are read only from this schema version on (PRAGMA user_version).
        /// </summary>
        private const int ConfigDbVersion = 2;

        private readonly IUserManagerService _userManagerService;
        private readonly Business.Service.IInstitutionBIService _institutionBIService;
        private readonly ILogger _log;

        public SystemConfigService(IUserManagerService userManagerService, Business.Service.IInstitutionBIService institutionBIService, ILogger log)
        {
            _userManagerService = userManagerService;
            _institutionBIService = institutionBIService;
            _log = log;
        }

        public Task CreateAuditLog(AuditLog auditLog)
        {
            return _userManagerService.CreateAuditLog(auditLog);
        }

        /// <summary>
        /// SQLite needs no test and always gives true. Any other DbType is tried as MySQL against
        /// the server alone, with no database named, so a database not created yet does not fail
        /// it; a failed connect is logged and gives false.
        /// </summary>
        public async Task<bool> TestDataSource(DataSourceRequesViewModel model)
        {
            if (model.DbType == DbType.SQLite)
            {
                return true;
            }
            try
            {
                using (var conn = new MySqlConnection(ServerConnectionString(model, null)))
                {
                    await conn.OpenAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("SystemConfigService=>TestDataSource", ex);
                return false;
            }
        }

        public async Task<KeyValue<bool, string>> InitDataSource(DataSourceRequesViewModel model, AuditLog auditLog, LicenseValidationResult licResult)
        {
            try
            {
                // Encrypted once for both branches; the connection strings built below still use
                // the plain model.PassWord.
                var encrypted = model.PassWord.AESEncrypt();
                using (var conn = OpenConfigDb())
                {
                    if (model.IsMigrateData)
                    {
                        // The JSON round trip copies the request, so the encrypted password goes
                        // on the copy and the caller's model keeps its plain one.
                        var config = JsonConvert.DeserializeObject<DataSourceRequesViewModel>(JsonConvert.SerializeObject(model));
                        config.PassWord = encrypted;
                        // This branch only queues the request: no database is created, no
                        // database_config row is written and no license is imported.
                        await conn.InsertAsync(new MigratedataConfig
                        {
                            DbType = (int)model.DbType,
                            DatabaseConfig = JsonConvert.SerializeObject(config),
                            DatabaseName = model.DataBaseName,
                            State = (int)MigratedataState.NotStarted,
                            CreateTime = DateTime.UtcNow
                        });
                        auditLog.Operate = "初始化数据源,等待迁移数据到" + model.DataBaseName;
                    }
                    else
                    {
                        // For SQLite no row is written; the cache entry is still dropped and the
                        // license still imported.
                        if (model.DbType != DbType.SQLite)
                        {
                            using (var server = new MySqlConnection(ServerConnectionString(model, null)))
                            {
                                // One name gives three databases, for example Clinic,
                                // Clinic_connectivity and Clinic_connectivity_log; IF NOT EXISTS
                                // lets a repeated run succeed against databases that already
                                // exist.
                                foreach (var name in new[] { model.DataBaseName, model.DataBaseName + "_connectivity", model.DataBaseName + "_connectivity_log" })
                                {
                                    // Backticks are doubled so the name stays one quoted
                                    // identifier: a`b becomes `a``b`. Dapper opens the closed
                                    // connection for each command and closes it again.
                                    await server.ExecuteAsync($"CREATE DATABASE IF NOT EXISTS `{name.Replace("`", "``")}` CHARACTER SET utf8mb4;");
                                }
                            }
                            // Inserted only after all three databases exist, so a failed CREATE
                            // leaves no row behind.
                            await conn.InsertAsync(new DatabaseConfig
                            {
                                DbType = (int)model.DbType,
                                ServerName = model.ServerName,
                                Port = model.Port,
                                DataBaseName = model.DataBaseName,
                                UserName = model.UserName,
                                PassWord = encrypted,
                                CreateType = (int)DatabseConfigCreateTypeEnum.Init,
                                CreateTime = DateTime.UtcNow
                            });
                        }
                        FSCache.Remove(nameof(Core.Data.Sqlite.DatabaseConfigExtensions.GetDatabaseInfo));
                        if (licResult != null)
                        {
                            // The license import gets a connection string that names the new
                            // database, with the plain password.
                            var connectInfo = new KeyValue<DbType, string> { Key = model.DbType, Value = ServerConnectionString(model, model.DataBaseName) };
                            await _institutionBIService.ImportLicense(licResult, true, connectInfo);
                        }
                        auditLog.Operate = "初始化数据源" + model.DataBaseName;
                    }
                }
                // Reached only on success; when anything throws, no audit log is written.
                auditLog.Place = "初始化安装向导功能-初始化数据源";
                auditLog.Result = "成功";
                await CreateAuditLog(auditLog);
                return new KeyValue<bool, string> { Key = true, Value = string.Empty };
            }
            catch (Exception ex)
            {
                _log.Error("SystemConfigService=>InitDataSource", ex);
                return new KeyValue<bool, string> { Key = false, Value = ex.Message };
            }
        }

        public Task<bool> IsMigrateData()
        {
            return _userManagerService.IsMigrateData();
        }

        /// <summary>
        /// Key is true when the connection has failed, and Value carries a message only then.
        /// </summary>
        public async Task<KeyValue<bool, string>> GetMySqlConnIsFail()
        {
            var isFail = await _userManagerService.GetMySqlConnIsFail();
            return new KeyValue<bool, string> { Key = isFail, Value = isFail ? "MySql数据库连接失败" : string.Empty };
        }

        public async Task<KeyValue<bool, string>> ResetInit(AuditLog auditLog)
        {
            return await ClearConfig(auditLog, "重置初始化", "delete from database_config;");
        }

        public async Task<KeyValue<bool, string>> ResetMigrateData(AuditLog auditLog)
        {
            return await ClearConfig(auditLog, "重置数据迁移", "delete from migratedata_config;", "delete from database_config;");
        }

        /// <summary>
        /// Statements run in the given order on one connection with no transaction, so if one
        /// throws, the earlier deletes stay done and Key false is returned; ResetMigrateData thus
        /// empties migratedata_config before database_config. The cache entry and audit log are
        /// handled only after all statements succeed.
        /// </summary>
        private async Task<KeyValue<bool, string>> ClearConfig(AuditLog auditLog, string operate, params string[] statements)
        {
            try
            {
                using (var conn = OpenConfigDb())
                {
                    foreach (var sql in statements)
                    {
                        await conn.ExecuteAsync(sql);
                    }
                }
                FSCache.Remove(nameof(Core.Data.Sqlite.DatabaseConfigExtensions.GetDatabaseInfo));
                auditLog.Place = "初始化安装向导功能";
                auditLog.Operate = operate;
                auditLog.Result = "成功";
                await CreateAuditLog(auditLog);
                return new KeyValue<bool, string> { Key = true, Value = string.Empty };
            }
            catch (Exception ex)
            {
                _log.Error("SystemConfigService=>" + operate, ex);
                return new KeyValue<bool, string> { Key = false, Value = ex.Message };
            }
        }

        /// <summary>
        /// connect_config.sqlite with its two tables, created on first use.
        /// </summary>
        private static SQLiteConnection OpenConfigDb()
        {
            // The returned connection is open and owned by the caller, which must dispose it;
            // every caller here uses using.
            var conn = new SQLiteConnection(DBSqlLiteConfig.GetConnectConfigSqlLiteConfig());
            conn.Open();
            // Both tables are created in one multi-statement call; a table that already exists
            // keeps its columns.
            conn.Execute(@"CREATE TABLE IF NOT EXISTS database_config (ID INTEGER PRIMARY KEY AUTOINCREMENT, DbType INT, ServerName TEXT, Port INT,
                           DataBaseName TEXT, UserName TEXT, PassWord TEXT, CreateType INT, CreateTime DATETIME);
                           CREATE TABLE IF NOT EXISTS migratedata_config (ID INTEGER PRIMARY KEY AUTOINCREMENT, DbType INT, DatabaseConfig TEXT,
                           DatabaseName TEXT, State INT, Attempts INT, Notes TEXT, UpdateTime DATETIME, CreateTime DATETIME);");
            // user_version is only raised: a file at 0 or 1 becomes 2, and one already at 3 stays
            // at 3.
            if (conn.ExecuteScalar<int>("PRAGMA user_version;") < ConfigDbVersion)
            {
                conn.Execute($"PRAGMA user_version = {ConfigDbVersion};");
            }
            return conn;
        }

        private static string ServerConnectionString(DataSourceRequesViewModel model, string database)
        {
            var builder = new MySqlConnectionStringBuilder
            {
                Server = model.ServerName,
                Port = (uint)model.Port,
                UserID = model.UserName,
                Password = model.PassWord,
                CharacterSet = "utf8mb4",
                SslMode = MySqlSslMode.None
            };
            // A null or empty name leaves Database unset, giving the server-level connection used
            // for the test and for CREATE DATABASE.
            if (!string.IsNullOrEmpty(database))
            {
                builder.Database = database;
            }
            return builder.ConnectionString;
        }
    }
}
