/*
 * Works out which database backs the application and builds connection strings for it.
 * GetDatabaseInfo reads the newest database_config row from the local SQLite config database
 * through FSCache with a three-minute expiry. If that yields no MySQL answer, it falls back to a
 * MySQL server named in the server config. GetFSDataBaseConnStr and GetLogConnString turn that
 * answer into SQLite or MySQL connection strings; the log string targets a database with a
 * _connectivity_log suffix. GetDatabaseInfoByMigrateData separately picks the oldest pending
 * migration entry for one database type. Every public method swallows exceptions and returns the
 * result built so far.
 */
using Dapper;
using System;
using System.Data.SQLite;

namespace Telvevan.Core.Data.Sqlite
{
    public class DatabaseConfigExtensions
    {
        /// <summary>
        /// 获取当前正在使用的数据库连接信息
        /// </summary>
        /// <returns></returns>
        public static KeyValue<DbType, DatabaseConfig> GetDatabaseInfo()
        {
            // Default answer is SQLite with no Value; it is what OrServerDatabase receives if the
            // cache call throws.
            KeyValue<DbType, DatabaseConfig> result = new KeyValue<DbType, DatabaseConfig>
            {
                Key = DbType.SQLite,
            };
            try
            {
                result = FSCache.GetOrAdd(nameof(GetDatabaseInfo), () =>
                    {
                        KeyValue<DbType, DatabaseConfig> r = new KeyValue<DbType, DatabaseConfig>()
                        {
                            Key = DbType.SQLite
                        };
                        using (var sqlite = new SQLiteConnection(DBSqlLiteConfig.GetConnectConfigSqlLiteConfig()))
                        {
                            // A user_version of 0 means the config schema has not been created, so
                            // database_config is not queried.
                            if (sqlite.ExecuteScalar<int>("PRAGMA user_version;") > 0)
                            {
                                // Only the newest row by CreateTime counts; an older MySQL row is
                                // ignored when a newer row names another type.
                                var info = sqlite.QueryFirstOrDefault<DatabaseConfig>("select  *from  database_config order by CreateTime desc");
                                if (info != null && info.ID > 0)
                                {
                                    // Any other DbType leaves the SQLite default with a null
                                    // Value.
                                    if (info.DbType == (int)DbType.Mysql)//使用的 mysql 云服务
                                    {
                                        r.Key = DbType.Mysql;
                                        // The password is stored AES-encrypted and decrypted here,
                                        // so callers receive it already decrypted.
                                        info.PassWord = AESExtension.AESDecrypt(info.PassWord);
                                        r.Value = info;
                                    }
                                }
                            }
                            return r;
                        }
                    },
                    null,
                 new DateTime?(DateTime.Now.AddMinutes(3)), false);
                // OrServerDatabase runs on every call, after the cache lookup, so it can replace a
                // SQLite answer with the server's MySQL settings.
                return OrServerDatabase(result);
            }
            catch (Exception)
            {
                return OrServerDatabase(result);
            }
        }

