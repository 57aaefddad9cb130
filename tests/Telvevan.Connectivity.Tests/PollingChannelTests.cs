/*
 * Runs each self-fetching inbound of the connectivity service end to end against a local peer: a
 * SQLite file or the host's MariaDB, a local HTTP server, a watched folder, an MQ queue, a DICOM
 * device folder and a fake cloud. Most tests build a channel whose outbound writes one file per
 * message, then hand it to Run, which adds it, waits for the files and stops it. All tests share
 * the ConnectivityHost fixture of the "connectivity" collection, which supplies services, folders,
 * the database and the workspace. The DbPollingListener tests call the listener directly with a
 * ChannelContext instead of running a channel. Channels added without Run are stopped by the test
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Listeners;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Processors;
using Xunit;
using static Telvevan.Connectivity.Tests.ConnectivityHost;

namespace Telvevan.Connectivity.Tests
{
    /// <summary>
    /// Channels whose inbound fetches on its own (timers, Quartz, folder watcher): databases,
    /// HTTP, folders and Excel files, IBM MQ, a DICOM worklist and ES Cloud, each against a local
    /// peer. Every polled item is written to a file (or handed to the worklist service) so the
    /// test sees what reached the outbound.
    /// </summary>
    [Collection("connectivity")]
    public class PollingChannelTests
    {
        /// <summary>
        /// Shared by every test in the collection, so tests keep apart by taking their own folders,
        /// table names and channel names from it.
        /// </summary>
        private readonly ConnectivityHost _host;

        public PollingChannelTests(ConnectivityHost host) => _host = host;

        /// <summary>
        /// Resolved from the host on each access rather than kept in a field.
        /// </summary>
        private IConnectivityService Service => _host.Get<IConnectivityService>();

        /// <summary>Starts the channel, waits for the files its outbound writes, then stops it.</summary>
        private async Task<IDictionary<string, string>> Run(ChannelInstance channel, string folder, int files, int seconds = 20)
        {
            // Run sets these whatever the caller gave, so test channels never set Status or
            // MessageProcessType themselves and always poll on a running, queued channel.
            channel.Status = ChannelStatus.Running;
            channel.MessageProcessType = MessageProcessType.Queue;
            // The stored channel replaces the argument because its ID is what stops it in the
            // finally block.
            channel = await Service.AddChannel(channel);
            try
            {
                // Reads the folder again until at least the expected number of files exist and
                // each has text, so a file the outbound has created but not yet filled is not
                // taken; with files = 2, two files of which one is still empty keep the wait
                // going. Keys are file names in sorted order, so asserts compare names and
                // contents together.
                return await Eventually(() => Directory.GetFiles(folder).OrderBy(f => f).ToDictionary(Path.GetFileName, File.ReadAllText), f => f.Count >= files && f.Values.All(v => v.Length > 0), seconds);
            }
            finally
            {
                // Stopping in finally also runs when the wait ends without the files, so a polling
                // channel does not keep running into later tests.
                await Service.UpdateChannelStatus(channel.ID, ChannelStatus.Stop);
            }
        }

        /// <summary>A SQLite file in the folder, made with the given SQL; gives its connection string.</summary>
        private static string SqliteSource(string folder, string sql)
        {
            // The file is always named his.sqlite inside the given folder, so each test passes its
            // own folder to get its own database.
            var source = "Data Source=" + Path.Combine(folder, "his.sqlite");
            using (var conn = new System.Data.SQLite.SQLiteConnection(source))
            {
                conn.Open();
                // Dapper runs the whole text as one command, so a create and its inserts in one
                // string seed the table before any listener reads it.
                Dapper.SqlMapper.Execute(conn, sql);
            }
            return source;
        }

        [Fact]
        public async Task DbPollingOnTheTimerReadsTheRowsOfASqliteFile()
        {
            // Two rows, so two messages and two files named by ExternalId, each holding the row's
            // name.
            var source = SqliteSource(_host.Workspace.Root.FullName, "create table orders (ExternalId text, name text); insert into orders values ('O-1', 'ann'), ('O-2', 'bob');");
            var folder = _host.NewFolder("dbtimer");

            var files = await Run(new ChannelInstance
            {
                Name = "sqlite-poll",
                InBound = new InBoundSetting
                {
                    Type = InBoundMethod.DbPolling,
                    Content = Setting(new DbConnectionSetting { ConnectionString = source, DbProvider = DbType.SQLite, SqlScript = "select ExternalId, name from orders", Interval = 1, PollingType = PollingType.TimerInterval }),
                },
                OutBound = FileWriter(folder, "{{name}}", "{{ExternalId}}.txt"),
            }, folder, 2);

            // Comparing whole dictionaries fails on an extra file name as well as on wrong
            // content.
            Assert.Equal(new Dictionary<string, string> { ["O-1.txt"] = "ann", ["O-2.txt"] = "bob" }, files);
        }

        [Fact]
        public async Task DbPollingOnAQuartzScheduleReadsTheRowsOfMariaDb()
        {
            // The table lives in the host's MariaDB database, which the channel reaches through
            // the MySQL provider and the host's connection string.
            _host.Execute("create table appointments (ExternalId varchar(10), name varchar(20)); insert into appointments values ('A-1', 'cid');");
            var folder = _host.NewFolder("dbquartz");

            // The Quartz expression fires every second and takes the place of the timer interval
            // used in the SQLite test.
            var files = await Run(new ChannelInstance
            {
                Name = "mariadb-quartz",
                InBound = new InBoundSetting
                {
                    Type = InBoundMethod.DbPolling,
                    Content = Setting(new DbConnectionSetting { ConnectionString = _host.ConnectionString(_host.Database), DbProvider = DbType.MySQL, SqlScript = "select ExternalId, name from appointments", PollingType = PollingType.Quartz, QuartzExpression = "0/1 * * * * ?" }),
                },
                OutBound = FileWriter(folder, "{{name}}", "{{ExternalId}}.txt"),
            }, folder, 1);

            Assert.Equal(new Dictionary<string, string> { ["A-1.txt"] = "cid" }, files);
        }

        [Fact]
        public async Task DbPollingAskedWithAMessageWithoutDataKeepsTheRowItRead()
        {
            var source = SqliteSource(_host.NewFolder("dbexecute"), "create table orders (name text); insert into orders values ('fay');");
            // Built directly, without a channel, and driven through a ChannelContext whose second
            // argument is null.
            var listener = new DbPollingListener(new DbConnectionSetting { ConnectionString = source, DbProvider = DbType.SQLite, SqlScript = "select name from orders" });
            // A fresh JobMessage has no data of its own, which is the case this test covers.
            var message = new JobMessage();

            await listener.Execute(new ChannelContext(_host.Get<IServiceContainer>(), null), message);

            // The one row read comes back as JSON with column names as keys, stored in RawMessage
            // of the same message object that was passed in.
            Assert.Equal("{\"name\":\"fay\"}", message.RawMessage);
        }

        [Fact]
        public async Task DbPollingAskedForARowWithANumericExternalIdTakesItAsText()
        {
            // ExternalId is an integer column here, so the listener must turn 7 into the text "7".
            var source = SqliteSource(_host.NewFolder("dbnumericid"), "create table orders (ExternalId integer, name text); insert into orders values (7, 'gus');");
            var listener = new DbPollingListener(new DbConnectionSetting { ConnectionString = source, DbProvider = DbType.SQLite, SqlScript = "select ExternalId, name from orders" });
            var message = new JobMessage();

            await listener.Execute(new ChannelContext(_host.Get<IServiceContainer>(), null), message);

            Assert.Equal("7", message.ExternalId);
        }

        [Fact]
        public async Task DbPollingAskedWithAMessageWithoutDataThatFindsNoRowAnswersNothingWithAnError()
        {
            // Only the table is created, so the query returns no row.
            var source = SqliteSource(_host.NewFolder("dbnorows"), "create table orders (name text);");
            var listener = new DbPollingListener(new DbConnectionSetting { ConnectionString = source, DbProvider = DbType.SQLite, SqlScript = "select name from orders" });
            var message = new JobMessage();

            // ExecutePolling returns the polled messages, so the empty result can be checked
            // directly.
            var polled = await listener.ExecutePolling(new ChannelContext(_host.Get<IServiceContainer>(), null), message);

            Assert.Empty(polled);
            // The failure shows up in the message passed in, as a Data entry "Error" starting with
            // "[Error]", instead of as an exception, which would have failed the await above.
            Assert.StartsWith("[Error]", (string)message.Data["Error"]);
        }

        [Fact]
        public async Task DbPollingAskedByCallersAtOnceAnswersEachWithTheRowOfItsOwnParameter()
        {
            var source = SqliteSource(_host.NewFolder("dbcallers"), "create table orders (ExternalId text, name text); insert into orders values ('O-1', 'ann'), ('O-2', 'bob'), ('O-3', 'cid'), ('O-4', 'dan'), ('O-5', 'eve'), ('O-6', 'fay');");
            // One input argument, @id, whose value is rendered from the {{id}} template against
            // the data of each call's message.
            var arguments = new Telerik.Windows.Data.ObservableItemCollection<StoredProcedureArgument>
            {
                new StoredProcedureArgument { ArgumentName = "@id", ArgumentMapping = "{{id}}", ArgumentType = System.Data.DbType.String, ParameterDirection = System.Data.ParameterDirection.Input },
            };
            var listener = new DbPollingListener(new DbConnectionSetting { ConnectionString = source, DbProvider = DbType.SQLite, SqlScript = "select ExternalId, name from orders where ExternalId = @id", StoredProcedureArguments = arguments });
            var context = new ChannelContext(_host.Get<IServiceContainer>(), null);

            // Six callers (as API calls to the channel) poll the one listener at the same time, each for its own order.
            var answers = await Task.WhenAll(Enumerable.Range(1, 6).Select(caller => Task.Run(async () =>
            {
                // Each caller runs 300 polls, so calls from the six callers overlap, and records
                // the ExternalIds each poll returned, joined by commas.
                var got = new List<string>();
                for (int i = 0; i < 300; i++)
                {
                    // Each call carries its own id, e.g. caller 3 sends O-3 and must get back
                    // exactly "O-3".
                    var polled = await listener.ExecutePolling(context, JobMessage.NewArrive("{}", new MessageData(new Dictionary<string, object> { ["id"] = "O-" + caller })));
                    got.Add(string.Join(",", polled.Select(m => m.ExternalId)));
                }
                // Only wrong answers are kept, as text naming the caller and what it got; an empty
                // answer or one with several rows, such as "O-3,O-5", also counts as wrong.
                return got.Where(id => id != "O-" + caller).Select(id => $"O-{caller} got '{id}'");
            })));

            // Empty here means all 1800 polls, six callers times 300, returned exactly their own
            // row.
            Assert.Empty(answers.SelectMany(a => a));
        }

        [Fact]
        public async Task HttpPollingSplitsTheAnswerIntoOneMessagePerItem()
        {
            // The server gives the same JSON answer to every request, whatever its path.
            using (var peer = new LocalHttpServer(r => (200, "application/json", "{\"items\":[{\"id\":\"h1\",\"name\":\"dan\"},{\"id\":\"h2\",\"name\":\"eve\"}]}")))
            {
                var folder = _host.NewFolder("httppoll");

                // The assert script checks the HTTP status, EnumerateResultByPath picks the items
                // array out of the parsed answer, and IdExpression takes each item's id, so the
                // two items become two messages and two files.
                var files = await Run(new ChannelInstance
                {
                    Name = "http-poll",
                    InBound = new InBoundSetting
                    {
                        Type = InBoundMethod.HttpPolling,
                        Content = Setting(new HttpSetting
                        {
                            Url = peer.Url + "/worklist",
                            Verb = Telvevan.FibroViewLite.Connectivity.Model.HttpVerbs.GET,
                            Parameters = new Dictionary<string, string> { ["ward"] = "3" },
                            Interval = 1,
                            AssertScript = "$.StatusCode == 200",
                            EnumerateResultByPath = "$.StructContent.items",
                            IdExpression = "$.id",
                        }),
                    },
                    OutBound = FileWriter(folder, "{{name}}", "{{id}}.txt"),
                }, folder, 2);

                Assert.Equal(new Dictionary<string, string> { ["h1.txt"] = "dan", ["h2.txt"] = "eve" }, files);
                // The ward parameter of the GET goes out as the query string of the first request
                // the server saw.
                Assert.Equal("?ward=3", peer.Requests.First().Query);
            }
        }

        [Fact]
        public async Task FolderPickupReadsTheFilesThereAndThoseDroppedLaterAndBacksThemUp()
        {
            var inbox = _host.NewFolder("inbox");
            var folder = _host.NewFolder("pickup");
            // a.json is written before the channel starts, so pickup of files already present is
            // checked too.
            File.WriteAllText(Path.Combine(inbox, "a.json"), "{\"id\":\"f1\",\"name\":\"fay\"}");
            // skip.txt does not match *.json and must stay in the inbox untouched.
            File.WriteAllText(Path.Combine(inbox, "skip.txt"), "not picked");
            // Added without Run because a second file is dropped while the channel is running.
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "folder-pickup",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                // The pickup editor offers Auto, Text and Binary: the script reads the file's text.
                Script = "var o = JSON.parse(message.RawMessage); message.IsExitKeyAdd('id', o.id); message.IsExitKeyAdd('name', o.name);",
                InBound = new InBoundSetting { Type = InBoundMethod.FileSystemListener, Content = Setting(new FileSystemListenerSetting { Path = inbox, FileFilter = "*.json", ContentType = Telvevan.Core.Connectivity.ContentTypes.Auto }) },
                OutBound = FileWriter(folder, "{{name}}", "{{id}}.txt"),
            });
            try
            {
                // Waiting for the first output before writing b.json makes b.json arrive while the
                // watcher is running.
                await Eventually(() => Directory.GetFiles(folder), f => f.Length == 1);
                File.WriteAllText(Path.Combine(inbox, "b.json"), "{\"id\":\"f2\",\"name\":\"gus\"}");

                // Sorted by path, so f1.txt comes before f2.txt and the contents line up with fay,
                // gus.
                var files = await Eventually(() => Directory.GetFiles(folder).OrderBy(f => f).Select(File.ReadAllText).ToList(), f => f.Count == 2 && f.All(v => v.Length > 0));

                Assert.Equal(new[] { "fay", "gus" }, files);
                // Both JSON files are gone from the inbox after pickup; only the file the filter
                // skipped is left.
                Assert.Equal(new[] { "skip.txt" }, Directory.GetFiles(inbox).Select(Path.GetFileName));
                // Picked files turn up under the backup root in a folder named by the channel ID.
                Assert.Equal(new[] { "a.json", "b.json" }, Directory.GetFiles(Path.Combine(_host.Workspace.BackupRoot.FullName, channel.ID.ToString())).Select(Path.GetFileName).OrderBy(f => f));
            }
            finally
            {
                await Service.UpdateChannelStatus(channel.ID, ChannelStatus.Stop);
            }
        }

        [Fact]
        public async Task ExcelPickupHandsTheSheetRowsToTheScript()
        {
            var inbox = _host.NewFolder("excel");
            var folder = _host.NewFolder("excelout");
            // EPPlus writes one sheet whose first row holds the headers Name and Code, followed by
            // two data rows.
            using (var package = new OfficeOpenXml.ExcelPackage(new FileInfo(Path.Combine(inbox, "patients.xlsx"))))
            {
                var sheet = package.Workbook.Worksheets.Add("patients");
                sheet.Cells["A1"].Value = "Name";
                sheet.Cells["B1"].Value = "Code";
                sheet.Cells["A2"].Value = "hal";
                sheet.Cells["B2"].Value = "X-1";
                sheet.Cells["A3"].Value = "ivy";
                sheet.Cells["B3"].Value = "X-2";
                package.Save();
            }

            // With the Excel content type the script gets the rows as a JSON array of objects
            // keyed by the header cells, e.g. {Name: 'hal', Code: 'X-1'}, which it joins into
            // "hal/X-1,ivy/X-2".
            var files = await Run(new ChannelInstance
            {
                Name = "excel-pickup",
                Script = "var rows = JSON.parse(message.RawMessage); message.IsExitKeyAdd('names', rows.map(function (r) { return r.Name + '/' + r.Code; }).join(','));",
                InBound = new InBoundSetting { Type = InBoundMethod.FileSystemListener, Content = Setting(new FileSystemListenerSetting { Path = inbox, FileFilter = "*.xlsx", ContentType = Telvevan.Core.Connectivity.ContentTypes.Excel }) },
                OutBound = FileWriter(folder, "{{names}}", "rows.txt"),
            }, folder, 1);

            Assert.Equal("hal/X-1,ivy/X-2", files["rows.txt"]);
        }

        [Fact]
        public async Task IbmMqPublisherPutsTheHl7v3StatusOfALinkedOrderThatTheSubscriberParses()
        {
            // One setting serves both the writer of the sender channel and the reader of the
            // from-mq channel, so both use the same queue manager and queue.
            var mq = new IbmMqConnectionSetting
            {
                Host = "mq-" + _host.Database,
                Port = 1414,
                Channel = "SVRCONN",
                QueueManager = "QM1",
                QueueName = "BS004.IN",
                CCSID = 1208,
                Interval = 1,
                MessageHandler = new Telvevan.External.BradaLix.BS004MessageHandler(),
            };
            // The HIS order that made the exam's worklist: its data goes back to the HIS with the status.
            var order = await Service.UpsertChannelMessage(new ChannelMessage
            {
                ChannelId = 999,
                RawMessage = "<BS002/>",
                StructMessage = JsonConvert.SerializeObject(new Dictionary<string, object> { ["患者ID"] = "P-MQ", ["就诊号"] = "V-MQ", ["申请单"] = new[] { new { 检查申请单编号 = "A-MQ", 医嘱 = new[] { new { 医嘱号 = "O-MQ" } } } } }),
                Status = JobStatus.Success,
                IsSuccess = true,
                ArrivedAt = DateTime.UtcNow,
            });
            // The exam is linked to the stored order by the value UpsertChannelMessage returned,
            // as text.
            var exam = Exams.SetUp(_host, "EX-MQ", order.ToString());
            // Added without Run: the sender answers ImagePublish commands by writing to the queue
            // through the writer and its BS004 handler.
            var sender = await Service.AddChannel(new ChannelInstance
            {
                Name = "image-to-mq",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                InBound = new InBoundSetting { Type = InBoundMethod.FsConnect, Content = Setting(new FsConnectCommandListenerSetting { MessageType = Telvevan.Core.CommandType.ImagePublish.ToString() }) },
                OutBound = new OutBoundSetting { Type = OutBoundMethod.IbmMqWriter, Content = Setting(mq) },
            });
            var folder = _host.NewFolder("mqin");

            // The ImagePublish command for the exam starts the sender; the reader channel is only
            // added afterwards and takes what the sender put.
            await _host.Post("httpinbound", new StringContent(JsonConvert.SerializeObject(new Telvevan.Core.FsConnectCommand { Type = Telvevan.Core.CommandType.ImagePublish, ExamUid = exam.ExamUID }), Encoding.UTF8, "application/json"));
            // The script joins three values of the parsed message; the expected "P-MQ|V-MQ|O-MQ"
            // are the values stored in the order, so the line shows the order's data went out with
            // the status and came back parsed.
            var files = await Run(new ChannelInstance
            {
                Name = "from-mq",
                Script = "message.Data.line = message.Data['患者ID'] + '|' + message.Data['就诊号'] + '|' + message.Data['医嘱'][0]['医嘱号'];",
                InBound = new InBoundSetting { Type = InBoundMethod.IbmMq, Content = Setting(mq) },
                OutBound = FileWriter(folder, "{{line}}", "bs004.txt"),
            }, folder, 1);
            // Added without Run, so it is stopped by hand.
            await Service.UpdateChannelStatus(sender.ID, ChannelStatus.Stop);

            Assert.Equal("P-MQ|V-MQ|O-MQ", files["bs004.txt"]);
            // The sender logged exactly one message, and that one succeeded.
            Assert.True(_host.Messages(sender.ID).Single().IsSuccess);
        }

        [Fact]
        public async Task NewIbmMqClientPutsTheScriptsMessageThatItsListenerTakes()
        {
            // One setting for both the outbound of to-mq7 and the inbound of from-mq7, so both use
            // the same queue.
            var mq = new IBMMQSetting { MQType = MQType.MQ7_0_0_4, Host = "mq7-" + _host.Database, Port = 1414, Channel = "SVRCONN", QueueManager = "QM7", QueueName = "ORDERS", CCSID = 1208, Interval = 1 };
            // The sender's response body is its ResponseTemplate, filled with the MQResult value
            // the outbound leaves in the message.
            var sender = await Service.AddChannel(new ChannelInstance
            {
                Name = "to-mq7",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Direct,
                Script = "message.Data.MQMessage = 'ORDER ' + message.Data.id;",
                ResponseTemplate = "{{MQResult}}",
                InBound = new InBoundSetting { Type = InBoundMethod.Http, Content = Setting(new HttpListenerSetting()) },
                OutBound = new OutBoundSetting { Type = OutBoundMethod.IBMMQ_New, Content = Setting(mq) },
            });
            var folder = _host.NewFolder("mq7in");

            // The script turns the posted id 9 into MQMessage "ORDER 9", which the outbound puts
            // on the queue.
            var response = await _host.Post($"drop/{sender.ID}", new StringContent("{\"id\":\"9\"}", Encoding.UTF8, "application/json"));
            var files = await Run(new ChannelInstance
            {
                Name = "from-mq7",
                InBound = new InBoundSetting { Type = InBoundMethod.IBMMQ_New, Content = Setting(mq) },
                OutBound = FileWriter(folder, "{{msg}}", "order.txt"),
            }, folder, 1);

            // MQResult renders as 48 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{48}$", await response.Content.ReadAsStringAsync());
            // The listener hands the message body to the outbound under the msg key.
            Assert.Equal("ORDER 9", files["order.txt"]);
        }

        [Fact]
        public async Task DicomWorklistItemsOfTodayArePolledAsMessages()
        {
            var ae = "MWL-" + _host.Database;
            var device = Directory.CreateDirectory(Path.Combine(Dicom.Network.Client.DicomClient.DeviceFolder("127.0.0.1", 104, ae), "worklist")).FullName;
            // One item scheduled today and one nine days earlier; the time filter must let only
            // ACC-1 through.
            foreach (var (accession, date) in new[] { ("ACC-1", DateTime.Today), ("ACC-OLD", DateTime.Today.AddDays(-9)) })
                File.WriteAllText(Path.Combine(device, accession + ".json"), JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    ["PatientName"] = "ROE^JANE",
                    ["PatientID"] = "P-MWL",
                    ["AccessionNumber"] = accession,
                    ["PatientSex"] = "F",
                    // Scheduled for this server's station (DICOM.StationAE/StationName), which the query asks for.
                    ["ScheduledProcedureStepSequence"] = new[] { new Dictionary<string, object> { ["Modality"] = "US", ["ScheduledStationAETitle"] = _host.Config.GetStringValue("DICOM.StationAE"), ["ScheduledStationName"] = _host.Config.GetStringValue("DICOM.StationName"), ["ScheduledProcedureStepStartDate"] = date.ToString("yyyyMMdd") } },
                }));
            var folder = _host.NewFolder("mwl");

            // The TimeFilter value is what restricts the query to today's date, as the single
            // expected file shows.
            var files = await Run(new ChannelInstance
            {
                Name = "mwl-poll",
                InBound = new InBoundSetting
                {
                    Type = InBoundMethod.Dicom,
                    Content = Setting(new DicomSetting { Host = "127.0.0.1", Port = 104, ServerAET = ae, ClientAET = "FSC", Interval = 1, Modality = "US: Ultrasound", EncodingName = "UTF8", TimeFilter = "今日" }),
                },
                OutBound = FileWriter(folder, "{{PatientName}} {{PatientID}} {{PatientSex}}", "{{ExternalId}}.txt"),
            }, folder, 1);

            // AccessionNumber becomes ExternalId and so names the file, and the sex code F is
            // rendered as Female.
            Assert.Equal(new Dictionary<string, string> { ["ACC-1.txt"] = "ROE^JANE P-MWL Female" }, files);
        }

        /// <summary>The message mapped onto a worklist and its patient, stored by the server's worklist service.</summary>
        [Fact]
        public async Task WorklistWriterMapsTheMessageOntoAWorklistForTheServer()
        {
            // The query right after the post has no wait, so it relies on Direct processing
            // finishing the outbound before the post returns.
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "drop-to-worklist",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Direct,
                EnableDetailLog = true,
                InBound = new InBoundSetting { Type = InBoundMethod.Http, Content = Setting(new HttpListenerSetting()) },
                OutBound = new OutBoundSetting
                {
                    Type = OutBoundMethod.WorklistWriter,
                    // As the editor's text box saves it (CRLF).
                    Content = Setting(new FsWorklistWriterSetting { PatientUpdateType = UpdateType.AddOrUpdate, WorklistUpdateType = UpdateType.AddOrUpdate, FieldMappings = "LASTNAME=name\r\nCODE=code\r\nDICOMACCESSIONNUMBER=accession\r\nTARGETDEVICE=#FS-1" }),
                },
            });

            // Each mapping line pairs a worklist field with a message key; the # value
            // TARGETDEVICE=#FS-1 is taken literally, as the expected TargetDevice FS-1 shows.
            await _host.Post($"drop/{channel.ID}", new StringContent("{\"name\":\"ROE^JANE\",\"code\":\"P-WLW\",\"accession\":\"ACC-W\"}", Encoding.UTF8, "application/json"));

            // Joins the stored worklist to its patient, found by code P-WLW; Single also requires
            // exactly one such row.
            Assert.Equal(("FS-1", "ROE^JANE"), _host.Server.Query<(string, string)>("select w.TargetDevice, p.LastName from fsconnect_worklist w join fsconnect_patient p on p.ID = w.PatientId where p.Code = 'P-WLW'").Single());
        }

        [Fact]
        public void WorklistWriterMappingTakesTheLastLineOfAKeyAndOnlyTheKeysOfItsNewText()
        {
            // Two lines for CODE: the later one, accession, wins.
            var setting = new FsWorklistWriterSetting { FieldMappings = "CODE=code\r\nCODE=accession" };
            Assert.Equal("accession", setting.TryGetMapping("CODE", out var code) ? code.MappedKey : null);

            // Setting new text drops the mappings read from the old text, so CODE is no longer
            // found.
            setting.FieldMappings = "LASTNAME=name";
            Assert.False(setting.TryGetMapping("CODE", out _));
        }

        [Fact]
        public async Task EsCloudCheckInsArePolledAndExamsArePublished()
        {
            // The fake cloud serves OpenID discovery, an empty key set, a token endpoint, one
            // started event and one check-in for that event; any other path gets {}.
            using (var cloud = new LocalHttpServer(r =>
            {
                switch (r.Path)
                {
                    case "/.well-known/openid-configuration":
                        // Issuer and endpoints are built from the request's server address, so
                        // discovery points back to this local server.
                        return (200, "application/json", JsonConvert.SerializeObject(new Dictionary<string, string> { ["issuer"] = r.Server, ["token_endpoint"] = r.Server + "/connect/token", ["jwks_uri"] = r.Server + "/.well-known/jwks" }));
                    case "/.well-known/jwks":
                        return (200, "application/json", "{\"keys\":[]}");
                    case "/connect/token":
                        return (200, "application/json", "{\"access_token\":\"cloud-token\",\"expires_in\":3600,\"token_type\":\"Bearer\"}");
                    case "/api/events":
                        return (200, "application/json", "{\"data\":[{\"id\":\"E1\",\"status\":\"Started\"}]}");
                    case "/api/events/E1/participations/checkin":
                        return (200, "application/json", "[{\"id\":\"C1\",\"name\":\"jon\"}]");
                    default:
                        return (200, "application/json", "{}");
                }
            }))
            {
                var folder = _host.NewFolder("escloud");
                // The check-in C1 becomes a message with the event ID and the setting's Device
                // added, giving "jon E1 FS-1".
                var files = await Run(new ChannelInstance
                {
                    Name = "escloud-worklist",
                    InBound = new InBoundSetting
                    {
                        Type = InBoundMethod.ESCloud,
                        Content = Setting(new ESCloudWorklistSettings { ESCloudAuthority = cloud.Url, ClientId = "fsc", ClientSecret = "s", Url = cloud.Url + "/api/events", Device = "FS-1", Interval = 1 }),
                    },
                    OutBound = FileWriter(folder, "{{name}} {{EventId}} {{TargetDevice}}", "{{id}}.txt"),
                }, folder, 1);
                Assert.Equal("jon E1 FS-1", files["C1.txt"]);
                // The events query carries paging, the Started status and the device code, and is
                // sent with the bearer token from /connect/token.
                Assert.Contains(cloud.Requests, r => r.Path == "/api/events" && r.Query == "?page=1&pageSize=100&status=Started&code=FS-1" && r.Authorization == "Bearer cloud-token");

                var exam = Exams.SetUp(_host, "EX-ESC");
                // Added without Run: the publisher answers ExamArrived commands by posting the
                // exam and the event status to the fake cloud.
                var publisher = await Service.AddChannel(new ChannelInstance
                {
                    Name = "exam-to-escloud",
                    Status = ChannelStatus.Running,
                    MessageProcessType = MessageProcessType.Queue,
                    InBound = new InBoundSetting { Type = InBoundMethod.FsConnect, Content = Setting(new FsConnectCommandListenerSetting { MessageType = Telvevan.Core.CommandType.ExamArrived.ToString() }) },
                    OutBound = new OutBoundSetting
                    {
                        Type = OutBoundMethod.ESCloud,
                        Content = Setting(new ESCloudExamPublisherSettings { ESCloudAuthority = cloud.Url, ClientId = "fsc", ClientSecret = "s", ExamPostUrl = cloud.Url + "/api/exams", EventPostUrl = cloud.Url + "/api/events/E1/status" }),
                    },
                });
                await _host.Post("httpinbound", new StringContent(JsonConvert.SerializeObject(new Telvevan.Core.FsConnectCommand { Type = Telvevan.Core.CommandType.ExamArrived, ExamUid = exam.ExamUID }), Encoding.UTF8, "application/json"));

                // Waits until the status post reaches the fake cloud, since the queued publisher
                // runs after the command post returns.
                var status = await Eventually(() => cloud.Requests.FirstOrDefault(r => r.Path == "/api/events/E1/status"), r => r != null);
                // The event is reported as Completed.
                Assert.Equal("{\"status\":\"Completed\"}", status?.Body);
                // The exam post carries the exam's UID under fsExamUid; Single also requires that
                // only one exam was posted.
                Assert.Contains("\"fsExamUid\":\"EX-ESC\"", cloud.Requests.Single(r => r.Path == "/api/exams").Body);
                // Added without Run, so it is stopped by hand.
                await Service.UpdateChannelStatus(publisher.ID, ChannelStatus.Stop);
            }
        }
    }
}
