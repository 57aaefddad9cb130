using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.Connectivity.Tests
{
    /// <summary>One server for every test class: it takes some seconds to start its channels.</summary>
    [CollectionDefinition("connectivity")]
    public class ConnectivityCollection : ICollectionFixture<ConnectivityHost>
    {
    }

    /// <summary>
    /// The server started in-process as Program starts it (Telvevan.Server.Tests' ServerHost: WebApp on 127.0.0.1
    /// against MariaDB): OwinStartup loads ConnectivityModule and HISCallingModule, maps their routes, and the
    /// channel engine persists through the server's own API. The channel tests create channels through the 021
    /// proxies the server registers and feed them from outside.
    /// </summary>
    public class ConnectivityHost : IDisposable
    {
        const string MySqlServer = "server=127.0.0.1;port=3306;user id=telvevan;password=telvevan;charset=utf8mb4;SslMode=None;";

        public ServerHost Server { get; }

        public ConnectivityHost()
        {
            Server = new ChannelServer();
            // The endpoint the desktop's UserManager (registered on the server too) calls: this server.
            Config.SetValue("Server.EndPoint", Server.Url);

            var manager = Get<IConnectivityManager>();
            for (int i = 0; i < 300 && !manager.IsStarted; i++)
                Task.Delay(100).Wait();
            Assert.True(manager.IsStarted);
        }

        /// <summary>The settings the jobs under test read beyond the server's defaults (008 config.json).</summary>
        private class ChannelServer : ServerHost
        {
            protected override Dictionary<string, object> Settings()
            {
                var settings = base.Settings();
                // Clients speak the calling queue (they pull it through api/calling/dequeue).
                settings["EnableClientCalling"] = true;
                settings["DICOM"] = new { TransferSyntaxUID = "1.2.840.10008.1.2.1" };
                // The desktop config the task wizard publishes with (appSettings Desktop.ConfigFile, read at start): JPEG, as the
                // desktop saves the enum.
                var desktopConfig = Path.GetFullPath(System.Configuration.ConfigurationManager.AppSettings["Desktop.ConfigFile"]);
                Directory.CreateDirectory(Path.GetDirectoryName(desktopConfig));
                File.WriteAllText(desktopConfig, "{\"ReportPublishFormat\": 1, \"DPI\": 96}");
                return settings;
            }
        }

        public string Database => Server.Database;

        public IServerWorkspace Workspace => Server.ServerWorkspace;

        public IWebClient Http => Server.Http;

        public IConfiguration Config => Get<IConfiguration>();

        public T Get<T>() => Server.Get<T>();

        public async Task<HttpResponseMessage> Post(string path, HttpContent content)
        {
            using (var client = new HttpClient())
                return await client.PostAsync(Server.Url + "/" + path, content);
        }

        public IEnumerable<T> Query<T>(string database, string sql, object param = null)
        {
            using (var conn = new MySqlConnection(ConnectionString(database)))
                return conn.Query<T>(sql, param);
        }

        public string ConnectionString(string database) => MySqlServer + "database=" + database + ";";

        public void Execute(string sql, object param = null) => Server.Execute(sql, param);

        /// <summary>The stored messages of a channel, oldest first.</summary>
        public IList<ChannelMessage> Messages(int channelId) =>
            Query<ChannelMessage>(Database + "_connectivity", "select * from channel_message where ChannelId=@id order by ID", new { id = channelId }).ToList();

        /// <summary>Polls until done (channels work on their own threads and timers).</summary>
        public static async Task<T> Eventually<T>(Func<T> get, Func<T, bool> done, int seconds = 20)
        {
            var value = get();
            for (var i = 0; i < seconds * 10 && !done(value); i++)
            {
                await Task.Delay(100);
                value = get();
            }
            return value;
        }

        public string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(Workspace.Root.FullName, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6))).FullName;

        /// <summary>A file writer outbound of text files (the write-access probe skipped unless asked for).</summary>
        public static OutBoundSetting FileWriter(string folder, string content, string path, bool skipWriteAccessCheck = true) => new OutBoundSetting
        {
            Type = OutBoundMethod.FileWriter,
            Content = Setting(new FileWriterSetting { FileType = FileType.Text, Content = content, FileTarget = OutFileTarget.CurrentMachine, DestinationFolder = folder, RelativeFilePath = path, SkipWriteAccessCheck = skipWriteAccessCheck }),
        };

        /// <summary>A channel setting as the editors store it (JSON with $type where declared types are abstract).</summary>
        public static string Setting(object setting) =>
            JsonConvert.SerializeObject(setting, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => Server.Dispose();
    }
}
