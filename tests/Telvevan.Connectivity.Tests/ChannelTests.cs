/*
 * Builds channels through IConnectivityService as the admin screens do, and feeds them through the
 * server's drop/{id} and httpinbound routes or over MLLP sockets. It then checks what each
 * outbound produced: a file, a database row, an HTTP request, an HL7 message, a DICOM store or a
 * queued calling item. Tests on direct channels check the results as soon as the post returns.
 * Tests on queue channels get their answer first and wait through Eventually for the processing
 * that follows. Local peers play the remote side: LocalHttpServer, TcpListener loops that speak
 * MLLP framing, and a device folder for DICOM. Exams seeds the exam, patient and worklist rows and
 * a report image for the FsConnect tests.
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
using Telvevan.FibroViewLite.Connectivity.Model;
using Xunit;
using static Telvevan.Connectivity.Tests.ConnectivityHost;

namespace Telvevan.Connectivity.Tests
{
    /// <summary>
    /// Channels fed by the server itself (HTTP drop, httpinbound commands, MLLP) and the outbound
    /// processors that answer at once (file, DB, HTTP, MLLP, DICOM report), each created through the
    /// 021 connectivity proxy as the admin screens create them.
    /// </summary>
    [Collection("connectivity")]
    public class ChannelTests
    {
        private readonly ConnectivityHost _host;

        public ChannelTests(ConnectivityHost host) => _host = host;

        private IConnectivityService Service => _host.Get<IConnectivityService>();

        /// <summary>
        /// Builds an HTTP listener inbound taking JSON; its Content is built by ConnectivityHost's
        /// Setting from the listener settings.
        /// </summary>
        private static InBoundSetting HttpDrop() => new InBoundSetting { Type = InBoundMethod.Http, Content = Setting(new HttpListenerSetting { ContentType = Telvevan.FibroViewLite.Connectivity.Model.ContentTypes.Json }) };

        /// <summary>
        /// Posts the anonymous object as JSON to the channel's drop route and returns the raw
        /// response for the caller to read.
        /// </summary>
        private Task<HttpResponseMessage> Drop(int channelId, object body) =>
            _host.Post($"drop/{channelId}", new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));

        [Fact]
        public async Task HttpDropRunsScriptWritesFileAndAnswersFromTheResponseTemplate()
        {
            // A fresh out folder under the workspace root receives the file the writer produces.
            var folder = Directory.CreateDirectory(Path.Combine(_host.Workspace.Root.FullName, "out")).FullName;
            // The file writer renders both the relative path and the content from the message, and
            // SkipWriteAccessCheck is set for the local folder.
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "drop-to-file",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Direct,
                Script = "message.Data.name = message.Data.name.toUpperCase();",
                ResponseTemplate = "Hello {{name}}",
                InBound = HttpDrop(),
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

            // The script runs before the response template and the file writer, so both see the
            // upper-cased name: abc becomes ABC, which gives Hello ABC, the file ABC.txt and the
            // content patient ABC.
            var response = await Drop(channel.ID, new { name = "abc" });

            Assert.Equal("Hello ABC", await response.Content.ReadAsStringAsync());
            Assert.Equal("patient ABC", File.ReadAllText(Path.Combine(folder, "ABC.txt")));
            // The channel's only stored message must be marked successful once the drop call has
            // returned.
            Assert.True(_host.Messages(channel.ID).Single().IsSuccess);
        }

        [Fact]
        public async Task HttpDropInQueueModeAnswersAtOnceAndTheDbWriterInsertsTheRow()
        {
            // The target table is created in the test database for this test alone.
            _host.Execute("create table drop_rows (name varchar(40), age int)");
            // In queue mode the response template is rendered straight away, while the DB writer
            // inserts the row later.
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "drop-queue-to-db",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                ResponseTemplate = "queued {{name}}",
                InBound = HttpDrop(),
                OutBound = new OutBoundSetting
                {
                    Type = OutBoundMethod.DbWriter,
                    Content = Setting(new DbConnectionSetting
                    {
                        ConnectionString = _host.ConnectionString(_host.Database),
                        DbProvider = DbType.MySQL,
                        SqlScript = "insert into drop_rows(name, age) values(@name, @age)",
                        StoredProcedureArguments = new Telerik.Windows.Data.ObservableItemCollection<StoredProcedureArgument>
                        {
                            new StoredProcedureArgument { ArgumentName = "@name", ArgumentType = System.Data.DbType.String, ParameterDirection = System.Data.ParameterDirection.Input, ArgumentMapping = "{{name}}" },
                            new StoredProcedureArgument { ArgumentName = "@age", ArgumentType = System.Data.DbType.Int32, ParameterDirection = System.Data.ParameterDirection.Input, ArgumentMapping = "{{age}}" },
                        },
                    }),
                },
            });

            // Each stored-procedure argument is mapped from the body through a template, so name
            // ann and age 41 bind as @name and @age and read back as ann:41.
            var response = await Drop(channel.ID, new { name = "ann", age = 41 });

            Assert.Equal("queued ann", await response.Content.ReadAsStringAsync());
            var rows = await Eventually(() => _host.Query<string>(_host.Database, "select concat(name, ':', age) from drop_rows").ToList(), r => r.Count > 0);
            Assert.Equal(new[] { "ann:41" }, rows);
            // Marking the message successful can lag behind the insert, so that status is waited
            // for as well.
            Assert.True((await Eventually(() => _host.Messages(channel.ID), m => m.Single().IsSuccess == true)).Single().IsSuccess);
        }

        [Fact]
        public async Task ScriptQueryRefusesADropStatement()
        {
            // kept_rows gets one row, which must survive the channel's script.
            _host.Execute("create table kept_rows (name varchar(40)); insert into kept_rows values ('ann');");
            // The script asks util.QueryScale to run a drop statement against the test database;
            // the table and its row are expected to remain afterwards.
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "drop-query-scale",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Direct,
                Script = $"util.QueryScale('drop table kept_rows', '{_host.ConnectionString(_host.Database)}', 'mysql');",
                InBound = HttpDrop(),
                OutBound = new OutBoundSetting { Type = OutBoundMethod.None, Content = "{}" },
            });

            await Drop(channel.ID, new { name = "ann" });

            Assert.Equal(new[] { "ann" }, _host.Query<string>(_host.Database, "select name from kept_rows"));
        }

        [Fact]
        public async Task HttpSenderSendsTheRenderedRequestAndChecksTheAnswer()
        {
            // LocalHttpServer answers every request with status 200 and a JSON body whose ok is
            // true, and records each request it gets.
            using (var peer = new LocalHttpServer(r => (200, "application/json", "{\"ok\":true}")))
            {
                // The sender renders the URL and body from the dropped message. Bearer
                // authentication sends the fixed token, and AssertScript checks that ok is true in
                // the structured answer.
                var channel = await Service.AddChannel(new ChannelInstance
                {
                    Name = "drop-to-http",
                    Status = ChannelStatus.Running,
                    MessageProcessType = MessageProcessType.Direct,
                    InBound = HttpDrop(),
                    OutBound = new OutBoundSetting
                    {
                        Type = OutBoundMethod.HttpSender,
                        Content = Setting(new HttpSetting
                        {
                            Url = peer.Url + "/orders/{{id}}",
                            Verb = Telvevan.FibroViewLite.Connectivity.Model.HttpVerbs.POST,
                            ContentType = Telvevan.FibroViewLite.Connectivity.Model.ContentTypes.APPLICATION_JSON,
                            ContentText = "{\"patient\":\"{{name}}\"}",
                            AuthType = Telvevan.FibroViewLite.Connectivity.Model.HttpAuthTypes.Bearer,
                            AuthToken = "t0k",
                            AssertScript = "$.StructContent.ok == true",
                        }),
                    },
                });

                await Drop(channel.ID, new { id = "7", name = "ann" });

                var request = peer.Requests.Single();
                // id 7 fills /orders/{{id}}, so the recorded request is a POST to /orders/7 with
                // the token after Bearer.
                Assert.Equal("POST /orders/7 Bearer t0k", $"{request.Method} {request.Path} {request.Authorization}");
                Assert.Equal("{\"patient\":\"ann\"}", request.Body);
                // Success depends on the assert script passing against the peer's answer.
                Assert.True(_host.Messages(channel.ID).Single().IsSuccess);
            }
        }

        [Fact]
        public async Task MllpListenerAcknowledgesAndQueuesTheMessage()
        {
            // The port is chosen before the channel is created so the MLLP listener can be told to
            // bind it.
            int port = FreePort();
            // A queue channel listening on MLLP with UTF-8, and no outbound.
            var channel = await Service.AddChannel(new ChannelInstance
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

            // The listener binds once it has looked up its ACK template through the server's API.
            var client = await Eventually(() => { try { return new NHapiTools.Base.Net.SimpleMLLPClient("127.0.0.1", port, Encoding.UTF8); } catch (SocketException) { return null; } }, c => c != null, 10);
            string ack;
            // MSG42 is the message control ID in the sent header, and the ACK must refer to it.
            using (client)
                ack = client.SendHL7Message("MSH|^~\\&|HIS|H1|FS|F1|20240101120000||ADT^A01|MSG42|P|2.4\rPID|1||P-7||DOE^JOHN\r");

            // The acknowledgement must accept the message (AA) and echo the control ID MSG42 in
            // its MSA segment.
            Assert.Contains("MSA|AA|MSG42", ack);
            // The ACK header swaps the sender fields, so HIS/H1, the original sending application
            // and facility, appears as the receiving ones.
            Assert.Contains("|FS|VelmeTec|HIS|H1|", ack);
            // The stored message is processed after the ACK is sent, so its success is waited for.
            var stored = (await Eventually(() => _host.Messages(channel.ID), m => m.FirstOrDefault()?.IsSuccess == true)).FirstOrDefault();
            Assert.True(stored?.IsSuccess);
            Assert.Contains("MSG42", stored.RawMessage);
        }

        [Fact]
        public async Task MllpListenerArchivesEachOfTwoMessagesSentAtOnce()
        {
            int port = FreePort();
            await Service.AddChannel(new ChannelInstance
            {
                Name = "mllp-in-archive",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                InBound = new InBoundSetting { Type = InBoundMethod.MLLP, Content = JsonConvert.SerializeObject(new MLLPConnectionSetting { Port = port, ClientReceiveEncoding = "UTF-8", ACKTemplateID = "none" }) },
                OutBound = new OutBoundSetting { Type = OutBoundMethod.None, Content = "{}" },
            });

            // Two senders at once, so both messages arrive within the same second.
            await Task.WhenAll(new[] { "ARC-1", "ARC-2" }.Select(id => Task.Run(async () =>
            {
                // Each sender retries until the listener has bound, then sends a message whose
                // control ID is ARC-1 or ARC-2.
                using (var client = await Eventually(() => { try { return new NHapiTools.Base.Net.SimpleMLLPClient("127.0.0.1", port, Encoding.UTF8); } catch (SocketException) { return null; } }, c => c != null, 10))
                    client.SendHL7Message($"MSH|^~\\&|HIS|H1|FS|F1|20240101120000||ADT^A01|{id}|P|2.4\rPID|1||P-7||DOE^JOHN\r");
            })));

            // Archived inbound messages are expected under the backup root, in Inbound and a
            // folder named after today's date as yyyyMMdd.
            var folder = Path.Combine(_host.Workspace.BackupRoot.FullName, "Inbound", DateTime.Today.ToString("yyyyMMdd"));
            // Counts the files that contain an ARC- control ID; both messages must have their own
            // file, so two arriving within the same second may not overwrite each other.
            var archived = await Eventually(() => Directory.Exists(folder) ? Directory.GetFiles(folder).Count(f => File.ReadAllText(f).Contains("|ARC-")) : 0, n => n >= 2, 5);
            Assert.Equal(2, archived);
        }

        [Fact]
        public async Task MllpSenderSendsTheTemplatedMessageToTheHl7Server()
        {
            // The template's {{id}}, {{code}} and {{name}} are filled from the dropped JSON, and
            // the ^ in DOE^ANN passes through as the HL7 component separator.
            var template = await _host.Get<IMessageTemplateService>().Create(new MessageTemplate
            {
                TemplateID = Guid.NewGuid().ToString(),
                TemplateName = "adt-a08",
                TemplateText = "MSH|^~\\&|FS|F1|HIS|H1|||ADT^A08|{{id}}|P|2.4\rPID|1||{{code}}||{{name}}",
                TemplateEngine = Telvevan.Core.Enums.TemplateEngineType.DotLiquid,
                ContentType = Telvevan.Core.Connectivity.ContentTypes.HL7v2,
            });
            // A TcpListener on a free loopback port plays the HL7 server.
            var server = new TcpListener(System.Net.IPAddress.Loopback, 0);
            server.Start();
            var received = Task.Run(() =>
            {
                using (var socket = server.AcceptTcpClient())
                {
                    var stream = socket.GetStream();
                    var message = new MemoryStream();
                    int b;
                    // MLLP frames a message between the start byte 0x0B and the end byte 0x1C; the
                    // loop keeps every byte except 0x0B until 0x1C or the end of the stream.
                    while ((b = stream.ReadByte()) >= 0 && b != 0x1C)
                        if (b != 0x0B)
                            message.WriteByte((byte)b);
                    // Consumes the carriage return that follows 0x1C in an MLLP frame.
                    stream.ReadByte();
                    // A framed ACK that accepts the message, so the sender can mark it successful.
                    var ack = Encoding.UTF8.GetBytes("\x0bMSH|^~\\&|HIS|H1|FS|F1|||ACK|1|P|2.4\rMSA|AA|M-5\r\x1c\r");
                    stream.Write(ack, 0, ack.Length);
                    return Encoding.UTF8.GetString(message.ToArray());
                }
            });
            try
            {
                var channel = await Service.AddChannel(new ChannelInstance
                {
                    Name = "drop-to-mllp",
                    Status = ChannelStatus.Running,
                    MessageProcessType = MessageProcessType.Direct,
                    InBound = HttpDrop(),
                    OutBound = new OutBoundSetting
                    {
                        Type = OutBoundMethod.MLLPSender,
                        Content = Setting(new MLLPConnectionSetting { Host = "127.0.0.1", Port = ((System.Net.IPEndPoint)server.LocalEndpoint).Port, ClientReceiveEncoding = "UTF-8", MessageTemplateID = template.TemplateID }),
                    },
                });

                await Drop(channel.ID, new { id = "M-5", code = "P-5", name = "DOE^ANN" });

                // Awaiting the peer's task gives the received text without its framing bytes,
                // which must equal the rendered template.
                Assert.Equal("MSH|^~\\&|FS|F1|HIS|H1|||ADT^A08|M-5|P|2.4\rPID|1||P-5||DOE^ANN", await received);
                Assert.True(_host.Messages(channel.ID).Single().IsSuccess);
            }
            finally
            {
                // The listener is stopped in finally, so its port is released even when an
                // assertion fails.
                server.Stop();
            }
        }

        [Fact]
        public async Task MllpSenderWhosePeerClosesWithoutAnAckMarksTheMessageFailed()
        {
            var server = new TcpListener(System.Net.IPAddress.Loopback, 0);
            server.Start();
            // This peer reads up to the end byte and then closes the connection without sending an
            // ACK.
            var closed = Task.Run(() =>
            {
                using (var socket = server.AcceptTcpClient())
                {
                    var stream = socket.GetStream();
                    int b;
                    while ((b = stream.ReadByte()) >= 0 && b != 0x1C) { }
                }
            });
            try
            {
                var channel = await Service.AddChannel(new ChannelInstance
                {
                    Name = "drop-to-mllp-no-ack",
                    Status = ChannelStatus.Running,
                    MessageProcessType = MessageProcessType.Direct,
                    InBound = HttpDrop(),
                    OutBound = new OutBoundSetting
                    {
                        Type = OutBoundMethod.MLLPSender,
                        Content = Setting(new MLLPConnectionSetting { Host = "127.0.0.1", Port = ((System.Net.IPEndPoint)server.LocalEndpoint).Port, ClientReceiveEncoding = "UTF-8" }),
                    },
                });

                // No template is set on this sender, and the HL7 text travels in the HL7Message
                // field of the dropped JSON.
                await Drop(channel.ID, new { HL7Message = "MSH|^~\\&|FS|F1|HIS|H1|||ADT^A08|M-6|P|2.4" });
                // Waits until the peer has closed before the message status is read.
                await closed;

                // A closed connection with no ACK is expected to leave the message marked as
                // failed.
                Assert.False(_host.Messages(channel.ID).Single().IsSuccess);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task FsConnectReportCommandOnHttpInboundIsStoredAsDicomReport()
        {
            // Seeds the patient P-EX-DCM, the worklist WL-EX-DCM and the exam EX-DCM, together
            // with a report image.
            var exam = Exams.SetUp(_host, "EX-DCM");
            // Stored objects are read from the store subfolder of the folder that
            // DicomClient.DeviceFolder names for this host, port and AET, and the AET includes the
            // database name.
            var device = Directory.CreateDirectory(Dicom.Network.Client.DicomClient.DeviceFolder("127.0.0.1", 11112, "PACS-" + _host.Database)).FullName;
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "report-to-pacs",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                InBound = new InBoundSetting { Type = InBoundMethod.FsConnect, Content = Setting(new FsConnectCommandListenerSetting { MessageType = Telvevan.Core.CommandType.ReportPublish.ToString() }) },
                OutBound = new OutBoundSetting
                {
                    Type = OutBoundMethod.DicomReporter,
                    Content = Setting(new DicomSetting { Host = "127.0.0.1", Port = 11112, ServerAET = "PACS-" + _host.Database, ClientAET = "FSC", Modality = "OT" }),
                },
            });

            // A ReportPublish command carries a JPEG as jpeg: followed by Base64 in Parameter; the
            // route answers true and the queue channel processes it later.
            var response = await _host.Post("httpinbound", new StringContent(JsonConvert.SerializeObject(new Telvevan.Core.FsConnectCommand
            {
                Type = Telvevan.Core.CommandType.ReportPublish,
                ExamUid = exam.ExamUID,
                Parameter = "jpeg:" + Exams.JpegBase64(),
            }), Encoding.UTF8, "application/json"));

            Assert.Equal("true", await response.Content.ReadAsStringAsync());
            var store = Path.Combine(device, "store");
            var stored = await Eventually(() => Directory.Exists(store) ? Directory.GetFiles(store).Select(File.ReadAllText).ToList() : new List<string>(), f => f.Count > 0);
            // Stopping the channel ends its listening for ReportPublish commands once the stored
            // file has been seen.
            await Service.UpdateChannelStatus(channel.ID, ChannelStatus.Stop);
            // The single stored DICOM file must contain the patient code that Exams.SetUp gave the
            // exam.
            Assert.Contains("P-EX-DCM", stored.Single());
        }

        [Fact]
        public async Task FsConnectScoreCommandOfAWorklistWithoutBatchProcessRowReachesTheOutbound()
        {
            // Seeds the exam; the score record below is linked to its patient through the patient
            // code only.
            var exam = Exams.SetUp(_host, "EX-SCORE");
            // A score calculated without a worklist: no batch-process row carries the exam's worklist.
            _host.Execute("insert into score_calculation_record (PatientID, ExamUID, CreateTime) select ID, @examUid, UTC_TIMESTAMP() from fsconnect_patient where Code=@code",
                new { examUid = exam.ExamUID, code = "P-" + exam.ExamUID });
            // The new record's ID is what the PublishScoreReport command carries.
            var recordId = _host.Query<int>(_host.Database, "select ID from score_calculation_record where ExamUID=@examUid", new { examUid = exam.ExamUID }).Single();
            var folder = _host.NewFolder("score");
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "score-to-file",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Queue,
                InBound = new InBoundSetting { Type = InBoundMethod.FsConnect, Content = Setting(new FsConnectCommandListenerSetting { MessageType = Telvevan.Core.CommandType.PublishScoreReport.ToString() }) },
                OutBound = FileWriter(folder, "{{EXAMUID}}", "score.txt"),
            });

            await _host.Post("httpinbound", new StringContent(JsonConvert.SerializeObject(new Telvevan.Core.FsConnectCommand { Type = Telvevan.Core.CommandType.PublishScoreReport, ExamUid = exam.ExamUID, RecordId = recordId }), Encoding.UTF8, "application/json"));
            // Either final status ends the wait, so the assertion below sees the outcome instead
            // of a message still in progress.
            var stored = await Eventually(() => _host.Messages(channel.ID), m => m.Any(x => x.Status == JobStatus.Success || x.Status == JobStatus.Error));
            await Service.UpdateChannelStatus(channel.ID, ChannelStatus.Stop);

            Assert.True(stored.Single().IsSuccess);
            Assert.Equal("EX-SCORE", File.ReadAllText(Path.Combine(folder, "score.txt")));
        }

        [Fact]
        public async Task ScriptQueuesAHisCallThatTheClientsPull()
        {
            // The script passes the worklist UID, content text, location and further fields to
            // util.QueueCallingItem, and the location room 3 appears in the result below.
            var channel = await Service.AddChannel(new ChannelInstance
            {
                Name = "calling",
                Status = ChannelStatus.Running,
                MessageProcessType = MessageProcessType.Direct,
                Script = "util.QueueCallingItem(message.Data.wl, 'please come in ' + message.Data.name, 'room 3', 'EV-1', message.Data.name, 'C-1', 'A12', '');",
                InBound = HttpDrop(),
                OutBound = new OutBoundSetting { Type = OutBoundMethod.None, Content = "{}" },
            });
            var calling = _host.Get<IHISCallingServiceProxy>();

            await Drop(channel.ID, new { wl = "WL-3", name = "LI LEI" });
            // A second item is queued directly through the proxy, without a location.
            Assert.True(await calling.Queue(new CallingItem { WorklistUid = "WL-4", Content = "next", TimeStamp = DateTimeOffset.Now }));

            var items = (await calling.Dequeue()).ToList();
            // Dequeue returns both items in the order they were queued, and the proxied item's
            // unset Location prints as an empty string.
            Assert.Equal(new[] { "WL-3:please come in LI LEI:room 3", "WL-4:next:" }, items.Select(i => $"{i.WorklistUid}:{i.Content}:{i.Location}"));
            // Items are removed when dequeued, so a second call returns nothing.
            Assert.Empty(await calling.Dequeue());
        }
    }

    /// <summary>An exam of the server (exam, its patient and worklist rows), with its report image in the content root.</summary>
    internal static class Exams
    {
        /// <summary>
        /// Keys every row by examUid: patient code P-{examUid}, worklist WL-{examUid} and exam
        /// source {examUid}.fibx.
        /// </summary>
        public static Exam SetUp(ConnectivityHost host, string examUid, string worklistMessageId = null)
        {
            host.Execute("insert into fsconnect_patient (Code, FirstName, LastName, Gender) values (@code, 'JANE', 'DOE', @gender)", new { code = "P-" + examUid, gender = (int)Gender.Female });
            // The patient's ID is read back by its code, which links the worklist and exam rows to
            // it.
            var patientId = host.Query<int>(host.Database, "select ID from fsconnect_patient where Code=@code", new { code = "P-" + examUid }).Single();
            // worklistMessageId is stored as MessageId and stays null when not given.
            host.Execute("insert into fsconnect_worklist (Uid, ExamUid, PatientId, MessageId, TimeArrival) values (@wl, @examUid, @patientId, @worklistMessageId, UTC_TIMESTAMP())",
                new { wl = "WL-" + examUid, examUid, patientId, worklistMessageId });
            host.Execute("insert into exam (ExamUID, PatientId, WorklistUid, Source, Date, Code, FirstName, LastName) values (@examUid, @patientId, @wl, @source, UTC_TIMESTAMP(), @code, 'JANE', 'DOE')",
                new { examUid, patientId, wl = "WL-" + examUid, source = examUid + ".fibx", code = "P-" + examUid });
            // The report image goes into a folder named after the exam UID under the content root,
            // as ImageReport.png holding the JPEG from JpegBase64.
            var folder = Directory.CreateDirectory(Path.Combine(host.Workspace.ContentRoot.FullName, examUid)).FullName;
            File.WriteAllBytes(Path.Combine(folder, "ImageReport.png"), Convert.FromBase64String(JpegBase64()));
            // Only the exam UID and the worklist UID are set on the returned exam.
            return new Exam { ExamUID = examUid, WorklistUid = "WL-" + examUid };
        }

        public static string JpegBase64()
        {
            // A 4 by 3 bitmap with one red pixel at (1, 1), saved as JPEG and returned as Base64.
            using (var bitmap = new System.Drawing.Bitmap(4, 3))
            using (var stream = new MemoryStream())
            {
                bitmap.SetPixel(1, 1, System.Drawing.Color.Red);
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
