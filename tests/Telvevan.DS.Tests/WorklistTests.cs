/*
 * Tests drive one worklist service through four entry points: the desktop proxy over HTTP, the
 * device day-list endpoints signed in by serial number, the service resolved straight from the
 * host container, and the Mirth JSON gateway. Results are checked through the proxy and also by
 * querying fsconnect_worklist and fsconnect_patient directly. Change notifications and command
 * records come from a ServerNotices recorder on the shared host. Notifications are raised after
 * the write, so Notified polls for them. NewId gives each test fresh serials and patient ids, so
 * rows left by other tests on the same host do not match its queries.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.DS.Services;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.DS.Tests
{
    /// <summary>Worklists: the desktop's api/worklist/* through the 021 proxy, the device's worklistsday, the Mirth gateway.</summary>
    [Collection("server")]
    public class WorklistTests
    {
        private readonly ServerHost _host;
        /// <summary>
        /// Recorder of the host's worklist change notices and sent commands. Notified reads the
        /// first, and the command-order check in the lifecycle test reads the second.
        /// </summary>
        private readonly ServerNotices _events;
        public WorklistTests(ServerHost host) => (_host, _events) = (host, ServerNotices.Of(host));

        /// <summary>
        /// Appends the first 8 hex digits of a hyphen-free GUID to the prefix. For example, "WL"
        /// and a GUID starting 3f2a9c1b give "WL3f2a9c1b": short, but unique enough per run.
        /// </summary>
        private static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Worklist notifications are sent from a background task after the write.</summary>
        private void Notified(string uid, WorklistChange.WorklistChangedType type)
        {
            // Polls at most 50 times with 100 ms sleeps, so it waits about 5 seconds before giving
            // up. Each check runs over a ToList copy of the recorded notices, so the enumeration
            // is over a copy of the list.
            for (var i = 0; i < 50 && !_events.Worklists.ToList().Any(c => c.UID == uid && c.Type == type); i++)
                Thread.Sleep(100);
            // The final assertion fails with the recorded list when the notice never arrived
            // within the polling window.
            Assert.Contains(_events.Worklists.ToList(), c => c.UID == uid && c.Type == type);
        }

        /// <summary>
        /// Follows one worklist from creation on the desktop through device visibility, edits,
        /// appointment, arrival, cancellation, paging and deletion. Each step depends on the state
        /// the previous one left.
        /// </summary>
        [Fact]
        public async Task Worklist_AddedOnTheDesktop_ReachesItsDevice_ThenUpdateAppointmentArrivalCancelPageAndDelete()
        {
            // The server's ExamApi, LHM and 024 reach the same service through 041's IWorklistService.
            Assert.Same(_host.Get<WorkListService>(), _host.Get<Telvevan.Business.Interface.UserCase.Interface.IWorklistService>());
            var proxy = new WorklistServiceProxy(_host.Http, _host.ServiceManager);
            var sn = NewId("WL");
            var pid = NewId("P");
            // TargetDevice is a pipe-separated device list. The serial sn is in it, so a device
            // signed in as sn must be shown this worklist.
            var wl = await proxy.Create(new Worklist
            {
                Active = true, TimeBegin = DateTime.UtcNow, TargetDevice = "A1|" + sn,
                Patient = new Patient { DsPatientUid = pid, Code = pid, FirstName = "Ann", LastName = "Lee", Gender = Gender.Female },
            });
            var stored = await proxy.GetById(wl.Uid);
            // A freshly created worklist reads back as Pending, with IsArrived set and the patient
            // id kept. The server also fills CheckinNo, which the next assertion requires to be
            // non-empty.
            Assert.Equal((pid, WorklistStatus.Pending, true), (stored.Patient.DsPatientUid, stored.Status, stored.IsArrived));
            Assert.False(string.IsNullOrEmpty(stored.CheckinNo));
            Notified(wl.Uid, WorklistChange.WorklistChangedType.Created);

            var day = await _host.Device(HttpMethod.Get, "restvelmetec/V2/worklistsday", token: await DeviceTests.SignIn(_host, sn));
            Assert.Equal(HttpStatusCode.OK, day.Status);
            Assert.Contains(wl.Uid, day.Body);
            Assert.Contains(pid, day.Body);
            // A device with a different serial ("O" plus sn) asks the V1 day list and must not see
            // the worklist, because only listed devices receive it.
            var other = await _host.Device(HttpMethod.Get, "restvelmetec/V1/worklistsday", token: await DeviceTests.SignIn(_host, "O" + sn));
            Assert.DoesNotContain(wl.Uid, other.Body);

            stored.Comment = "fasting";
            stored.Patient.FirstName = "Anna";
            // Both update types are Update, so the worklist comment and the patient name are both
            // written. The query below reads each from its own table to prove that.
            Assert.True(await proxy.CreateOrUpdate(new[] { stored }, UpdateType.Update, UpdateType.Update));
            Assert.Equal(("fasting", "Anna"), (_host.Query<string>("select Comment from fsconnect_worklist where Uid = @u", new { u = wl.Uid }).Single(),
                _host.Query<string>("select FirstName from fsconnect_patient where DsPatientUid = @pid", new { pid }).Single()));

            var user = new UserInfo { UserName = "nurse" };
            var at = new DateTimeOffset(2030, 1, 2, 9, 30, 0, TimeSpan.Zero);
            Assert.True(await proxy.MakeAppointment(wl.Uid, at, sn, user));
            // The appointment at 09:30 UTC is stored as a plain 09:30 TimeBegin. DateTime equality
            // ignores Kind, so the unspecified-kind constant matches.
            Assert.Equal(new DateTime(2030, 1, 2, 9, 30, 0), _host.Query<DateTime>("select TimeBegin from fsconnect_worklist where Uid = @u", new { u = wl.Uid }).Single());
            Assert.True(await proxy.PatientArrived(wl.Uid, user, DateTimeOffset.UtcNow, true, sn));
            Assert.True(await proxy.Cancel(wl.Uid, user));
            // Only commands whose payload contains this uid are taken. They must have been
            // recorded in exactly the call order Appointment, Arriving, Cancel.
            Assert.Equal(new[] { "Appointment", "Arriving", "Cancel" }, _events.Commands.Where(c => c.Value.Contains(wl.Uid)).Select(c => c.Key));
            Assert.Equal((int)WorklistStatus.Canceled, _host.Query<int>("select Status from fsconnect_worklist where Uid = @u", new { u = wl.Uid }).Single());
            Notified(wl.Uid, WorklistChange.WorklistChangedType.Cancelled);

            // The window starts one hour back and the fuzzy search is the unique patient id, so
            // exactly one row is expected even with other worklists present.
            var page = await proxy.GetWorkListPage(new WorklistFilter { TimeRange = new TimeRange { From = DateTime.UtcNow.AddHours(-1) }, FuzzySearch = pid, PageSize = 10 });
            Assert.Equal((1, wl.Uid), (page.ItemsCount, page.Data.Single().Uid));

            Assert.True(await proxy.Delete(wl.Uid));
            // After Delete the proxy answers null rather than throwing for the missing uid.
            Assert.Null(await proxy.GetById(wl.Uid));
        }

        /// <summary>Each arrival runs in a transaction of its own; its connection goes back when the transaction ends.</summary>
        [Fact]
        public async Task PatientArrived_LeavesNoConnectionOpen()
        {
            var service = _host.Get<WorkListService>();
            // Counts the database server's sessions attached to this test database, read from
            // information_schema.processlist.
            int Connections() => _host.Query<int>("select count(1) from information_schema.processlist where db = @db", new { db = _host.Database }).Single();
            // A first call opens any pooled connections before the baseline is taken, so they are
            // not counted as growth.
            await service.PatientArrived(NewId("NA"), DateTimeOffset.UtcNow);
            var before = Connections();
            for (var i = 0; i < 10; i++)
                Assert.False(await service.PatientArrived(NewId("NA"), DateTimeOffset.UtcNow));
            // Allows fewer than 3 extra sessions after ten calls. One leaked connection per call
            // would add about 10.
            Assert.True(Connections() - before < 3, $"{Connections() - before} more connections");
        }

        /// <summary>The desktop's range query with a search text lists only the worklists whose patient matches it.</summary>
        [Fact]
        public async Task GetByRange_WithASearchText_ListsOnlyTheMatchingPatient()
        {
            var proxy = new WorklistServiceProxy(_host.Http, _host.ServiceManager);
            // A one-minute lower bound covers both worklists created just below.
            var from = DateTime.UtcNow.AddMinutes(-1);
            var pid = NewId("F");
            var wl = await proxy.Create(new Worklist { TimeBegin = DateTime.UtcNow, Patient = new Patient { DsPatientUid = pid, Code = pid, FirstName = "Ann", LastName = "Lee" } });
            var other = NewId("F");
            await proxy.Create(new Worklist { TimeBegin = DateTime.UtcNow, Patient = new Patient { DsPatientUid = other, Code = other, FirstName = "Bob", LastName = "Kim" } });
            // The last argument is the search text. Only the worklist whose patient carries pid
            // may come back; Bob Kim's must not.
            var found = await proxy.GetByRange(from, null, null, pid);
            Assert.Equal(new[] { wl.Uid }, found.Select(w => w.Uid));
        }

        /// <summary>A worklist the database refuses (its devices overflow TargetDevice) is not reported as saved to the
        /// channel writer that resolves the service through 041's IWorklistService.</summary>
        [Fact]
        public async Task CreateOrUpdate_ReportsFalse_WhenTheWorklistIsNotStored()
        {
            var service = _host.Get<Telvevan.Business.Interface.UserCase.Interface.IWorklistService>();
            var pid = NewId("R");
            var wl = new Worklist
            {
                Uid = Guid.NewGuid().ToString(), TimeBegin = DateTime.UtcNow, TargetDevice = string.Join("|", Enumerable.Range(0, 30).Select(i => "SN-DEVICE-" + i)),
                Patient = new Patient { DsPatientUid = pid, Code = pid, FirstName = "Ann", LastName = "Lee" },
            };
            // A second worklist with the same patient and no device list, which the database
            // accepts.
            var next = new Worklist { Uid = Guid.NewGuid().ToString(), TimeBegin = DateTime.UtcNow, Patient = wl.Patient };
            // The batch reports false because one worklist was not stored.
            Assert.False(await service.CreateOrUpdate(new[] { wl, next }, UpdateType.AddOrUpdate, UpdateType.AddOrUpdate));
            Assert.Empty(_host.Query<string>("select Uid from fsconnect_worklist where Uid = @u", new { u = wl.Uid }));
            // The other worklist is still stored, so one refused item does not undo the rest of
            // the batch.
            Assert.Single(_host.Query<string>("select Uid from fsconnect_worklist where Uid = @u", new { u = next.Uid }));
        }

        [Fact]
        public async Task MirthWorklist_StoresThePatientAndTheRequest_OnceByVisitUid_AndRefusesOneWithoutLastName()
        {
            var pid = NewId("M");
            var uid = Guid.NewGuid().ToString();
            // Builds the gateway's JSON by hand. A null lastName is written as the JSON literal
            // null rather than a string. The visit uid stays the same across calls, so repeated
            // posts address one visit.
            string Body(string lastName, string comment) => "{\"emrMessageId\":\"E-" + pid + "\",\"sendingApplication\":\"HIS\",\"patient\":{\"pidPatient\":\"" + pid +
                "\",\"givenName\":\"Ken\",\"lastName\":" + (lastName == null ? "null" : "\"" + lastName + "\"") + ",\"born\":\"1970-05-06T00:00:00\",\"gender\":\"Male\"}," +
                "\"visit\":{\"uid\":\"" + uid + "\",\"status\":\"SCHEDULED\",\"arrived\":false,\"comment\":\"" + comment + "\",\"timeBegin\":\"2030-03-04T08:00:00+00:00\"}}";
            // Posts straight to the gateway route with a plain HttpClient, outside the proxy.
            Task<HttpResponseMessage> Post(string json) => new HttpClient().PostAsync(_host.Url + "/apis/mirth/V1/worklists", new StringContent(json, Encoding.UTF8, "application/json"));

            var firstPost = await Post(Body("Sato", "first"));
            // A 200 is not enough on its own: an answer carrying a "Msg" field also counts as
            // failure. The body is passed as the assertion message.
            Assert.True(firstPost.StatusCode == HttpStatusCode.OK && !(await firstPost.Content.ReadAsStringAsync()).Contains("\"Msg\""), await firstPost.Content.ReadAsStringAsync());
            // A second post for the same visit uid with another comment must update the worklist,
            // not add one.
            Assert.Equal(HttpStatusCode.OK, (await Post(Body("Sato", "second"))).StatusCode);
            var worklist = await new WorklistServiceProxy(_host.Http, _host.ServiceManager).GetById(uid);
            // The SCHEDULED visit status is mapped to Pending, and the comment is the second
            // post's.
            Assert.Equal(("E-" + pid, "HIS", "second", WorklistStatus.Pending), (worklist.EmrMessageId, worklist.SendingApplication, worklist.Comment, worklist.Status));
            Assert.Equal((pid, "Ken", "Sato", Gender.Male), (worklist.Patient.DsPatientUid, worklist.Patient.FirstName, worklist.Patient.LastName, worklist.Patient.Gender));
            // The +00:00 timestamp is compared after ToUniversalTime, so the local kind of the
            // read value does not matter.
            Assert.Equal(new DateTime(2030, 3, 4, 8, 0, 0), worklist.TimeBegin.Value.ToUniversalTime());
            // Two posts for one patient id leave exactly one patient row.
            Assert.Single(_host.Query<int>("select ID from fsconnect_patient where DsPatientUid = @pid", new { pid }));

            var refused = await Post(Body(null, "x"));
            // A null lastName is refused with 400, and the answer names the missing field.
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("patient lastName is null or empty.", await refused.Content.ReadAsStringAsync());
        }
    }
}
