using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Dapper;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;
using Telvevan.Core.Logging;
using Telvevan.FibroViewLite.Client;
using Telvevan.Server.Tests;

namespace Telvevan.DS.Tests
{
    /// <summary>
    /// What the started server hands on, as its listeners get it: worklist changes (the server's notification service),
    /// server events (pushed over SignalR to a desktop client) and the worklist commands given to the connectivity
    /// channels (a listener of each command type, as a channel is). One per run, since the server is.
    /// </summary>
    public class ServerNotices
    {
        private static ServerNotices _instance;
        public List<WorklistChange> Worklists { get; } = new List<WorklistChange>();
        public List<ServerEventType> ServerEvents { get; } = new List<ServerEventType>();
        public List<KeyValuePair<string, string>> Commands { get; } = new List<KeyValuePair<string, string>>();

        public static ServerNotices Of(ServerHost host) => _instance ?? (_instance = new ServerNotices(host));

        private ServerNotices(ServerHost host)
        {
            PointConnectConfigAtTheDatabase(host);
            host.Get<INotificationService>().OnWorklistChanged += (s, e) => { lock (Worklists) Worklists.Add(e.Change); };

            var desktop = new ServiceManager(new Configuration(), new ESLogger("ds-tests"));
            if (!desktop.Connect(host.Url).Result)
                throw new InvalidOperationException("the desktop's SignalR connection to the server failed");
            var b = new ContainerBuilder();
            b.RegisterInstance(desktop).As<IServiceManager>();
            b.RegisterInstance(new ESLogger("ds-tests")).As<ILogger>();
            new NotificationProxy(new AutofacServiceContainer(b.Build())).OnServerEventArrived += (s, e) => { lock (ServerEvents) ServerEvents.Add(e.EventType); };

            var channels = host.Get<Telvevan.FibroViewLite.Connectivity.IHttpListenerManager>();
            foreach (var type in new[] { "Appointment", "Arriving", "Cancel" })
                channels.Listen(type, m => { lock (Commands) Commands.Add(new KeyValuePair<string, string>(type, m.ToString())); });
        }

        public static void Eventually(Func<bool> done)
        {
            for (var i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// The desktop's database setup: the newest database_config row of connect_config.sqlite names the MySQL
        /// server (password stored AES-encrypted). DBSqlLiteConfig's own connection string carries Password=,
        /// which the Linux SQLite library cannot open, so the file is handed over through the cache entry it fills.
        /// </summary>
        private static void PointConnectConfigAtTheDatabase(ServerHost host)
        {
            var connStr = $"Data Source={Path.Combine(host.ServerWorkspace.Root.FullName, "connect_config.sqlite")};Pooling=false";
            FSCache.Set("GetConSqlLiteConfigInfo", connStr, null, DateTime.Now.AddHours(2));
            FSCache.Remove(nameof(DatabaseConfigExtensions.GetDatabaseInfo));
            using (var conn = new SQLiteConnection(connStr))
            {
                conn.Execute(@"CREATE TABLE database_config (ID INTEGER PRIMARY KEY, DbType INT, ServerName TEXT, Port INT, DataBaseName TEXT,
                                   UserName TEXT, PassWord TEXT, CreateType INT, CreateTime DATETIME);
                               PRAGMA user_version = 1;");
                conn.Execute("INSERT INTO database_config (DbType, ServerName, Port, DataBaseName, UserName, PassWord, CreateTime) VALUES (@DbType, @ServerName, @Port, @DataBaseName, @UserName, @PassWord, @CreateTime);",
                    new DatabaseConfig { DbType = (int)DbType.MySQL, ServerName = "127.0.0.1", Port = 3306, DataBaseName = host.Database, UserName = "telvevan", PassWord = "telvevan".AESEncrypt(), CreateTime = DateTime.Now });
            }
        }
    }

    /// <summary>A VelmeTec unit's calls: a device XML body with the device's token header.</summary>
    public static class DeviceClient
    {
        private static readonly HttpClient Client = new HttpClient();

        public static async Task<(System.Net.HttpStatusCode Status, string Body)> Device(this ServerHost host, HttpMethod method, string url, string xml = null, string token = null)
        {
            var request = new HttpRequestMessage(method, host.Url + "/" + url);
            if (xml != null)
                request.Content = new StringContent(xml, Encoding.UTF8, "application/xml");
            if (token != null)
                request.Headers.Add("Telvevan-Token", token);
            request.Headers.Accept.ParseAdd("application/xml");
            var response = await Client.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }
    }
}
