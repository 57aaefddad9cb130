/*
 * Builds SQLite connection strings for the server: one for connect_config.sqlite in the conf
 * folder, and others for files in the workspace db folder named by config.json. The conf-folder
 * string is stored in FSCache under a fixed key with an expiry time 30 minutes after the call. The
 * parsed config and its db folder are stored the same way under their own key.
 */
using System;
using System.Configuration;
using System.IO;

namespace Telvevan.Core.Data
{
    public static class DBSqlLiteConfig
    {
        // The server's conf folder (config.json, connect_config.sqlite): appSettings "Server.ConfigRoot", by default the Windows path.
        private static string ConfigRoot => ConfigurationManager.AppSettings["Server.ConfigRoot"] ?? @"C:\telvevan\velmetecconnect\server\conf";

        public static string GetConnectConfigSqlLiteConfig()
        {
            var cacheKey = "GetConSqlLiteConfigInfo";
            var function = new Func<string>(() => {
                var folder = EnsureDirectory(ConfigRoot);
                var connectString = $"Data Source={Path.Combine(folder.FullName, "connect_config.sqlite")}; Password=<db-password>;Pooling=true";
                return connectString;
            });

            return FSCache.GetOrAdd(cacheKey, function, default(TimeSpan?), DateTime.Now.AddMinutes(30));
        }

        public static string GetFSConnectSqlLiteConfig()
        {
            var namedValue = GetDBDir();
            var connectString = namedValue.Key.GetStringValue("Server.Db.ConnectionString");
            // Replaces the |DataDirectory| token in the configured string with the db folder, so a
            // value such as "Data Source=|DataDirectory|/fs.sqlite" points into the workspace.
            return connectString.Replace("|DataDirectory|", namedValue.Value);
        }

        public static string GetConnectivitySqlLiteConfig()
        {
            var dataFolder = GetDBDir().Value;
            return $"Data Source={Path.Combine(dataFolder, "connectivity.sqlite")};Password=<db-password>;Polling=Ture";
        }

        public static string GetConnectivityLogSqlLiteConfig()
        {
            var dataFolder = GetDBDir().Value;
            return $"Data Source={Path.Combine(dataFolder, "connectivity_log.sqlite")};Password=<db-password>;Polling=Ture";
        }

        public static KeyValue<HybridConfiguration, string> GetDBDir()
        {
            var cacheKey = "GetDBConfigDir";
            var function = new Func<KeyValue<HybridConfiguration, string>>(()=> {
                var configFile = Path.Combine(ConfigRoot, "config.json");
                var config = new HybridConfiguration(configFile, "config.json");
                // GetFullPath resolves a relative Server.WorkspaceRoot against the process's
                // current directory; the db subfolder is created if it is missing.
                var dbFolder = EnsureDirectory(Path.GetFullPath(Path.Combine(config.GetStringValue("Server.WorkspaceRoot"), "db"))).FullName;
                return new KeyValue<HybridConfiguration, string> { Key = config, Value = dbFolder };
            });

            return FSCache.GetOrAdd(cacheKey, function, default(TimeSpan?), DateTime.Now.AddMinutes(30));
        }

        private static DirectoryInfo EnsureDirectory(string path)
        {
            // Returns null for a null or empty path instead of creating anything.
            if (string.IsNullOrEmpty(path)) return null;
            if (Directory.Exists(path)) return new DirectoryInfo(path);
            return Directory.CreateDirectory(path);
        }
    }
}
