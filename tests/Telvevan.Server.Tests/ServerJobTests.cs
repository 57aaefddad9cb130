using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.FibroViewLite;
using Telvevan.FibroViewLite.Client;
using Xunit;

namespace Telvevan.Server.Tests
{
    /// <summary>
    /// One test per job group of the server, each through the 021 client the desktop uses where there is one.
    /// </summary>
    [Collection("server")]
    public class ServerJobTests
    {
        private readonly ServerHost _host;

        public ServerJobTests(ServerHost host)
        {
            _host = host;
        }

        private async Task<JToken> PostJson(string path, object body)
        {
            using (var client = new HttpClient())
            {
                var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(_host.Url + "/" + path, content);
                return JToken.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        private static async Task<T> Eventually<T>(Func<T> get, Func<T, bool> done, int seconds = 30)
        {
            var value = get();
            for (var i = 0; i < seconds * 4 && !done(value); i++)
            {
                await Task.Delay(250);
                value = get();
            }
            return value;
        }

        private Exam NewExam(string institutionId = null) => new Exam
        {
            ExamUID = Guid.NewGuid().ToString("N"),
            Code = "P-" + Guid.NewGuid().ToString("N").Substring(0, 8),
            FirstName = "Ann",
            LastName = "Lee",
            DeviceSerialNumber = "SN-1",
            InstitutionId = institutionId,
            Date = DateTime.UtcNow,
        };

        /// <summary>The desktop's administrator login: a wrong password is refused as such, the right one by the licence
        /// gate (no licence file, no issuer certificate).</summary>
        [Fact]
        public async Task Admin_login_is_refused_by_the_licence_gate()
        {
            var users = new UserManagementService(_host.Http, _host.ServiceManager);
            await users.CreateUserAsync(new Telvevan.Data.UserViewModel { Account = "admin1", Name = "Admin", Password = "secret1", Password2 = "secret1", RoleCode = "administrator" });
            var login = new UserManager(_host.Http, new Configuration(), _host.ServiceManager, log4net.LogManager.GetLogger("server-tests"));
            Assert.NotEqual(FibroViewLite.Client.AuthStatus.Successed, await login.AdminLogin(_host.Url, "admin1", "secret1"));

            // The answers UserManager.AdminLogin gets (it posts { username, password }).
            async Task<string> Refusal(string password) =>
                ((JToken)(await _host.Http.Post<object>(_host.Url + "/api/Login/AdminSignIn", new { username = "admin1", password })).Value).Value<string>("msg");
            Assert.Equal("用户名或密码错误", await Refusal("wrong"));
            Assert.Equal("非法License", await Refusal("secret1"));
        }

        /// <summary>A user made through UserManager has a hash PasswordHash validates. Only a login (gated by the licence,
        /// above) stores a session, so GetLoginUser names no user for a session id no login made. Roles are added and
        /// listed.</summary>
        [Fact]
        public async Task Users_sessions_and_roles()
        {
            var users = new UserManagementService(_host.Http, _host.ServiceManager);
            await users.CreateUserAsync(new Telvevan.Data.UserViewModel { Account = "nurse1", Name = "Nurse", Password = "secret1", Password2 = "secret1", RoleCode = "doctor" });
            var user = await users.GetUserByAccount("nurse1");
            Assert.True(PasswordHash.ValidatePassword("secret1", user.Password));
            Assert.False(PasswordHash.ValidatePassword("wrong", user.Password));

            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, _host.Url + "/api/Login/GetLoginUser");
                request.Headers.Add("Cookie", "_SessionID=s-1");
                var answer = JToken.Parse(await (await client.SendAsync(request)).Content.ReadAsStringAsync());
                Assert.True(answer.Value<bool>("success"), answer.ToString());
                Assert.Equal(JTokenType.Null, answer["data"].Type);
            }

            await PostJson("api/RoleManager/Add", new { Code = "nurse", Name = "Nurse" });
            var roles = await _host.Http.Get<JToken>(_host.Url + "/api/RoleManager/GetAll");
            Assert.Contains(roles.Value["data"], r => r.Value<string>("Code") == "nurse" && r.Value<string>("Name") == "Nurse");
        }

