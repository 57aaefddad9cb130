/*
 * Sends a worklist and its raw message through the gateway's JSON API, and inserts a doctor row
 * and a result row directly into the database. It then checks that the results listing joins the
 * result to its patient, doctor, worklist comment and extra fields. Finally it marks the result
 * sent and checks that it disappears from the listing and that is_sent is stored as true.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.DS.Tests
{
    /// <summary>The Mirth gateway's results: the unsent ones with their patient, doctor, worklist and EMR fields.</summary>
    [Collection("server")]
    public class MirthResultTests
    {
        private readonly ServerHost _host;
        public MirthResultTests(ServerHost host)
        {
            _host = host;
            ServerNotices.Of(host); // the desktop's database setup, as the worklist tests have it
        }

        [Fact]
        public async Task Results_ListTheUnsentOnesWithTheirPatientDoctorWorklistAndFields_UntilSent()
        {
            var client = new HttpClient();
            // Random ids keep this run's rows apart in the shared database.
            var pid = "MR" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var (visit, result) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
            Task<HttpResponseMessage> Post(string path, string json) => client.PostAsync(_host.Url + "/apis/mirth/V1/" + path, new StringContent(json, Encoding.UTF8, "application/json"));
            // The emrMessageId "E-"+pid links this worklist to the raw message's
            // metaData.messageId and to the result row's emr_message_id.
            Assert.Equal(HttpStatusCode.OK, (await Post("worklists", "{\"emrMessageId\":\"E-" + pid + "\",\"sendingApplication\":\"HIS\",\"patient\":{\"pidPatient\":\"" + pid +
                "\",\"givenName\":\"Ken\",\"lastName\":\"Sato\",\"born\":\"1970-05-06T00:00:00\",\"gender\":\"Male\",\"doctor\":{\"uid\":\"D-" + pid + "\",\"name\":\"Dr " + pid + "\"}}," +
                "\"visit\":{\"uid\":\"" + visit + "\",\"status\":\"SCHEDULED\",\"comment\":\"fasting\",\"timeBegin\":\"2030-03-04T08:00:00+00:00\"}}")).StatusCode);
            // The C# literal holds four backslashes, which the JSON reads as one. The PV1-19 extra
            // field "V-7" later shows up under the result's additionalFields.
            Assert.Equal(HttpStatusCode.OK, (await Post("worklists/raw", "{\"raw\":\"MSH|^~\\\\&|HIS\",\"metaData\":{\"messageId\":\"E-" + pid + "\",\"additionalFields\":{\"PV1-19\":\"V-7\"}}}")).StatusCode);
            // The doctor uid matches the doctor in the worklist's patient, which lets the listing
            // fill in the doctor's name.
            _host.Execute("INSERT INTO gateway_velmetec_doctor (uid, active, name) VALUES (@uid, 1, @name)", new { uid = "D-" + pid, name = "Dr " + pid });
            // The result starts unsent and is tied to the patient through pid and 'HIS', and to
            // the worklist through the visit uid.
            _host.Execute(@"INSERT INTO gateway_velmetec_velmetec_result (uid, active, emr_message_id, cap, elasticity, is_sent, patient_pid_patient, patient_sending_application, worklist_uid)
                            VALUES (@result, 1, @emr, 250, 5.6, 0, @pid, 'HIS', @visit)", new { result, emr = "E-" + pid, pid, visit });

            // Returns null when the result is not listed; SingleOrDefault throws if it is listed
            // twice.
            async Task<JToken> Listed() => JArray.Parse(await client.GetStringAsync(_host.Url + "/apis/mirth/V1/results")).SingleOrDefault(r => (string)r["uid"] == result);
            var listed = await Listed();
            // The decimal cast keeps 5.6 exact for the comparison.
            Assert.Equal((5.6m, 250, "Sato", "Dr " + pid, "fasting", "V-7"), ((decimal)listed["elasticity"], (int)listed["cap"], (string)listed["patient"]["lastName"],
                (string)listed["patient"]["doctor"]["name"], (string)listed["worklist"]["comment"], (string)listed["additionalFields"]["PV1-19"]));

            // Marking the result sent takes an empty body.
            Assert.Equal(HttpStatusCode.OK, (await client.PutAsync(_host.Url + "/apis/mirth/V1/results/" + result + "/sent", new StringContent(""))).StatusCode);
            Assert.Null(await Listed());
            // After being marked sent, the result leaves the listing and is_sent reads back as
            // true.
            Assert.True(_host.Query<bool>("SELECT is_sent FROM gateway_velmetec_velmetec_result WHERE uid = @result", new { result }).Single());
        }
    }
}
