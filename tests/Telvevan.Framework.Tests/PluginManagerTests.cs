/*
 * Tests how PluginManager dispatches events to registered plugins. The constructor builds an
 * Autofac container holding logging, configuration, a web client, the workspace and an AclManager,
 * then registers four RecordingPlugins that share one queue, each with an event mask, an ACL
 * feature and an order. Each run appends "name:examUid" to the queue and answers through the
 * callback, so a test reads which plugins ran and in what order. xUnit makes a new instance for
 * each test, so the queue starts empty and each test's workspace is deleted in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using log4net;
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using Xunit;

namespace Telvevan.Framework.Tests
{
    public class PluginManagerTests : IDisposable
    {
        class RecordingPlugin : IPlugin
        {
            private readonly string _name;
            private readonly ConcurrentQueue<string> _runs;

            public RecordingPlugin(string name, ConcurrentQueue<string> runs)
            {
                _name = name;
                _runs = runs;
            }

            public Task OnExecute(PluginContext context, Action<object> callback)
            {
                // Exam is null for events raised without one, which records just "name:".
                _runs.Enqueue(_name + ":" + context.Exam?.ExamUID);
                // The answer carries the plugin name, plus ":id" only when Parameters holds an
                // ESCloudID entry.
                callback?.Invoke(_name + (context.Parameters != null && context.Parameters.TryGetValue("ESCloudID", out var id) ? ":" + id : ""));
                return Task.CompletedTask;
            }
        }

        private readonly TestWorkspace _workspace = new TestWorkspace();
        private readonly ConcurrentQueue<string> _runs = new ConcurrentQueue<string>();
        private readonly IAclManager _acl;
        private readonly PluginManager _plugins;

        /// <summary>
        /// Wires the plugin manager as the desktop's BootStrapper does: its services come from the
        /// container, the ACL from AclManager over the ServiceManager.
        /// </summary>
        public PluginManagerTests()
        {
            var config = new Configuration();
            var logger = new ESLogger("tests");
            // AclManager and the container share one Configuration instance, so the plugin manager
            // sees the same settings the ACL was built from.
            _acl = new AclManager(new ServiceManager(config, logger), config);
            var builder = new ContainerBuilder();
            builder.RegisterInstance(LogManager.GetLogger("tests")).As<ILog>();
            builder.RegisterInstance(logger).As<ILogger>();
            builder.RegisterInstance(config).As<IConfiguration>();
            builder.RegisterInstance(new WebClient()).As<IWebClient>();
            builder.RegisterInstance(_workspace).As<IWorkspace>();
            builder.RegisterInstance(_acl).As<IAclManager>();
            var container = builder.Build();
            _plugins = new PluginManager(new AutofacServiceContainer(container));

            Register("bind", PluginEventType.AfterLoadExam, AclEnum.EditPatient);
            Register("export", PluginEventType.ExamArrived | PluginEventType.ExamUpdated, AclEnum.None);
            // Unset orders default to 99, so "cloud" at order 1 is the lowest of the four.
            Register("cloud", PluginEventType.PatientSearchRequest, AclEnum.None, order: 1);
            Register("other", PluginEventType.PatientInfo, AclEnum.None, order: 5);
        }

        private void Register(string name, PluginEventType eventType, AclEnum acl, int order = 99)
        {
            _plugins.RegisterPlugin(new RecordingPlugin(name, _runs), new PluginMetaData { ID = name, EventType = eventType, Acl = acl, Order = order });
        }

        public void Dispose() => _workspace.Dispose();

        /// <summary>"bind" listens to the event too, but its EditPatient is a feature only a licence grants (none here).</summary>
        [Fact]
        public async Task EventRunsThePluginsThatListenToIt_NotThoseTheLicenceWithholds()
        {
            var exam = new Exam { ExamUID = "E1" };
            // Only "export", registered under ExamArrived | ExamUpdated, is expected to run for
            // NewExamArrived.
            await _plugins.ExecuteEventType(PluginEventType.NewExamArrived, exam);
            Assert.Equal(new[] { "export:E1" }, _runs.ToArray());

            // Drains the queue so that the next assertion sees only the runs of the next event.
            while (_runs.TryDequeue(out _)) { }
            // SerivceStart, spelled as the enum has it, has no listener, so nothing should run.
            await _plugins.ExecuteEventType(PluginEventType.SerivceStart);
            Assert.Empty(_runs);
        }

        [Fact]
        public async Task FirstEventRunsOnlyTheLowestOrderAndAnswersThroughTheCallback()
        {
            var answers = new List<object>();
            // Customer is expected to run only "cloud", which receives the parameters and answers
            // "cloud:P7" through the callback.
            await _plugins.ExecuteFirstEventType(PluginEventType.Customer, new Exam { ExamUID = "E2" }, r => answers.Add(r),
                new Dictionary<string, object> { { "ESCloudID", "P7" } });
            Assert.Equal(new[] { "cloud:E2" }, _runs.ToArray());
            Assert.Equal(new object[] { "cloud:P7" }, answers);
        }
    }
}