        /// <summary>Institutions are added and listed through the desktop's InstitutionService.</summary>
        [Fact]
        public async Task Institutions_add_and_query()
        {
            var service = new FibroViewLite.ExpertInstitution.Client.InstitutionService(_host.Http, _host.ServiceManager);
            await service.AddAsync(new[] { new Institution { Title = "Clinic A", InstitutionId = "ES-A", IssueTo = "Clinic A" } });
            var all = await service.QueryAsync();
            Assert.Contains(all, i => i.Title == "Clinic A");

            // institutionuser_* routes: a user bound to the institution is found by user and by institution.
            var users = new UserManagementService(_host.Http, _host.ServiceManager);
            await users.CreateUserAsync(new Telvevan.Data.UserViewModel { Account = "clerk1", Name = "Clerk", Password = "secret1", Password2 = "secret1", RoleCode = "doctor" });
            var userId = (await users.GetUserByAccount("clerk1")).ID.ToString();
            var links = new InstitutionUserServiceProxy(_host.Http, _host.ServiceManager);
            Assert.True(await links.BindAsync("ES-A", userId) > 0);
            Assert.Single(await links.GetByUserIdAsync(userId));
            Assert.Single(await links.GetByInstitutionIdAndUserIdAsync("ES-A", userId));
        }

        /// <summary>Exams: create, update, assign, delete through ExamServiceProxy; the expression query is refused
        /// without a licence, the query behind it finds the exam.</summary>
        [Fact]
        public async Task Exams_create_query_update_assign_delete()
        {
            var exams = new ExamServiceProxy(_host.Http, _host.ServiceManager);
            var exam = NewExam();
            var created = await exams.Create(Tuple.Create(exam, (string)null));
            Assert.Equal(exam.ExamUID, created.ExamUID);

            // examquery answers {message: "no valid license"}, which the proxy cannot read as exams.
            await Assert.ThrowsAnyAsync<Exception>(() => exams.QueryByDevices(e => e.ExamUID == exam.ExamUID));
            var found = await _host.Get<Business.Service.IDbContext>().ExamRepo.FindAllAsync(e => e.ExamUID == exam.ExamUID);
            Assert.Single(found);

            created.Comments = "checked";
            Assert.True(await exams.Update(Tuple.Create(created, (string)null)));
            Assert.Equal("checked", _host.Query<string>("select Comments from exam where ExamUID=@id", new { id = exam.ExamUID }).Single());

            var patient = await new PatientServiceProxy(_host.Http, _host.ServiceManager).Create(new Patient { Code = "PX-" + exam.Code, FirstName = "Ann", LastName = "Lee" });
            Assert.True(await exams.AssignToPatient(exam.ExamUID, patient.ID, Tuple.Create(new UserInfo(), (string)null)));
            Assert.Equal(patient.ID.ToString(), _host.Query<string>("select PatientId from exam where ExamUID=@id", new { id = exam.ExamUID }).Single());

            Assert.True(await exams.Delete(exam.ExamUID));
        }

