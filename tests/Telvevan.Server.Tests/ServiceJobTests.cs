/*
 * Tests exam and user-management server jobs over HTTP against one shared ServerHost, then check
 * the stored result by querying the database directly through _host.Query. Exams get random UIDs
 * and codes, and each user test uses its own account, so tests in the shared host don't collide.
 * Each exam or user is created first and only then read back or acted on. The BS002 header test
 * builds headers in-process without the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.External.BradaLix;
using Telvevan.FibroViewLite.Client;
using Xunit;

namespace Telvevan.Server.Tests
{
    /// <summary>
    /// Exam and user-management jobs that failed on good input, through the 021 client and SessionedWebClient.
    /// </summary>
    [Collection("server")]
    public class ServiceJobTests
    {
        /// <summary>
        /// Supplied by xUnit for the "server" collection, so every test in that collection shares
        /// this host and its database.
        /// </summary>
        private readonly ServerHost _host;

        public ServiceJobTests(ServerHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Creates an exam with a 32-hex-digit UID and a code such as "J-1a2b3c4d" from a second
        /// GUID. The null is cast to string so the tuple is Tuple&lt;Exam, string&gt;.
        /// </summary>
        private Task<Exam> CreateExam(ExamServiceProxy exams) => exams.Create(Tuple.Create(new Exam
        {
            ExamUID = Guid.NewGuid().ToString("N"),
            Code = "J-" + Guid.NewGuid().ToString("N").Substring(0, 8),
            DeviceSerialNumber = "SN-2",
            Date = DateTime.UtcNow,
        }, (string)null));

        /// <summary>
        /// Posts the user with both password fields equal and returns the answer's JSON. When
        /// institutionId is null, no institution is set on the user.
        /// </summary>
        private async Task<JToken> AddUser(string account, string institutionId = null) =>
            (JToken)(await _host.Http.Post<object>(_host.Url + "/api/UserManager/Add", new Telvevan.Data.UserViewModel
            {
                Account = account, Name = account, Password = "secret1", Password2 = "secret1", RoleCode = "doctor", IsValid = true, InstitutionId = institutionId,
            })).Value;

        /// <summary>exambyids: the exams of the uids posted.</summary>
        [Fact]
        public async Task Exams_by_ids()
        {
            var exams = new ExamServiceProxy(_host.Http, _host.ServiceManager);
            var first = await CreateExam(exams);
            var second = await CreateExam(exams);
            var found = await exams.GetByIds(new[] { first.ExamUID, second.ExamUID });
            // Both sides are sorted, so the order GetByIds returns in does not matter. The check
            // still fails on a missing, extra or duplicated exam.
            Assert.Equal(new[] { first.ExamUID, second.ExamUID }.OrderBy(u => u), found.Select(e => e.ExamUID).OrderBy(u => u));
        }

        /// <summary>deleteexammodel marks the exam deleted and stamps it with the time and the operating user.</summary>
        [Fact]
        public async Task Exam_delete_model()
        {
            var exams = new ExamServiceProxy(_host.Http, _host.ServiceManager);
            var exam = await CreateExam(exams);
            Assert.True(await exams.DeleteModel(new ExtendMessageData<Exam> { UserInfo = new UserInfo { UserName = "doc" }, MessgaeData = exam }));
            // Single() fails on zero or several rows. Because the query filters on IsDeleted=1, it
            // checks the deleted flag as well as the user.
            Assert.Equal("doc", _host.Query<string>("select OperatingUser from exam where ExamUID=@id and IsDeleted=1", new { id = exam.ExamUID }).Single());
        }

        /// <summary>api/UserManager/Add binds the new user to its institution and says the user was added.</summary>
        [Fact]
        public async Task User_add_answers_success_after_the_bind()
        {
            // The institution must exist before a user can be bound to "ES-J", the id reused in
            // AddUser and the join below.
            await new FibroViewLite.ExpertInstitution.Client.InstitutionService(_host.Http, _host.ServiceManager)
                .AddAsync(new[] { new Institution { Title = "Clinic J", InstitutionId = "ES-J", IssueTo = "Clinic J" } });
            Assert.Equal("添加成功", (await AddUser("binder1", "ES-J")).Value<string>("msg"));
            // Joins the binding table to user by account, so exactly one binding row must exist.
            Assert.Equal(1, _host.Query<int>("select count(1) from institution_user u join user s on s.ID = u.UserID where s.Account='binder1' and u.InstitutionId='ES-J'").Single());
        }

        /// <summary>api/UserManager/GetUserByID of an id no user has answers "not found".</summary>
        [Fact]
        public async Task User_by_unknown_id()
        {
            var answer = await _host.Http.Get<JToken>(_host.Url + "/api/UserManager/GetUserByID/987654");
            // The not-found case must come back as a normal answer carrying a message, not as a
            // transport error. answer.Error becomes the failure text.
            Assert.False(answer.HasError, answer.Error);
            Assert.Equal("未找到用户数据 id:987654", answer.Value.Value<string>("msg"));
        }

        /// <summary>api/UserManager/GetPage lists a valid user as valid.</summary>
        [Fact]
        public async Task User_page_keeps_IsValid()
        {
            await AddUser("pager1");
            var page = (await _host.Http.Post<JToken>(_host.Url + "/api/UserManager/GetPage",
                new FibroViewLite.ViewModels.PageRequestViewModel { PageIndex = 1, PageSize = 10, Search = new Dictionary<string, string> { ["Name"] = "pager1" } })).Value;
            // Relies on no other user in the database being named "pager1".
            var user = Assert.Single(page["data"]["Data"]);
            Assert.True(user.Value<bool>("IsValid"));
        }

        /// <summary>The IBM MQ publisher's headers of a BS002 message (BuildHeaders over its MESSAGEDATA).</summary>
        [Fact]
        public void Bs002_message_headers()
        {
            // BuildHeaders reads its values from the nested MESSAGEDATA dictionary.
            var headers = new BS002MessageHandler().BuildHeaders(new Dictionary<string, object>
            {
                ["MESSAGEDATA"] = new Dictionary<string, object> { ["患者ID"] = "P-2", ["就诊号"] = "V-2" },
            });
            Assert.Equal("BS002", headers["ServiceId"]);
            // PatientId is taken from the patient-ID key of MESSAGEDATA.
            Assert.Equal("P-2", headers["PatientId"]);
        }
    }
}
