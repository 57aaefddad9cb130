/*
 * Drives plugins through a PluginManager built over an Autofac container of the services a plugin
 * context resolves, a temporary workspace and one Configuration object, raising events as the host
 * programs do. Each test sets configuration keys, calls Start, may register more plugins on the
 * returned manager, and then raises events with a callback that collects the plugins' answers.
 * HttpPeer stands in for remote HTTP services and records each request, so a test can check its
 * method, path and body. xUnit builds a new instance of the class for each test, so each test gets
 * its own folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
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
            /// <summary>
            /// Root is the folder passed in; each other root is whatever GetFolder returns for its
            /// short name.
            /// </summary>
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

        /// <summary>
        /// The folder name carries a GUID in "N" form (32 hex digits, no dashes), so concurrent or
        /// repeated runs never share files.
        /// </summary>
        private readonly ServerWorkspace _workspace = new ServerWorkspace(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvevan-plugins-" + Guid.NewGuid().ToString("N"))));
        /// <summary>
        /// This same instance is registered as IConfiguration, so keys a test sets on it are the
        /// ones the plugins read.
        /// </summary>
        private readonly Configuration _config = new Configuration();

        public void Dispose()
        {
            // Deletes recursively; an IOException, such as a file still held open, is swallowed so
            // cleanup cannot fail a test that passed.
            try { _workspace.Root.Delete(true); } catch (IOException) { }
        }

        /// <summary>
        /// The plugin manager over a container holding what PluginContext resolves; the ACL is the one
        /// ServiceManager.Activated applies from the licence: none here (no licence).
        /// </summary>
        private PluginManager Start(IPlugin plugin, Action<ContainerBuilder> register = null)
        {
            // The registrations below are the services a plugin context resolves: both loggers,
            // configuration, web client, workspace and ACL manager.
            var logger = new ESLogger("plugins");
            var builder = new ContainerBuilder();
            builder.RegisterInstance(LogManager.GetLogger("plugins")).As<ILog>();
            builder.RegisterInstance(logger).As<ILogger>();
            builder.RegisterInstance(_config).As<IConfiguration>();
            builder.RegisterInstance(new WebClient()).As<IWebClient>();
            builder.RegisterInstance(_workspace).As<IWorkspace>();
            // The ServiceManager here has no licence to apply, so the ACL grants no licensed
            // feature; the first test depends on this.
            builder.RegisterInstance(new AclManager(new ServiceManager(_config, logger), _config)).As<IAclManager>();
            // Callers add their mocks after the defaults; in Autofac the last registration of a
            // service is the one resolved.
            register?.Invoke(builder);
            // Building the container fixes its registrations, so anything a plugin resolves must
            // be registered before this call.
            var plugins = new PluginManager(new AutofacServiceContainer(builder.Build()));
            plugins.RegisterPlugin(plugin);
            return plugins;
        }

        /// <summary>
        /// The plugins a licence grants (AutoExport, FTP upload, auto print, bind exam patient: AclEnum AE, FTP, AP,
        /// AB): without a licence the events that start them run none, so nothing is exported, uploaded, printed or bound.
        /// </summary>
        [Fact]
        public async Task LicensedPlugins_WithoutALicence_DoNotRunOnTheirEvents()
        {
            // The export folder is only named and never created, so its absence after the events
            // shows AutoExport wrote nothing.
            var output = Path.Combine(_workspace.Root.FullName, "export");
            _config.SetValue("Plugin.AutoExport.Output", output);
            // Every plugin is switched on in configuration, so only the missing licence can keep
            // them from running.
            _config.SetValue("Plugin.FTPUpload.Enabled", true);
            _config.SetValue("Plugin.AutoPrint.Enabled", true);
            _config.SetValue("Plugin.AutoExport.OptionsNewExam", true);
            _config.SetValue("Plugin.BindExamPatient.Enabled", true);
            // With no setups the mock still records every call, and VerifyNoOtherCalls at the end
            // fails if any plugin used it.
            var patients = new Mock<IPatientService>();
            var plugins = Start(new AutoExportPlugin.Plugin(), b => b.RegisterInstance(patients.Object).As<IPatientService>());
            plugins.RegisterPlugin(new FTPUploadPlugin.FTPUpload());
            plugins.RegisterPlugin(new AutoPrintReportPlugin.AutoPrintReport());
            plugins.RegisterPlugin(new BindExamPatientPlugin.BindExamPatient());
            var answers = new List<object>();
            var exam = new Exam { ExamUID = "E1", Code = "C-1", Source = "E1.fibx", Date = new DateTime(2024, 3, 5) };

            // The two event types are OR-ed into one value, so a single call raises both.
            await plugins.ExecuteEventType(PluginEventType.InternalMessage | PluginEventType.ExamFilesIntegrated, exam, answers.Add);
            await plugins.ExecuteEventType(PluginEventType.FileCreated, exam, answers.Add);

            // Three checks, one per effect: no plugin called back, none created the output folder,
            // and none touched the patient service.
            Assert.Empty(answers);
            Assert.False(Directory.Exists(output));
            patients.VerifyNoOtherCalls();
        }

        [Fact]
        public async Task ESCloudGetPatientInfo_OnCustomer_CreatesTheCloudPatientThenUpdatesItByESCloudID()
        {
            // Only the path /patients/P-7 gets patient JSON; every other path gets null, so the
            // plugin must build exactly that URL from UrlPatientInfo and the ESCloudID parameter.
            using (var cloud = new HttpPeer(path => path == "/patients/P-7" ? "{\"ID\":7,\"FirstName\":\"王小明\",\"ReferenceCode\":\"ES-9\"}" : "null"))
            {
                _config.SetValue("Plugin.ESCloud.Enabled", true);
                _config.SetValue("Plugin.ESCloud.UrlPatientInfo", cloud.Url + "/patients");
                var local = new List<Patient>();
                var patients = new Mock<IPatientClientService>();
                // Query compiles the given expression and runs it over the local list, so the
                // second event finds the patient the first one created.
                patients.Setup(p => p.Query(It.IsAny<Expression<Func<Patient, bool>>>(), false))
                    .Returns((Expression<Func<Patient, bool>> q, bool d) => Task.FromResult(local.Where(q.Compile()).ToList().AsEnumerable()));
                // Create assigns ID 100 and stores the patient; the Update check below looks for
                // that ID.
                patients.Setup(p => p.Create(It.IsAny<Patient>())).Returns((Patient p) => { p.ID = 100; local.Add(p); return Task.FromResult(p); });
                patients.Setup(p => p.Update(It.IsAny<Tuple<Patient, string>>())).ReturnsAsync(true);
                var plugins = Start(new ESCloudPlugin.ESCloudGetPatientInfo(), b => b.RegisterInstance(patients.Object).As<IPatientClientService>());
                var answers = new List<object>();
                var parameters = new Dictionary<string, object> { { "ESCloudID", "P-7" } };

                // The same event is raised twice: the first finds no local patient and creates
                // one, the second finds it and updates it instead, so the list holds one patient
                // and Update runs once.
                await plugins.ExecuteFirstEventType(PluginEventType.Customer, new Exam { Code = "P-7" }, answers.Add, parameters);
                await plugins.ExecuteFirstEventType(PluginEventType.Customer, new Exam { Code = "P-7" }, answers.Add, parameters);

                var created = Assert.Single(local);
                // Expected mapping: ReferenceCode becomes ESCloudID, the cloud ID 7 becomes Code,
                // and the cloud's single name field is split into LastName and FirstName.
                Assert.Equal(new[] { "ES-9", "7", "王", "小明" }, new[] { created.ESCloudID, created.Code, created.LastName, created.FirstName });
                patients.Verify(p => p.Update(It.Is<Tuple<Patient, string>>(t => t.Item1.ID == 100 && t.Item1.ESCloudID == "ES-9")), Times.Once);
                // The second answer is the updated patient, still carrying the ID that Create
                // assigned.
                Assert.Equal(100, ((Patient)answers[1]).ID);
            }
        }

        [Fact]
        public async Task ESCloudSyncExam_OnExamFinished_CallsTheUploadUrlAndHandsBackTheAnswer()
        {
            // Every path gets the same JSON, so only the recorded request shows which URL the
            // plugin called.
            using (var cloud = new HttpPeer(path => "{\"synced\":true}"))
            {
                _config.SetValue("Plugin.ESCloud.Enabled", true);
                var plugins = Start(new ESCloudPlugin.ESCloudSyncExam());
                object answer = null;

                // The upload URL comes in as an event parameter rather than from configuration.
                await plugins.ExecuteEventType(PluginEventType.ExamFinished, new Exam { ExamUID = "E1" }, o => answer = o,
                    new Dictionary<string, object> { { "uploadUrl", cloud.Url + "/sync?exam=E1" } });

                var request = cloud.NextRequest();
                Assert.Equal(("GET", "/sync?exam=E1"), (request.Method, request.PathAndQuery));
                // The callback receives a Response<object> whose Value is the peer's JSON parsed
                // into a JObject.
                Assert.True((bool)((JObject)((Response<object>)answer).Value)["synced"]);
            }
        }

        [Fact]
        public async Task AppTracker_OnConfigurationChange_PostsTheSettingsAsABase32JsonMessage()
        {
            using (var tracker = new HttpPeer(path => "{}"))
            {
                // ServiceUrl sends the tracker's post to the peer; the AutoExport output key is a
                // marker to look for in the posted settings.
                _config.SetValue("ServiceUrl", tracker.Url + "/track");
                _config.SetValue("Plugin.AutoExport.Output", "/srv/export");
                var plugins = Start(new AppTrackerPlugin.AppTracker());

                // ConfigurationChange is raised with no exam and no callback.
                await plugins.ExecuteEventType(PluginEventType.ConfigurationChange);

                var post = tracker.NextRequest();
                Assert.Equal(("POST", "/track"), (post.Method, post.PathAndQuery));
                // The plugin's own codec (010 ContentService): no CRC, no encryption flag, Base32 text.
                var message = (JObject)new ContentService<object>(new AesEncryptService(new StaticKeyProvider("00")), new Base32Converter(), BinaryEncoding<object>.Encodings)
                    .ParseMessage(post.Body, MessageParseSettings.NoCrcCheck, "Json");
                // The posted settings nest the configuration under AppConfig, so the marker is
                // found at its own key path under that node.
                Assert.Equal("/srv/export", (string)message.SelectToken("AppConfig.Plugin.AutoExport.Output"));
                // With no licence, LicenseInfo is missing or null in the message.
                Assert.Null((string)message.SelectToken("LicenseInfo"));
            }
        }
    }
}
