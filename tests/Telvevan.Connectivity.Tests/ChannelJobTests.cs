/*
 * Integration tests for channel jobs, run against a shared ConnectivityHost. Each test builds a
 * channel through IConnectivityService with a chosen inbound and outbound. It then drives input at
 * the channel: an MLLP client, rows in a polled table, HTTP posts, a spreadsheet in a watched
 * folder, a report command or a wizard task. It waits with Eventually for files, rows or logs to
 * appear. Tests that leave a channel running stop it in a finally block. Results are read back
 * through the host's Messages, Query and GetChannelLogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Listeners;
using Telvevan.FibroViewLite.Connectivity.Model;
using Xunit;
using static Telvevan.Connectivity.Tests.ConnectivityHost;

namespace Telvevan.Connectivity.Tests
{
    /// <summary>
    /// Channel jobs that ended in a stall, a repeat, nothing written or an error on good input: each made through the
    /// server's API with hand-made input, on the server's shipped settings.
    /// </summary>
    [Collection("connectivity")]
    public class ChannelJobTests
    {
        private readonly ConnectivityHost _host;

        /// <summary>
        /// xUnit passes in the collection's shared ConnectivityHost; each test gives its channels
        /// and folders their own names.
        /// </summary>
        public ChannelJobTests(ConnectivityHost host) => _host = host;

        private IConnectivityService Service => _host.Get<IConnectivityService>();

        /// <summary>
        /// Polls the folder until it holds at least count files and none is empty, so a file caught
        /// mid-write does not count. The result maps each file name to its content.
        /// </summary>
        private static async Task<IDictionary<string, string>> Files(string folder, int count) =>
            await Eventually(() => Directory.GetFiles(folder).ToDictionary(Path.GetFileName, File.ReadAllText), f => f.Count >= count && f.Values.All(v => v.Length > 0));

        [Fact]
        public async Task RunningMllpChannelWritesTheNextMessageThroughItsUpdatedOutbound()
        {
            int port = FreePort();
            string before = _host.NewFolder("mllp-before"), after = _host.NewFolder("mllp-after");
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "mllp-update",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                InBound = new InBoundSetting { Type = InBoundMethod.MLLP, Content = JsonConvert.SerializeObject(new MLLPConnectionSetting { Port = port, ClientReceiveEncoding = "UTF-8", ACKTemplateID = "none" }) },
                OutBound = FileWriter(before, "old", "a.txt"),
            });
            try
            {
                var outbound = FileWriter(after, "new outbound", "b.txt");
                // The replacement keeps the existing outbound's ID, so UpdateOutBound changes that
                // outbound in place while the channel is running.
                outbound.ID = channel.OutBoundId;
                Assert.True(await Service.UpdateOutBound(channel.ID, channel.OutBoundId, outbound));

                // Connecting can fail until the listener is up. A SocketException yields null and
                // Eventually retries, with 10 as its third argument.
                var client = await Eventually(() => { try { return new NHapiTools.Base.Net.SimpleMLLPClient("127.0.0.1", port, Encoding.UTF8); } catch (SocketException) { return null; } }, c => c != null, 10);
                using (client)
                    client.SendHL7Message("MSH|^~\\&|HIS|H1|FS|F1|20240101120000||ADT^A01|MSG77|P|2.4\rPID|1||P-7||DOE^JOHN\r");

                Assert.Equal("new outbound", (await Files(after, 1))["b.txt"]);
                // An empty old folder shows the message did not go through the outbound as first
                // configured.
                Assert.Empty(Directory.GetFiles(before));
            }
            finally
            {
                await Service.UpdateChannelStatus(channel.ID, ChannelStatus.Stop);
            }
        }

        [Fact]
        public async Task ARowPolledFourTimesIsWrittenOnce()
        {
            // Sets up one source row, with ExternalId R-1, and an empty target table in the host's
            // own database.
            _host.Execute("create table polled_orders (ExternalId varchar(10), name varchar(20)); insert into polled_orders values ('R-1', 'ned'); create table polled_written (name varchar(20));");
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "poll-once",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                EnableDetailLog = true,
                InBound = new InBoundSetting { Type = InBoundMethod.DbPolling, Content = Setting(new DbConnectionSetting { ConnectionString = _host.ConnectionString(_host.Database), DbProvider = DbType.MySQL, SqlScript = "select ExternalId, name from polled_orders", PollingType = PollingType.Quartz, QuartzExpression = "0/1 * * * * ?" }) },
                OutBound = new OutBoundSetting
                {
                    Type = OutBoundMethod.DbWriter,
                    Content = Setting(new DbConnectionSetting
                    {
                        ConnectionString = _host.ConnectionString(_host.Database),
                        DbProvider = DbType.MySQL,
                        SqlScript = "insert into polled_written(name) values(@name)",
                        StoredProcedureArguments = new Telerik.Windows.Data.ObservableItemCollection<StoredProcedureArgument>
                        {
                            new StoredProcedureArgument { ArgumentName = "@name", ArgumentType = System.Data.DbType.String, ParameterDirection = System.Data.ParameterDirection.Input, ArgumentMapping = "{{name}}" },
                        },
                    }),
                },
            });
            try
            {
                // Waits, with 30 as the limit argument, until the detail log has four or more
                // TaskCanExecute entries. That means at least four polls have run before the
                // channel is stopped.
                await Eventually(() => Service.GetChannelLogs(channel.ID).Result.Count(l => l.Message.Contains("TaskCanExecute")), n => n >= 4, 30);
            }
            finally
            {
                await Service.UpdateChannelStatus(channel.ID, ChannelStatus.Stop);
            }

            // After four polls of the same row, exactly one insert and one recorded message show
            // that the repeated row was taken only once.
            Assert.Equal(new[] { "ned" }, _host.Query<string>(_host.Database, "select name from polled_written"));
            Assert.Single(_host.Messages(channel.ID));
        }

        /// <summary>The writer's write-access probe on its default settings: a folder it can write, and one it cannot.</summary>
        [Fact]
        public async Task FileWriterOnItsDefaultSettingsWritesTheFile_AndAFailedProbeIsAFailure()
        {
            var folder = _host.NewFolder("probe");
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "drop-to-probed-folder",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Direct,
                InBound = new InBoundSetting { Type = InBoundMethod.Http, Content = Setting(new HttpListenerSetting()) },
                OutBound = FileWriter("{{folder}}", "patient {{name}}", "{{name}}.txt", skipWriteAccessCheck: false),
            });

            // The first post targets the existing folder and the second a subfolder that does not
            // exist.
            foreach (var target in new[] { folder, Path.Combine(folder, "missing") })
                await _host.Post($"drop/{channel.ID}", new StringContent(JsonConvert.SerializeObject(new { folder = target, name = "ann" }), Encoding.UTF8, "application/json"));

            Assert.Equal("patient ann", File.ReadAllText(Path.Combine(folder, "ann.txt")));
            // Messages come in posting order: success for the real folder, then failure for the
            // missing one.
            Assert.Equal(new bool?[] { true, false }, _host.Messages(channel.ID).Select(m => m.IsSuccess));
        }

        /// <summary>A local writer whose file path has a subfolder: the subfolder is made and the file written there.</summary>
        [Fact]
        public async Task FileWriterWritesIntoASubfolderOfItsPath()
        {
            var folder = _host.NewFolder("subfolder");
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "drop-to-subfolder",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Direct,
                InBound = new InBoundSetting { Type = InBoundMethod.Http, Content = Setting(new HttpListenerSetting()) },
                OutBound = FileWriter(folder, "patient {{name}}", "{{name}}/report.txt"),
            });

            // With name bob, the relative path {{name}}/report.txt becomes bob/report.txt under
            // the folder.
            await _host.Post($"drop/{channel.ID}", new StringContent(JsonConvert.SerializeObject(new { name = "bob" }), Encoding.UTF8, "application/json"));

            Assert.Equal("patient bob", File.ReadAllText(Path.Combine(folder, "bob", "report.txt")));
            Assert.True(_host.Messages(channel.ID).Single().IsSuccess);
        }

        /// <summary>An FTP writer's folder is a URL: a path inside it goes on to the access probe (here a port where nothing listens), one leaving it is refused.</summary>
        [Fact]
        public async Task FtpFileWriterProbesTheServer_AndRefusesAPathLeavingItsFolder()
        {
            // FreePort gives a port where nothing listens, so the FTP access probe cannot connect.
            string folder = $"ftp://127.0.0.1:{FreePort()}/out/";
            var logs = new List<string>();
            // The first path stays inside the folder; the second climbs out of it with ../.
            foreach (var path in new[] { "{{orderNo}}.txt", "../{{orderNo}}.txt" })
            {
                var channel = await Service.AddChannel(new ChannelInstance
                {
                    Name = "drop-to-ftp",
                    Status = ChannelStatus.Running,
                    MessageProcessType = MessageProcessType.Direct,
                    InBound = new InBoundSetting { Type = InBoundMethod.Http, Content = Setting(new HttpListenerSetting()) },
                    OutBound = new OutBoundSetting { Type = OutBoundMethod.FileWriter, Content = Setting(new FileWriterSetting { FileType = FileType.Text, Content = "{{orderNo}}", FileTarget = OutFileTarget.FtpUpload, DestinationFolder = folder, RelativeFilePath = path, LoginUser = "u", LoginPass = "p" }) },
                });
                await _host.Post($"drop/{channel.ID}", new StringContent(JsonConvert.SerializeObject(new { orderNo = "F-1" }), Encoding.UTF8, "application/json"));
                // Each channel's single message ends in failure; the logs then tell the two causes
                // apart.
                Assert.Equal(new bool?[] { false }, _host.Messages(channel.ID).Select(m => m.IsSuccess));
                logs.Add(string.Join("\n", await Eventually(() => Service.GetChannelLogs(channel.ID).Result.Select(l => l.Message).ToList(), l => l.Any())));
            }

            // The in-folder path reached the probe and failed there without any path error, while
            // the escaping path got the path error.
            Assert.Contains("FtpWrite ERROR can NOT write access, path:" + folder, logs[0]);
            Assert.DoesNotContain("Invalid file path", logs[0]);
            Assert.Contains("Invalid file path", logs[1]);
        }

        [Fact]
        public async Task ExcelPickupHandsTheSheetRowsToTheOutbound()
        {
            string inbox = _host.NewFolder("xlsx-in"), folder = _host.NewFolder("xlsx-out");
            // Writes a one-column workbook: the header Name in A1, then two data rows, joe and
            // kay.
            using (var package = new OfficeOpenXml.ExcelPackage(new FileInfo(Path.Combine(inbox, "orders.xlsx"))))
            {
                var sheet = package.Workbook.Worksheets.Add("orders");
                sheet.Cells["A1"].Value = "Name";
                sheet.Cells["A2"].Value = "joe";
                sheet.Cells["A3"].Value = "kay";
                package.Save();
            }
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "xlsx-to-file",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                InBound = new InBoundSetting { Type = InBoundMethod.FileSystemListener, Content = Setting(new FileSystemListenerSetting { Path = inbox, FileFilter = "*.xlsx", ContentType = Telvevan.Core.Connectivity.ContentTypes.Excel }) },
                OutBound = FileWriter(folder, "{{items.size}}:{% for r in items %}{{r}}{% endfor %}", "rows.txt"),
            });
            try
            {
                var rows = (await Files(folder, 1))["rows.txt"];
                // The rows text is passed as the message shown when the check fails.
                Assert.True(rows.StartsWith("2:") && rows.Contains("joe") && rows.Contains("kay"), rows);
            }
            finally
            {
                await Service.UpdateChannelStatus(channel.ID, ChannelStatus.Stop);
            }
        }

        [Fact]
        public async Task DicomReportIsStoredOnTheDeviceWithTheShippedSettings()
        {
            // The server's defaults file (008 config.json beside the exe), as shipped.
            var shipped = new Configuration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
            foreach (var key in new[] { "DICOM.TransferSyntaxUID", "DICOM.OrgRootId" })
                _host.Config.SetValue(key, shipped.GetStringValue(key));
            var exam = Exams.SetUp(_host, "EX-DCM2");
            // The AET carries the database name, which gives this host run a device folder of its
            // own; stored objects are looked for in its store subfolder.
            var device = Directory.CreateDirectory(Dicom.Network.Client.DicomClient.DeviceFolder("127.0.0.1", 11113, "PACS2-" + _host.Database)).FullName;
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "report-to-pacs-shipped",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                InBound = new InBoundSetting { Type = InBoundMethod.FsConnect, Content = Setting(new FsConnectCommandListenerSetting { MessageType = CommandType.ReportPublish.ToString() }) },
                OutBound = new OutBoundSetting { Type = OutBoundMethod.DicomReporter, Content = Setting(new DicomSetting { Host = "127.0.0.1", Port = 11113, ServerAET = "PACS2-" + _host.Database, ClientAET = "FSC", Modality = "OT" }) },
            });
            try
            {
                // Posts a ReportPublish command for the set-up exam to httpinbound, with a base64
                // JPEG after the jpeg: prefix.
                await _host.Post("httpinbound", new StringContent(JsonConvert.SerializeObject(new FsConnectCommand { Type = CommandType.ReportPublish, ExamUid = exam.ExamUID, Parameter = "jpeg:" + Exams.JpegBase64() }), Encoding.UTF8, "application/json"));

                var store = Path.Combine(device, "store");
                // The store folder may not exist until the first object arrives, so an absent
                // folder counts as no files.
                var stored = await Eventually(() => Directory.Exists(store) ? Directory.GetFiles(store) : new string[0], f => f.Length > 0);
                // Named after the SOP instance UID: numeric components under the organisation root.
                Assert.Matches(@"^[0-9]+(\.[0-9]+)+\.json$", Path.GetFileName(stored.Single()));
                // The stored content must carry P-EX-DCM2, which ties it to the exam set up as
                // EX-DCM2.
                Assert.Contains("P-EX-DCM2", File.ReadAllText(stored.Single()));
            }
            finally
            {
                await Service.UpdateChannelStatus(channel.ID, ChannelStatus.Stop);
            }
        }

        [Fact]
        public async Task StartedWizardTaskPublishesTheReportOfAnExamOnItsTickInTheDesktopsFormat()
        {
            // An exam dated now on device SN-WIZ, so the wizard's one-day date range and its Probe
            // (SN-WIZ) device filter can select it.
            _host.Execute("insert into exam (ExamUID, PatientId, Date, Code, DeviceSerialNumber) values ('EX-WIZ', '1', UTC_TIMESTAMP(), 'P-WIZ', 'SN-WIZ')");
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "wizard",
                Status = ChannelStatus.Running,
                InBound = new InBoundSetting { Type = InBoundMethod.ClientSideUI, Content = "{}" },
                OutBound = new OutBoundSetting { Type = OutBoundMethod.None, Content = "{}" },
            });
            var tasks = new TaskWizardServiceProxy(_host.Http, _host.Get<IServiceManager>());
            var added = await tasks.AddTaskWizTask(new TaskEditInfo
            {
                Name = "publish exam reports",
                TaskTriggerEnum = TaskTriggerEnum.CustomScript,
                CustomScript = "0/1 * * * * ?",
                StartTime = DateTime.Now,
                ActionType = ActionType.Customize,
                ActionDataType = ActionDataType.Exam,
                DeviceFilter = "Probe (SN-WIZ)",
                DateSelectorRange = DateSelectorRange.Day,
                DateNumber = 1,
                DataCount = 20,
                ReportTemplate = "Reports/Exam.trdp",
                ChannelID = channel.ID,
            });
            var id = added.Value.Value.ID;
            // StarTask answers with a pair whose Key is the success flag.
            Assert.True((await tasks.StarTask(id)).Key);
            try
            {
                var reports = await Eventually(() => _host.Query<string>(_host.Database, "select Path from fsconnect_report where ExamId = 'EX-WIZ'").ToList(), r => r.Count > 0, 30);
                // Only the path is checked: any published report whose path does not end in .pdf
                // passes.
                Assert.False(reports.First().EndsWith(".pdf"), reports.First());
            }
            finally
            {
                // The task is stopped before the channel it publishes through.
                await tasks.StopTask(id);
                await Service.UpdateChannelStatus(channel.ID, ChannelStatus.Stop);
            }
        }

        [Fact]
        public async Task ChannelWhoseStartNotificationFailsIsNotStoredAndAnswersWithoutError()
        {
            var answer = await Service.AddChannel(new ChannelInstance
            {
                Name = "unreadable-inbound",
                Status = ChannelStatus.Running,
                InBound = new InBoundSetting { Type = InBoundMethod.Http, Content = "not json" },
                OutBound = new OutBoundSetting { Type = OutBoundMethod.None, Content = "{}" },
            });

            // An inbound Content of "not json" makes the start notification fail. AddChannel then
            // returns a channel with ID 0 rather than throwing, and nothing is stored.
            Assert.Equal(0, answer.ID);
            Assert.DoesNotContain(await Service.GetAllChannels(), c => c.Name == "unreadable-inbound");
        }
    }
}