        private static byte[] Fibx(string examUid)
        {
            var xml = $"<Report><Patient><Code>C-{examUid.Substring(0, 6)}</Code><Firstname>Bo</Firstname><Lastname>Ma</Lastname></Patient>" +
                      $"<Institution><Name>Clinic</Name></Institution><Exam><ExamUID>{examUid}</ExamUID><Operator>op</Operator>" +
                      "<Device><Model>M</Model><SerialNumber>SN-9</SerialNumber></Device></Exam></Report>";
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipOutputStream(ms) { IsStreamOwner = false })
                {
                    zip.PutNextEntry(new ZipEntry("ExamReport.xml"));
                    var bytes = Encoding.UTF8.GetBytes(xml);
                    zip.Write(bytes, 0, bytes.Length);
                    zip.CloseEntry();
                }
                return ms.ToArray();
            }
        }

        /// <summary>A .fibx dropped into the monitoring folder is moved to staging, loaded and stored, then backed up.</summary>
        [Fact]
        public async Task Exam_file_intake_from_monitoring_folder()
        {
            var uid = Guid.NewGuid().ToString("N");
            File.WriteAllBytes(Path.Combine(_host.ServerWorkspace.MonitoringRoot.FullName, uid + ".fibx"), Fibx(uid));
            var stored = await Eventually(() => _host.Query<string>("select Code from exam where ExamUID=@uid", new { uid }).SingleOrDefault(), c => c != null);
            Assert.Equal("C-" + uid.Substring(0, 6), stored);
            Assert.True(await Eventually(() => File.Exists(Path.Combine(_host.ServerWorkspace.BackupRoot.FullName, uid + ".fibx")), b => b));
        }

        /// <summary>An exam file is uploaded whole (uploadexamfile) and in base64 chunks (uploadfibxchunk); both reach the
        /// intake and are stored.</summary>
        [Fact]
        public async Task Exam_file_upload_whole_and_in_chunks()
        {
            var exams = new ExamServiceProxy(_host.Http, _host.ServiceManager);
            var whole = Guid.NewGuid().ToString("N");
            var path = Path.Combine(Path.GetTempPath(), whole + ".fibx");
            File.WriteAllBytes(path, Fibx(whole));
            await exams.UploadExamFile(path);

            var chunked = Guid.NewGuid().ToString("N");
            var bytes = Fibx(chunked);
            var half = bytes.Length / 2;
            var parts = new[] { bytes.Take(half).ToArray(), bytes.Skip(half).ToArray() };
            UploadResult last = null;
            for (var i = 0; i < parts.Length; i++)
                last = await exams.UploadFibxChunk(new FibxChunck { FileName = chunked + ".fibx", Order = i, Total = parts.Length, FibxStream = Convert.ToBase64String(parts[i]) });
            Assert.NotNull(last);

            foreach (var uid in new[] { whole, chunked })
                Assert.NotNull(await Eventually(() => _host.Query<string>("select ExamUID from exam where ExamUID=@uid", new { uid }).SingleOrDefault(), c => c != null));
        }

        /// <summary>Patients are created and found by code; the score illustrations are listed.</summary>
        [Fact]
        public async Task Patients_and_scores()
        {
            var patients = new PatientServiceProxy(_host.Http, _host.ServiceManager);
            var code = "PC-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await patients.Create(new Patient { Code = code, FirstName = "Cy", LastName = "Ng", Gender = Gender.Female });
            Assert.Single(await patients.GetByCode(code));

            var scores = await new ScoreIllustrateService(_host.Http, _host.ServiceManager).GetAllScoreIllustrates();
            Assert.Contains(scores, s => s.ID == (int)ScoreIllustrateEnum.FIB4);
        }

        /// <summary>Configuration values are set and read back through ConfigurationServiceProxy.</summary>
        [Fact]
        public async Task Configuration_set_and_get()
        {
            var config = new ConfigurationServiceProxy(_host.Http, _host.ServiceManager);
            await config.SetString("Reporting.Standard.LicInstitutionName", "Clinic B");
            Assert.Equal("Clinic B", await config.Get<string>("Reporting.Standard.LicInstitutionName"));
        }

        /// <summary>Report templates are added and listed; the exam statistics count the exams of a day.</summary>
        [Fact]
        public async Task Report_templates_and_statistics()
        {
            var added = await PostJson("api/ReportTemplate/AddOrUpdate", new ReportTemplateModelV1 { DisplayName = "Liver", FileName = "liver.trdp", IsActivate = true });
            Assert.True((int)added > 0, added.ToString());
            var all = await _host.Http.Get<JToken>(_host.Url + "/api/ReportTemplate/GetAll");
            Assert.Contains("liver.trdp", all.Value.ToString());

            // Exams counted per exam date.
            _host.Execute("insert into exam (ExamUID, Date) values ('ST-1', '2001-02-03 04:05:06'), ('ST-2', '2001-02-03 04:05:06')");
            var reporting = new ReportingServiceProxy(_host.Http, _host.ServiceManager);
            Assert.Equal(2, (await reporting.GetExamStatistics()).Single(e => e.ExamDate == new DateTime(2001, 2, 3)).ExamCount);

            // The report indications the settings screen edits: read, saved and read back.
            var infos = (await reporting.GetAllReportIndicationsInfo()).ToList();
            Assert.NotEmpty(infos);
            Assert.True(await reporting.SaveReportIndicationsInfo(infos.Take(1)));
            Assert.Single(await reporting.GetAllReportIndicationsInfo());
        }

        /// <summary>Device properties are added and read back through DevicePropertyProxy.</summary>
        [Fact]
        public async Task Device_properties()
        {
            var proxy = new DevicePropertyProxy(_host.Http, _host.ServiceManager);
            Assert.True(await proxy.Add(new DeviceProperty { Device = "SN-7", Property = "BindInstitutionID", Value = "I-7" }));
            var property = await proxy.GetByDeviceAndProperty("SN-7", "BindInstitutionID");
            Assert.Equal("I-7", property.Value);
        }

        /// <summary>An exam created for an institution is pushed over SignalR to a desktop client in that group.</summary>
        [Fact]
        public async Task SignalR_push_reaches_client()
        {
            var serviceManager = new ServiceManager(new Configuration(), new ESLogger("server-tests"));
            Assert.True(await serviceManager.Connect(_host.Url, "inst-9"));
            var b = new ContainerBuilder();
            b.RegisterInstance(serviceManager).As<IServiceManager>();
            b.RegisterInstance(new ESLogger("server-tests")).As<ILogger>();
            var notifications = new NotificationProxy(new AutofacServiceContainer(b.Build()));
            var received = new TaskCompletionSource<ExamChange>();
            notifications.OnExamChanged += (s, e) => received.TrySetResult(e.ExamChange);

            var exam = NewExam("inst-9");
            await new ExamServiceProxy(_host.Http, _host.ServiceManager).Create(Tuple.Create(exam, (string)null));
            var pushed = await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(30)));
            Assert.Same(received.Task, pushed);
            Assert.Equal(exam.ExamUID, received.Task.Result.Exam.ExamUID);
        }

        /// <summary>Static files: content with the API token (refreshtoken) and refused without it, the report folder, client updates.</summary>
        [Fact]
        public async Task Static_content_needs_the_api_token()
        {
            var dir = Directory.CreateDirectory(Path.Combine(_host.ServerWorkspace.ContentRoot.FullName, "exam-1"));
            File.WriteAllText(Path.Combine(dir.FullName, "note.txt"), "hello");
            var token = (await _host.Http.Get<string>(_host.Url + "/refreshtoken")).Value;

            using (var client = new HttpClient())
            {
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(_host.Url + "/content/exam-1/note.txt")).StatusCode);
                Assert.Equal("hello", await client.GetStringAsync(_host.Url + "/content/exam-1/note.txt?token=" + token));
                Assert.Contains("note.txt", await client.GetStringAsync(_host.Url + "/content/exam-1/?token=" + token));

                // Published reports are listed with the report page template; client update files are served as is.
                File.WriteAllText(Path.Combine(_host.ServerWorkspace.ReportRoot.FullName, "r-1.pdf"), "%PDF");
                var listing = await client.GetStringAsync(_host.Url + "/report/");
                Assert.Contains("r-1.pdf", listing);
                Assert.Contains("breadcrumb", listing);
                File.WriteAllText(Path.Combine(_host.ServerWorkspace.PublishRoot.FullName, "version.json"), "{\"version\":\"1.0\"}");
                Assert.Contains("1.0", await client.GetStringAsync(_host.Url + "/client/version.json"));
            }
        }

        /// <summary>POST api/qr/{id} makes the QR content of an exam (plain content, FromObject | CreateContent).</summary>
        [Fact]
        public async Task QR_code_of_an_exam()
        {
            var exam = NewExam();
            await new ExamServiceProxy(_host.Http, _host.ServiceManager).Create(Tuple.Create(exam, (string)null));
            var options = (int)(QRCodeCreationOptions.FromObject | QRCodeCreationOptions.CreateContent);
            var qr = await PostJson($"api/qr/{exam.ExamUID}?options={options}", new Dictionary<string, string> { { "id", exam.ExamUID } });
            Assert.False(string.IsNullOrEmpty(qr.Value<string>("Content")), qr.ToString());
        }

        /// <summary>The desktop's score calculator: a lab value is stored (createScoreMedicalIndexValue), a FIB-4 run on
        /// the patient's exam is listed by getPatientScore and read back by getScoreCaculatorRecord with the exam's LSM/CAP,
        /// which the cap and stiffness statistics also report.</summary>
        [Fact]
        public async Task Score_records_and_cap_stiffness_statistics()
        {
            var patient = await new PatientServiceProxy(_host.Http, _host.ServiceManager).Create(new Patient { Code = "PS-" + Guid.NewGuid().ToString("N").Substring(0, 8), FirstName = "Di", LastName = "Wu" });
            var exam = NewExam();
            exam.PatientId = patient.ID.ToString();
            exam.StiffnessMedianValue = 123;
            exam.CAPMedian = 287;
            await new ExamServiceProxy(_host.Http, _host.ServiceManager).Create(Tuple.Create(exam, (string)null));

            var value = await new ScoreMedicalValueService(_host.Http, _host.ServiceManager).CreateScoreMedicalIndexValue(
                new ScoreMedicalIndexValueReq { PatientID = patient.ID, MedicalIllustrateID = (int)MedicalIndexIllustrateEnum.AST, Result = 40 });
            Assert.Equal(40, _host.Query<double>("select Result from score_medicalIndex_value where ID=@id and PatientID=@p", new { id = value.ID, p = patient.ID }).Single());

            var scores = new ScoreMedicalService(_host.Http, _host.ServiceManager);
            await scores.ScoreCaculatorNewest(new Core.Data.Model.ScoreCaculatorReq
            {
                PatientID = patient.ID, ExamUID = exam.ExamUID, DateOfBirth = new DateTime(1970, 1, 1), AST = 40, ALT = 30, PLT = 200,
                ScoreTypeList = new List<ScoreIllustrateEnum> { ScoreIllustrateEnum.FIB4 },
            });
            var record = Assert.Single(await scores.GetPatientScore(patient.ID, exam.ExamUID));
            var detail = await new ScoreIllustrateService(_host.Http, _host.ServiceManager).GetScoreCaculatorRecord(record.RecordID);
            Assert.Equal(ScoreIllustrateEnum.FIB4, Assert.Single(detail.ScoreTypeList));
            Assert.True(detail.FIB4 > 0);
            Assert.Equal(12.3, detail.LSM.Value, 3);
            Assert.Equal(287, detail.CAP);

            var reporting = new ReportingServiceProxy(_host.Http, _host.ServiceManager);
            Assert.Contains(287d, await reporting.GetCapStatistics());
            Assert.Contains(await reporting.GetStiffnessStatistics(), s => Math.Abs(s - 12.3) < 1e-6);
        }

        /// <summary>Publish stores the report and marks the exam Published, recall marks both Discarded (ExamServiceProxy).
        /// With no licence file both still pass: the server gates neither (only the LHM upload after publish reads the
        /// licence). The backup timer is started and stopped through BackupFileServiceProxy.</summary>
        [Fact]
        public async Task Report_publish_recall_and_backup_task()
        {
            var exams = new ExamServiceProxy(_host.Http, _host.ServiceManager);
            var exam = await exams.Create(Tuple.Create(NewExam(), (string)null));
            var user = new UserInfo { ID = "1", UserName = "doc" };
            var published = await exams.PublishReport(new ExtendMessageData<Report>
            {
                UserInfo = user,
                MessgaeData = new Report { ExamId = exam.ExamUID, Exam = exam, Format = ".pdf", ReportBinary = Encoding.UTF8.GetBytes("%PDF-1.4") },
            });
            Assert.StartsWith("/reportviewer?reportId=", published.Key);
            Assert.Equal((int)ReportStatus.Published, _host.Query<int>("select ReportStatus from exam where ExamUID=@id", new { id = exam.ExamUID }).Single());
            Assert.Single(_host.Query<string>("select ExamUid from exam_sign where ExamUid=@id", new { id = exam.ExamUID }));

            var recalled = await exams.RecallReport(new ExtendMessageData<Exam> { UserInfo = user, MessgaeData = exam });
            Assert.True(recalled.Key);
            Assert.Equal((int)ReportStatus.Discarded, _host.Query<int>("select ReportStatus from exam where ExamUID=@id", new { id = exam.ExamUID }).Single());
            Assert.Equal((int)ReportStatus.Discarded, _host.Query<int>("select Status from fsconnect_report where ExamId=@id", new { id = exam.ExamUID }).Single());

            var backup = new BackupFileServiceProxy(_host.Http, _host.ServiceManager);
            await backup.BeginBackUp();
            await backup.EndBackUp();
            Assert.Equal("已关闭定时备份", (await _host.Http.Post<object>(_host.Url + "/EndBackupTask", null)).Value?.ToString());
        }

        /// <summary>A score report recall (sent as the desktop sends it, without status or file) marks the published
        /// score report of that exam record Discarded.</summary>
        [Fact]
        public async Task Score_report_publish_and_recall()
        {
            var exams = new ExamServiceProxy(_host.Http, _host.ServiceManager);
            var exam = await exams.Create(Tuple.Create(NewExam(), (string)null));
            var user = new UserInfo { ID = "1", UserName = "doc" };
            await exams.PublishScoreReport(new ExtendMessageData<ReportScore>
            {
                UserInfo = user,
                MessgaeData = new ReportScore { ExamId = exam.ExamUID, Exam = exam, RecordId = 7, Format = ".pdf", ReportBinary = Encoding.UTF8.GetBytes("%PDF-1.4") },
            });

            await exams.RecallScoreReport(new ExtendMessageData<ReportScore>
            {
                UserInfo = user,
                MessgaeData = new ReportScore { ExamId = exam.ExamUID, Exam = exam, RecordId = 7 },
            });
            Assert.Equal((int)ReportStatus.Discarded, _host.Query<int>("select Status from fsconnect_reportScore where ExamId=@id", new { id = exam.ExamUID }).Single());
        }
    }
}
