/*
 * Registers listener plugins on the running server's plugin manager, starts a server flow from
 * outside, then polls until the listener or the database shows the outcome. One flow drops a
 * zipped exam report into the monitoring folder; the other updates a worklist through the client
 * proxy. The server and its database are shared by the whole collection, so each test keys its
 * rows and checks on fresh GUIDs and study codes, which rows from other tests cannot match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using Xunit;

namespace Telvevan.Server.Tests
{
    /// <summary>The plugin events the server raises in an exam's flow, as its plugin manager hands them on.</summary>
    [Collection("server")]
    public class ExamEventTests
    {
        private readonly ServerHost _host;
        public ExamEventTests(ServerHost host) => _host = host;

        /// <summary>A plugin of one event type that notes the exams it is given.</summary>
        private class Listener : IPlugin
        {
            /// <summary>
            /// The plugin's calls write this list and the test reads it, so both sides lock it.
            /// </summary>
            public readonly List<string> Exams = new List<string>();
            public Task OnExecute(PluginContext context, Action<object> callback)
            {
                // An event without an exam is recorded as null rather than skipped.
                lock (Exams) Exams.Add(context.Exam?.ExamUID);
                return Task.CompletedTask;
            }
        }

        private Listener Listen(PluginEventType type)
        {
            var listener = new Listener();
            // The metadata names a single event type, so the listener hears only that event.
            _host.Get<IPluginManager>().RegisterPlugin(listener, new PluginMetaData { ID = "test-" + type, EventType = type });
            return listener;
        }

        /// <summary>
        /// Polls every 250 ms for up to 120 more reads, about 30 seconds, then returns the last
        /// value whether or not done holds, so the caller's assert reports the timeout.
        /// </summary>
        private static async Task<T> Eventually<T>(Func<T> get, Func<T, bool> done)
        {
            var value = get();
            for (var i = 0; i < 120 && !done(value); i++, value = get())
                await Task.Delay(250);
            return value;
        }

        /// <summary>A .fibx arriving at the monitoring folder is one new exam: one NewExamArrived, and the exam is filed
        /// under the clinical study its code names (ClinicalStudyAssociated, AutoResolveSubjectByCode) once.</summary>
        [Fact]
        public async Task New_exam_file_raises_NewExamArrived_once_and_ClinicalStudyAssociated()
        {
            var uid = Guid.NewGuid().ToString("N");
            // The study code takes the first six hex digits of the uid, so it is new on each run.
            var study = "ST" + uid.Substring(0, 6);
            _host.Execute("insert into clinicalstudy (Code, Title) values (@study, 'events')", new { study });
            var arrivals = Listen(PluginEventType.NewExamArrived);
            _host.Config.SetValue(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.Enabled"), true);
            try
            {
                // The patient code is the study code, a dash and 042; the check below expects the
                // subject to be filed as 042 under that study.
                var xml = $"<Report><Patient><Code>{study}-042</Code><Firstname>Bo</Firstname><Lastname>Ma</Lastname></Patient><Exam><ExamUID>{uid}</ExamUID>" +
                          "<Device><Model>M</Model><SerialNumber>SN-9</SerialNumber></Device></Exam></Report>";
                using (var ms = new MemoryStream())
                {
                    // IsStreamOwner false keeps the MemoryStream open when the zip stream is
                    // disposed, and that disposal writes the zip's central directory before
                    // ToArray.
                    using (var zip = new ZipOutputStream(ms) { IsStreamOwner = false })
                    {
                        zip.PutNextEntry(new ZipEntry("ExamReport.xml"));
                        zip.Write(Encoding.UTF8.GetBytes(xml), 0, Encoding.UTF8.GetByteCount(xml));
                    }
                    // The whole archive is written in one call, so the folder never holds a
                    // half-written zip.
                    File.WriteAllBytes(Path.Combine(_host.ServerWorkspace.MonitoringRoot.FullName, uid + ".fibx"), ms.ToArray());
                }

                const string filed = "select s.Code from subjectexam se join subject s on s.ID = se.SubjectID join clinicalstudy c on c.ID = s.StudyID where se.ExamUID = @uid and c.Code = @study";
                Assert.Equal("042", (await Eventually(() => _host.Query<string>(filed, new { uid, study }).ToList(), l => l.Any())).Single());
                // Waits two more seconds so a second filing or a repeated event has time to show
                // before the single-row checks.
                await Task.Delay(2000);
                Assert.Single(_host.Query<string>(filed, new { uid, study }));
                lock (arrivals.Exams) Assert.Single(arrivals.Exams, uid);
            }
            finally
            {
                // Reset in finally because this configuration is shared with every other test on
                // the server.
                _host.Config.SetValue(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.Enabled"), false);
            }
        }

        /// <summary>A worklist whose exam is done (status Finished, WorklistChangedType.ExamFinished) raises ExamFinished
        /// with that exam, the event ESCloudSyncExam waits for.</summary>
        [Fact]
        public async Task Finished_worklist_raises_ExamFinished_with_its_exam()
        {
            var (examUid, worklistUid) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString());
            _host.Execute("insert into exam (ExamUID, Code) values (@examUid, 'F-1')", new { examUid });
            // The exam and worklist rows are inserted directly; the worklist starts Active with
            // status 0.
            _host.Execute("insert into fsconnect_worklist (Uid, Active, Status) values (@worklistUid, 1, 0)", new { worklistUid });
            var finished = Listen(PluginEventType.ExamFinished);

            var worklist = new WorklistServiceProxy(_host.Http, _host.ServiceManager);
            // The update goes through the client proxy and sets status Finished with the exam's
            // uid; the test expects this to raise ExamFinished.
            Assert.True(await worklist.Update(new Worklist { Uid = worklistUid, Active = true, Status = WorklistStatus.Finished, ExamUid = examUid }));

            // The list is copied under the lock so the test never reads it while the plugin writes
            // to it.
            Assert.Equal(new[] { examUid }, await Eventually(() => { lock (finished.Exams) return finished.Exams.ToList(); }, l => l.Any()));
        }
    }
}
