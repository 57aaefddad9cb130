using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Autofac;
using Dapper;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Telvevan.Core;
using Telvevan.Core.Logging;
using Telvevan.FibroViewLite;
using Telvevan.FibroViewLite.Client;
using Xunit;

// The server keeps process-wide state (DB provider factory, caches, SignalR connections): one server for all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvevan.Server.Tests
{
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerHost>
    {
    }

    /// <summary>
    /// The server as Program starts it (WebApp.Start, OwinStartup), in this process, on 127.0.0.1 at a free port, against
    /// a MariaDB database of its own and a temporary workspace. The desktop's side is the 021 client: SessionedWebClient
    /// and the proxies over a service manager pointing at the server's URL.
    /// </summary>
    public class ServerHost : IDisposable
    {
        const string MySqlServer = "server=127.0.0.1;port=3306;user id=telvevan;password=telvevan;charset=utf8mb4;SslMode=None;";

        public string Database { get; } = "srvtest_" + Guid.NewGuid().ToString("N").Substring(0, 16);
        public DirectoryInfo Workspace { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvevan-srv-" + Guid.NewGuid().ToString("N")));
        public string Url { get; }
        public WebApp App { get; }
        public ILifetimeScope Scope { get; }
        public IServiceManager ServiceManager { get; }
        public IWebClient Http { get; }

        public ServerHost()
        {
            // As for the service: relative paths (WebContents, Resources, conf) are those of the program's folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            using (var conn = new MySqlConnection(MySqlServer))
                foreach (var db in Databases)
                    conn.Execute($"CREATE DATABASE `{db}` CHARACTER SET utf8mb4;");

            var confRoot = Directory.CreateDirectory(Path.GetFullPath(ConfigurationManager.AppSettings["Server.ConfigRoot"]));
            foreach (var file in confRoot.GetFiles())
                file.Delete();
            File.WriteAllText(Path.Combine(confRoot.FullName, "config.json"), JsonConvert.SerializeObject(Settings()));

            Url = "http://127.0.0.1:" + FreePort();
            App = new WebApp();
            typeof(WebApp).GetProperty(nameof(WebApp.Logger)).SetValue(App, new ESLogger("server-tests"));
            App.Start(Url + "/");
            Scope = (ILifetimeScope)typeof(WebApp).GetField("_scope", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(App);
            ServiceManager = new ServerSideServiceManager(Url);
            Http = new SessionedWebClient(Url);
        }

        /// <summary>
        /// The server's config.json of this run (the defaults file beside the exe completes it); a fixture of another
        /// test project may add its own keys.
        /// </summary>
        protected virtual Dictionary<string, object> Settings()
        {
            return new Dictionary<string, object>
            {
                ["Server"] = new Dictionary<string, object>
                {
                    ["WorkspaceRoot"] = Workspace.FullName,
                    ["Db"] = new { Type = "MySql", ConnectionString = MySqlServer + "database=" + Database + ";" },
                },
            };
        }

        private IEnumerable<string> Databases => new[] { Database, Database + "_connectivity", Database + "_connectivity_log" };

        public T Get<T>() => Scope.Resolve<T>();

        public IServerWorkspace ServerWorkspace => Get<IServerWorkspace>();

        public IConfiguration Config => Get<IConfiguration>();

        public IEnumerable<T> Query<T>(string sql, object param = null)
        {
            using (var conn = new MySqlConnection(MySqlServer + "database=" + Database + ";"))
                return conn.Query<T>(sql, param);
        }

        public int Execute(string sql, object param = null)
        {
            using (var conn = new MySqlConnection(MySqlServer + "database=" + Database + ";"))
                return conn.Execute(sql, param);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            App.Stop();
            MySqlConnection.ClearAllPools();
            using (var conn = new MySqlConnection(MySqlServer))
                foreach (var db in Databases)
                    conn.Execute($"DROP DATABASE IF EXISTS `{db}`;");
            try { Workspace.Delete(true); } catch (IOException) { }
        }
    }
}
