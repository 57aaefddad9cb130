using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Autofac;
using log4net;
using Moq;
using Newtonsoft.Json.Linq;
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.Core.Messaging;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using Xunit;

namespace Telvevan.Plugins.Tests
{
    /// <summary>
    /// Each plugin is registered with the PluginManager as the server (WebApp) or the desktop
    /// (BootStrapper) registers it, and started by the event that program raises.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>The server's workspace (008 ServerWorkspace) over a temporary folder.</summary>
        class ServerWorkspace : Workspace, IServerWorkspace
        {
            public ServerWorkspace(DirectoryInfo root) : base(new ESLogger("plugins")) { Root = root; }
            public override DirectoryInfo Root { get; }
            public override DirectoryInfo ConfigRoot => GetFolder("conf");
            public DirectoryInfo BackupRoot => GetFolder("backup");
            public DirectoryInfo StagingRoot => GetFolder("staging");
            public DirectoryInfo DataSolutionRoot => GetFolder("ds");
            public DirectoryInfo MonitoringRoot => GetFolder("monitoring");
            public DirectoryInfo ContentRoot => GetFolder("content");
            public DirectoryInfo PublishRoot => GetFolder("publish");
            public DirectoryInfo DatabaseRoot => GetFolder("db");
            public DirectoryInfo ReportRoot => GetFolder("report");
        }

        private readonly ServerWorkspace _workspace = new ServerWorkspace(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvevan-plugins-" + Guid.NewGuid().ToString("N"))));
        private readonly Configuration _config = new Configuration();

        public void Dispose()
        {
            try { _workspace.Root.Delete(true); } catch (IOException) { }
        }

        /// <summary>
        /// The plugin manager over a container holding what PluginContext resolves; the ACL comes
        /// from the licence's module list, as ServiceManager.Activated applies it.
        /// </summary>
        private PluginManager Start(IPlugin plugin, string licensedModules, Action<ContainerBuilder> register = null)
        {
            var logger = new ESLogger("plugins");
            var acl = new AclManager(new ServiceManager(_config, logger), _config);
            acl.ApplyAcl(licensedModules);
            var builder = new ContainerBuilder();
            builder.RegisterInstance(LogManager.GetLogger("plugins")).As<ILog>();
            builder.RegisterInstance(logger).As<ILogger>();
            builder.RegisterInstance(_config).As<IConfiguration>();
            builder.RegisterInstance(new WebClient()).As<IWebClient>();
            builder.RegisterInstance(_workspace).As<IWorkspace>();
            builder.RegisterInstance(acl).As<IAclManager>();
            register?.Invoke(builder);
            var plugins = new PluginManager(new AutofacServiceContainer(builder.Build()));
            plugins.RegisterPlugin(plugin);
            return plugins;
        }

        private static async Task WaitUntil(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) await Task.Delay(100);
            Assert.True(done());
        }