        /// <summary>
        /// Without a MySQL row in connect_config (it cannot be read where SQLite has no encryption,
        /// as on Linux), a server whose Server.Db.Type names MySql keeps every store on its own
        /// database: the same server, user and database name.
        /// </summary>
        private static KeyValue<DbType, DatabaseConfig> OrServerDatabase(KeyValue<DbType, DatabaseConfig> result)
        {
            try
            {
                var config = DBSqlLiteConfig.GetDBDir().Key;
                // Only applies when the answer is not already MySQL, so a MySQL database_config
                // row takes precedence over the server config.
                if (result.Key != DbType.Mysql && config.GetEnumValue<DbType>("Server.Db.Type") == DbType.Mysql)
                {
                    // The configured connection string is parsed to fill server, port, user,
                    // password and database; a missing or malformed string throws, is swallowed,
                    // and leaves result unchanged.
                    var builder = new global::MySql.Data.MySqlClient.MySqlConnectionStringBuilder(config.GetStringValue("Server.Db.ConnectionString"));
                    return new KeyValue<DbType, DatabaseConfig> { Key = DbType.Mysql, Value = new DatabaseConfig { ServerName = builder.Server, Port = (int)builder.Port, UserName = builder.UserID, PassWord = builder.Password, DataBaseName = builder.Database } };
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        public static KeyValue<DbType, string> GetFSDataBaseConnStr()
        {
            // Key starts at the enum's default with no Value, which is what is returned if
            // GetDatabaseInfo throws.
            KeyValue<DbType, string> result = new KeyValue<DbType, string>
            {
                Key = default(DbType)
            };
            try
            {
                var r = GetDatabaseInfo();
                if (r.Key == DbType.SQLite)//使用本地数据库
                {
                    result.Key = DbType.SQLite;
                    // The SQLite connection string is cached under its own key, also passed a
                    // three-minute expiry.
                    string conn = FSCache.GetOrAdd("GetFSSqlLiteConfig", () => DBSqlLiteConfig.GetFSConnectSqlLiteConfig(), null, new DateTime?(DateTime.Now.AddMinutes(3)), false);
                    result.Value = conn;
                }
                else if (r.Key == DbType.Mysql)
                {
                    result.Key = DbType.Mysql;
                    DatabaseConfig info = r.Value;
                    // Example: ServerName db1, Port 3306, DataBaseName app yields
                    // server=db1;...;Database=app;Port=3306, pooled up to 4000 connections with a
                    // 120-second connect timeout.
                    string mysqlCon = $"server={info.ServerName};User Id={info.UserName};password={info.PassWord};Database={info.DataBaseName};Port={info.Port};charset=utf8mb4;Pooling=True;Min Pool Size=0;Connect Timeout=120;Max Pool Size=4000;SslMode=Preferred;";
                    result.Value = mysqlCon;
                }
                return result;
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// 大数据连接字符串
        /// </summary>
        /// <returns></returns>
        public static KeyValue<DbType, string> GetLogConnString()
        {
            KeyValue<DbType, string> result = new KeyValue<DbType, string>();
            try
            {
                var r = GetDatabaseInfo();
                result.Key = r.Key;
                if (r.Key == DbType.SQLite)
                {
                    result.Value = DBSqlLiteConfig.GetConnectivityLogSqlLiteConfig();
                }
                else if (r.Key == DbType.Mysql)
                {
                    // A MySQL answer without a server name leaves Value null while Key still says
                    // MySQL, so callers must check Value.
                    if (r.Value != null && !string.IsNullOrEmpty(r.Value.ServerName))
                    {
                        // Same server and credentials but a sibling database: DataBaseName app
                        // becomes app_connectivity_log, with a 300-second connect timeout instead
                        // of 120.
                        string mysqlCon = $"server={r.Value.ServerName};User Id={r.Value.UserName};password={r.Value.PassWord};Database={r.Value.DataBaseName}_connectivity_log;Port={r.Value.Port};charset=utf8mb4;Pooling=True;Min Pool Size=0;Max Pool Size=4000;Connect Timeout=300;SslMode=Preferred;";
                        result.Value = mysqlCon;
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return result;
            }
        }

        public static KeyValue<DbType, DatabaseConfig> GetDatabaseInfoByMigrateData(DbType dbType)
        {
            KeyValue<DbType, DatabaseConfig> result = new KeyValue<DbType, DatabaseConfig>
            {
                Key = DbType.SQLite,
            };
            try
            {
                using (var sqlite = new SQLiteConnection(DBSqlLiteConfig.GetConnectConfigSqlLiteConfig()))
                {
                    // migratedata_config is read only when user_version is at least 2.
                    if (sqlite.ExecuteScalar<int>("PRAGMA user_version;") > 1)
                    {
                        // Eligible entries are waiting, paused, or failed with fewer than three
                        // attempts, oldest by CreateTime first; an Error entry with Attempts 3 is
                        // skipped.
                        var info = sqlite.QueryFirstOrDefault<MigratedataConfig>($"select *from migratedata_config where DbType={(int)dbType} and (State={(int)MigratedataState.Waitting} or State={(int)MigratedataState.Pause} or (State={(int)MigratedataState.Error} and Attempts<3)) order by CreateTime asc limit 1 offset 0");
                        if (info != null && info.ID > 0 && !string.IsNullOrEmpty(info.DatabaseConfig))
                        {
                            // The entry holds its target as JSON; the DbType inside it, not the
                            // dbType argument, sets the result's Key.
                            DatabaseConfig r = Newtonsoft.Json.JsonConvert.DeserializeObject<DatabaseConfig>(info.DatabaseConfig);
                            r.PassWord = AESExtension.AESDecrypt(r.PassWord); 
                            result.Key = (DbType)r.DbType;
                            result.Value = r;
                        }
                    }
                    return result;
                }
            }
            catch (Exception)
            {
                return result;
            }
        }
    }
}
