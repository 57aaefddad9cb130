using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Model;
using Xunit;

namespace Telvevan.Connectivity.Tests
{
    public class ChannelTests : IClassFixture<ConnectivityHostFixture>
    {
        private readonly ConnectivityHost _host;

        public ChannelTests(ConnectivityHostFixture fixture) => _host = fixture.Host;

        private static string Setting(object setting) =>
            JsonConvert.SerializeObject(setting, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });

        [Fact]
        public async Task HttpDropRunsScriptWritesFileAndAnswersFromTheResponseTemplate()
        {
            var folder = Directory.CreateDirectory(Path.Combine(_host.Workspace.Root.FullName, "out")).FullName;
            var service = _host.Get<IConnectivityService>();
            var channel = await service.AddChannel(new ChannelInstance
            {
                Name = "drop-to-file",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Direct,
                Script = "message.Data.name = message.Data.name.toUpperCase();",
                ResponseTemplate = "Hello {{name}}",
                InBound = new InBoundSetting { Type = InBoundMethod.Http, Content = Setting(new HttpListenerSetting { ContentType = Telvevan.FibroViewLite.Connectivity.Model.ContentTypes.Json }) },
                OutBound = new OutBoundSetting
                {
                    Type = OutBoundMethod.FileWriter,
                    Content = Setting(new FileWriterSetting
                    {
                        FileType = FileType.Text,
                        Content = "patient {{name}}",
                        FileTarget = OutFileTarget.CurrentMachine,
                        DestinationFolder = folder,
                        RelativeFilePath = "{{name}}.txt",
                        SkipWriteAccessCheck = true,
                    }),
                },
            });
            Assert.True(channel.ID > 0);

            var response = await _host.Post($"drop/{channel.ID}", new StringContent("{\"name\":\"abc\"}", Encoding.UTF8, "application/json"));

            Assert.Equal("Hello ABC", await response.Content.ReadAsStringAsync());
            Assert.Equal("patient ABC", File.ReadAllText(Path.Combine(folder, "ABC.txt")));
            var stored = _host.Query<ChannelMessage>(_host.Database + "_connectivity", "select * from channel_message where ChannelId=@id", new { id = channel.ID }).Single();
            Assert.True(stored.IsSuccess);
        }
    }

    public class MllpChannelTests : IClassFixture<ConnectivityHostFixture>
    {
        private readonly ConnectivityHost _host;

        public MllpChannelTests(ConnectivityHostFixture fixture) => _host = fixture.Host;

        [Fact]
        public async Task MllpListenerAcknowledgesAndQueuesTheMessage()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var channel = await _host.Get<IConnectivityService>().AddChannel(new ChannelInstance
            {
                Name = "mllp-in",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                InBound = new InBoundSetting
                {
                    Type = InBoundMethod.MLLP,
                    Content = JsonConvert.SerializeObject(new MLLPConnectionSetting { Port = port, ClientReceiveEncoding = "UTF-8", ACKTemplateID = "none" }),
                },
                OutBound = new OutBoundSetting { Type = OutBoundMethod.None, Content = "{}" },
            });

            string ack;
            using (var client = new NHapiTools.Base.Net.SimpleMLLPClient("127.0.0.1", port, Encoding.UTF8))
                ack = client.SendHL7Message("MSH|^~\\&|HIS|H1|FS|F1|20240101120000||ADT^A01|MSG42|P|2.4\rPID|1||P-7||DOE^JOHN\r");

            Assert.Contains("MSA|AA|MSG42", ack);
            ChannelMessage stored = null;
            for (int i = 0; i < 100 && stored?.IsSuccess != true; i++)
            {
                await Task.Delay(100);
                stored = _host.Query<ChannelMessage>(_host.Database + "_connectivity", "select * from channel_message where ChannelId=@id", new { id = channel.ID }).FirstOrDefault();
            }
            Assert.True(stored?.IsSuccess);
            Assert.Contains("MSG42", stored.RawMessage);
        }
    }

    public class ConnectivityHostFixture : System.IDisposable
    {
        public ConnectivityHost Host { get; } = new ConnectivityHost();
        public void Dispose() => Host.Dispose();
    }
}