        [Fact]
        public async Task AutoExport_OnIntegratedExamFiles_WritesJsonXmlAndJpegNamedByCodeInTheDateFolder()
        {
            var output = Path.Combine(_workspace.Root.FullName, "export");
            _config.SetValue("Plugin.AutoExport.ExportImage", true);
            _config.SetValue("Plugin.AutoExport.ExportXml", true);
            _config.SetValue("Plugin.AutoExport.ExportJson", true);
            _config.SetValue("Plugin.AutoExport.Output", output);
            _config.SetValue("Plugin.AutoExport.CreateSubFolder", true);
            _config.SetValue("ReportTemplate", "Reports/ExamReport.trdp");
            var plugins = Start(new AutoExportPlugin.Plugin(), "AutoExport");
            var date = new DateTime(2024, 3, 5, 10, 0, 0);
            object answer = "not called";

            await plugins.ExecuteEventType(PluginEventType.InternalMessage | PluginEventType.ExamFilesIntegrated,
                new Exam { ExamUID = "E1", Code = " P001 ", LastName = "Li", FirstName = "Lei", Date = date, StiffnessMedianValue = 52 }, o => answer = o);

            Assert.Null(answer);
            var folder = Path.Combine(output, "20240305");
            var json = JObject.Parse(File.ReadAllText(Path.Combine(folder, "P001.json")));
            Assert.Equal("E1", (string)json["UID"]);
            Assert.Equal("LiLei", (string)json["Name"]);
            Assert.Equal("5.2", XDocument.Load(Path.Combine(folder, "P001.xml")).Root.Element("StiffnessMedian").Value);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(folder, "P001.jpg")).Take(2));

            // A code that resolves outside the output folder writes nothing.
            await plugins.ExecuteEventType(PluginEventType.ExamFilesIntegrated, new Exam { ExamUID = "E2", Code = "../escaped", Date = date });
            Assert.False(File.Exists(Path.Combine(output, "escaped.json")));
            Assert.Equal(3, Directory.GetFiles(output, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public async Task FTPUpload_OnFileCreated_UploadsTheBackedUpExamFileAndEmptiesTheStaging()
        {
            using (var ftp = new FtpPeer())
            {
                _config.SetValue("Plugin.FTPUpload.Enabled", true);
                _config.SetValue("Plugin.FTPUpload.Server", ftp.Url);
                _config.SetValue("Plugin.FTPUpload.Username", "fvl");
                _config.SetValue("Plugin.FTPUpload.Password", "secret");
                _config.SetValue("Server.ExamMonitor.FibxFilter", "*.fibx");
                var content = new byte[] { 1, 2, 3, 4, 5 };
                File.WriteAllBytes(Path.Combine(_workspace.BackupRoot.FullName, "E1.fibx"), content);
                var plugins = Start(new FTPUploadPlugin.FTPUpload(), "FTP");
                object answer = null;

                await plugins.ExecuteEventType(PluginEventType.FileCreated, new Exam { Source = "E1.fibx" }, o => answer = o);

                Assert.Equal("OK", (string)JObject.FromObject(answer)["result"]);
                var staged = Path.Combine(_workspace.Root.FullName, "ftpstaging", "E1.fibx");
                await WaitUntil(() => !File.Exists(staged));
                Assert.Equal(content, ftp.Files["E1.fibx"]);
                Assert.Equal("fvl", ftp.User);
            }
        }

        [Fact]
        public async Task ESCloudGetPatientInfo_OnCustomer_CreatesTheCloudPatientThenUpdatesItByESCloudID()
        {
            using (var cloud = new HttpPeer(path => path == "/patients/P-7" ? "{\"ID\":7,\"FirstName\":\"王小明\",\"ReferenceCode\":\"ES-9\"}" : "null"))
            {
                _config.SetValue("Plugin.ESCloud.Enabled", true);
                _config.SetValue("Plugin.ESCloud.UrlPatientInfo", cloud.Url + "/patients");
                var local = new List<Patient>();
                var patients = new Mock<IPatientClientService>();
                patients.Setup(p => p.Query(It.IsAny<Expression<Func<Patient, bool>>>(), false))
                    .Returns((Expression<Func<Patient, bool>> q, bool d) => Task.FromResult(local.Where(q.Compile()).ToList().AsEnumerable()));
                patients.Setup(p => p.Create(It.IsAny<Patient>())).Returns((Patient p) => { p.ID = 100; local.Add(p); return Task.FromResult(p); });
                patients.Setup(p => p.Update(It.IsAny<Tuple<Patient, string>>())).ReturnsAsync(true);
                var plugins = Start(new ESCloudPlugin.ESCloudGetPatientInfo(), null, b => b.RegisterInstance(patients.Object).As<IPatientClientService>());
                var answers = new List<object>();
                var parameters = new Dictionary<string, object> { { "ESCloudID", "P-7" } };

                await plugins.ExecuteFirstEventType(PluginEventType.Customer, new Exam { Code = "P-7" }, answers.Add, parameters);
                await plugins.ExecuteFirstEventType(PluginEventType.Customer, new Exam { Code = "P-7" }, answers.Add, parameters);

                var created = Assert.Single(local);
                Assert.Equal(new[] { "ES-9", "7", "王", "小明" }, new[] { created.ESCloudID, created.Code, created.LastName, created.FirstName });
                patients.Verify(p => p.Update(It.Is<Tuple<Patient, string>>(t => t.Item1.ID == 100 && t.Item1.ESCloudID == "ES-9")), Times.Once);
                Assert.Equal(100, ((Patient)answers[1]).ID);
            }
        }

        [Fact]
        public async Task ESCloudSyncExam_OnExamFinished_CallsTheUploadUrlAndHandsBackTheAnswer()
        {
            using (var cloud = new HttpPeer(path => "{\"synced\":true}"))
            {
                _config.SetValue("Plugin.ESCloud.Enabled", true);
                var plugins = Start(new ESCloudPlugin.ESCloudSyncExam(), null);
                object answer = null;

                await plugins.ExecuteEventType(PluginEventType.ExamFinished, new Exam { ExamUID = "E1" }, o => answer = o,
                    new Dictionary<string, object> { { "uploadUrl", cloud.Url + "/sync?exam=E1" } });

                var request = cloud.NextRequest();
                Assert.Equal(("GET", "/sync?exam=E1"), (request.Method, request.PathAndQuery));
                Assert.True((bool)((JObject)((Response<object>)answer).Value)["synced"]);
            }
        }

        [Fact]
        public async Task AppTracker_OnConfigurationChange_PostsTheSettingsAsABase32JsonMessage()
        {
            using (var tracker = new HttpPeer(path => "{}"))
            {
                _config.SetValue("ServiceUrl", tracker.Url + "/track");
                _config.SetValue("Plugin.AutoExport.Output", "/srv/export");
                var plugins = Start(new AppTrackerPlugin.AppTracker(), null);

                await plugins.ExecuteEventType(PluginEventType.ConfigurationChange);

                var post = tracker.NextRequest();
                Assert.Equal(("POST", "/track"), (post.Method, post.PathAndQuery));
                // The plugin's own codec (010 ContentService): no CRC, no encryption flag, Base32 text.
                var message = (JObject)new ContentService<object>(new AesEncryptService(new StaticKeyProvider("00")), new Base32Converter(), BinaryEncoding<object>.Encodings)
                    .ParseMessage(post.Body, MessageParseSettings.NoCrcCheck, "Json");
                Assert.Equal("/srv/export", (string)message.SelectToken("AppConfig.Plugin.AutoExport.Output"));
                Assert.Null((string)message.SelectToken("LicenseInfo"));
            }
        }

        [Fact]
        public async Task AutoPrintReport_OnIntegratedExamFiles_PrintsOnlyWhenTheNewExamOptionIsOn()
        {
            _config.SetValue("Plugin.AutoPrint.Enabled", true);
            _config.SetValue("ReportTemplate", "Reports/ExamReport.trdp");
            var configService = new Mock<IConfigurationService>();
            configService.Setup(c => c.Get<LicenseModeEnum>("Reporting.Standard.LicenseModel")).ReturnsAsync(LicenseModeEnum.Basic);
            var plugins = Start(new AutoPrintReportPlugin.AutoPrintReport(), "AP", b => b.RegisterInstance(configService.Object).As<IConfigurationService>());
            var exam = new Exam { ExamUID = "E1", LastName = "Li", Organ = Organ.Liver };
            var results = new List<Dictionary<string, bool>>();
            var newExam = PluginEventType.InternalMessage | PluginEventType.ExamFilesIntegrated;

            await plugins.ExecuteEventType(newExam, exam, o => results.Add((Dictionary<string, bool>)o));
            _config.SetValue("Plugin.AutoExport.OptionsNewExam", true);
            await plugins.ExecuteEventType(newExam, exam, o => results.Add((Dictionary<string, bool>)o));

            Assert.Empty(results[0]);
            // The report is rendered and sent to the default printer; this machine has none, so
            // the print ends in the plugin's error entry.
            var printed = Assert.Single(results[1]);
            Assert.StartsWith("打印错误", printed.Key);
            Assert.False(printed.Value);
        }

        [Fact]
        public async Task BindExamPatient_OnNewExamArrived_CreatesThePatientByCodeAndAssignsTheExam()
        {
            _config.SetValue("Plugin.BindExamPatient.Enabled", true);
            var patients = new Mock<IPatientService>();
            patients.Setup(p => p.Query(It.IsAny<Expression<Func<Patient, bool>>>(), false)).ReturnsAsync(Enumerable.Empty<Patient>());
            patients.Setup(p => p.Create(It.IsAny<Patient>())).Returns((Patient p) => { p.ID = 42; return Task.FromResult(p); });
            var exams = new Mock<IExamService>();
            exams.Setup(e => e.AssignToPatient("E1", 42, It.IsAny<Tuple<UserInfo, string>>())).ReturnsAsync(true);
            var user = new UserInfo { ID = "7" };
            var users = Mock.Of<IUserManager>(u => u.CurrentUser == user);
            var plugins = Start(new BindExamPatientPlugin.BindExamPatient(), "AB", b =>
            {
                b.RegisterInstance(patients.Object).As<IPatientService>();
                b.RegisterInstance(exams.Object).As<IExamService>();
                b.RegisterInstance(users).As<IUserManager>();
            });
            object answer = null;

            await plugins.ExecuteEventType(PluginEventType.NewExamArrived, new Exam { ExamUID = "E1", Code = "C-1", LastName = "Wang", Weight = 72500 }, o => answer = o);

            patients.Verify(p => p.Create(It.Is<Patient>(n => n.Code == "C-1" && n.LastName == "Wang" && n.Weight == 72.5)));
            exams.Verify(e => e.AssignToPatient("E1", 42, It.Is<Tuple<UserInfo, string>>(t => t.Item1 == user)));
            Assert.Equal("42", ((Exam)answer).PatientId);
        }
    }
}
