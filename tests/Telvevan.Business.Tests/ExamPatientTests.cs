/*
 * Exercises the exam, patient and score services through one BusinessHost shared by the class.
 * Each test makes its own patient and exams with fresh random UIDs, so its rows are told apart
 * from those of other tests in the shared database. The tests check that a new exam takes the
 * institution bound to its device, that assignment copies patient fields and raises a notification
 * and a channel message, and that an update refuses a deleted exam. They also cover patient
 * lookups, counts and deletion, and that computed scores equal the ScoreCaculator formulas and are
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service.Interface;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Telvevan.Scores;
using Xunit;

namespace Telvevan.Business.Tests
{
    /// <summary>Exams, patients and patient scores (IExamService, IPatientService, IPatientScoreService).</summary>
    public class ExamPatientTests : IClassFixture<BusinessHost>
    {
        private readonly BusinessHost _host;
        public ExamPatientTests(BusinessHost host) => _host = host;

        /// <summary>
        /// Every patient gets the same name, sex, birth date and contact, so tests tell them apart
        /// only by the code passed in; the returned Patient carries the generated ID.
        /// </summary>
        private Task<Patient> NewPatient(string code) => _host.Get<IPatientService>().Create(new Patient
        {
            Code = code, FirstName = "Ann", LastName = "Lee", Gender = Gender.Female, DateOfBirth = new DateTime(1970, 5, 1), Contact = "555",
        });

        /// <summary>
        /// "EX" followed by 32 hex digits of a new Guid, so exam UIDs do not repeat between tests
        /// or runs.
        /// </summary>
        private static string Uid() => "EX" + Guid.NewGuid().ToString("N");

        [Fact]
        public async Task CreateExam_TakesTheBoundInstitution_AndQueryJoinsPatientAndWorklist()
        {
            var patient = await NewPatient("P-1");
            // Binds device SN-1 to INST-1; the exam below is sent with InstitutionId "OTHER", and
            // the assertion expects the bound value to replace it.
            await _host.Get<IDevicePropertyService>().Add(new DeviceProperty { Device = "SN-1", Property = "BindInstitutionID", Value = "INST-1" });
            var uid = Uid();
            // A worklist row W-1 tied to this exam UID and patient, inserted by SQL so that
            // QueryByExamUid has a worklist to join.
            _host.Execute("insert into fsconnect_worklist (Uid, ExamUid, PatientId, TimeArrival) values ('W-1', @uid, @id, UTC_TIMESTAMP())", new { uid, id = patient.ID });

            var created = await _host.Get<IExamService>().CreateExam(new Exam
            {
                ExamUID = uid, DeviceSerialNumber = "SN-1", InstitutionId = "OTHER", PatientId = patient.ID.ToString(), WorklistUid = "W-1", Date = DateTime.UtcNow,
            });
            var found = (await _host.Get<IExamService>().QueryByExamUid(uid)).Single();

            Assert.Equal("INST-1", created.InstitutionId);
            Assert.Equal("P-1", found.Patient.Code);
            Assert.Equal("W-1", found.Worklist.Uid);
        }

        [Fact]
        public async Task AssignToPatient_CopiesThePatient_NotifiesAndAsksTheChannelsForTheExam()
        {
            var patient = await NewPatient("P-2");
            var uid = Uid();
            await _host.Get<IExamService>().CreateExam(new Exam { ExamUID = uid, DeviceSerialNumber = "SN-2" });
            var exams = _host.Get<IExamService>();

            // With a null user the assignment is expected to fail and return false; the same call
            // with a user is expected to succeed.
            Assert.False(await exams.AssignToPatient(uid, patient.ID, (null, "S")));
            Assert.True(await exams.AssignToPatient(uid, patient.ID, (new UserInfo { ID = "1", InstitutionId = "INST-1" }, "S")));

            var exam = await exams.GetById(uid);
            // The exam takes the patient's code and first name, and the patient ID in its string
            // form.
            Assert.Equal(("P-2", "Ann", patient.ID.ToString()), (exam.Code, exam.FirstName, exam.PatientId));
            Assert.Contains(_host.Notifications.Exams, c => c.ExamUID == uid && c.Type == ExamChange.ExamChangeType.Assign);
            // The channel message is keyed by the GetExamBasic command name and its value must
            // mention the exam UID.
            Assert.Contains(_host.Channel.Messages, m => m.Key == CommandType.GetExamBasic.ToString() && m.Value.Contains(uid));
        }

        [Fact]
        public async Task UpdateQuery_WritesACheckedExam_AndRefusesADeletedOne()
        {
            var uid = Uid();
            var exams = _host.Get<IExamService>();
            var exam = await exams.CreateExam(new Exam { ExamUID = uid, DeviceSerialNumber = "SN-3" });

            exam.Comments = "checked";
            var updated = await exams.UpdateQuery(Tuple.Create(exam, "S"));
            // Marks the exam deleted straight in the table, after the first update succeeded.
            _host.Execute("update exam set IsDeleted = 1 where ExamUID = @uid", new { uid });

            Assert.Equal("checked", (await exams.GetById(uid)).Comments);
            Assert.NotNull(updated.Timestamp);
            // A second update of the now deleted exam is expected to give null rather than throw.
            Assert.Null(await exams.UpdateQuery(Tuple.Create(exam, "S")));
        }

        [Fact]
        public async Task Patient_CreateQueryCountAndDelete()
        {
            var patients = _host.Get<IPatientService>();
            var patient = await NewPatient("P-4");
            var uid = Uid();
            // Links the exam to the patient both by Code and by PatientId, so the count by code
            // below finds it.
            await _host.Get<IExamService>().CreateExam(new Exam { ExamUID = uid, Code = "P-4", PatientId = patient.ID.ToString(), Date = DateTime.UtcNow });

            Assert.False(string.IsNullOrEmpty(patient.DsPatientUid));
            Assert.Equal(patient.ID, (await patients.QueryByDsPatientUid(patient.DsPatientUid)).Single().ID);
            Assert.Equal(patient.ID, (await patients.Query(p => p.Code == "P-4")).Single().ID);
            var count = await patients.GetPatientExamCount("P-4");
            // One exam is expected, and the latest exam UID is this exam's.
            Assert.Equal((1, uid), (count.examCount, count.LatestESUID));

            Assert.True(await patients.Delete(patient.ID.ToString()));
            Assert.DoesNotContain(await patients.GetAll(), p => p.ID == patient.ID);
        }

        [Fact]
        public async Task ScoreCaculatorNewest_StoresTheScoresOf043_AndGetPatientScoreReadsThem()
        {
            var patient = await NewPatient("P-5");
            var uid = Uid();
            // The exam holds StiffnessMedianValue 75 and CAPMedian 280; the score formulas below
            // read stiffness from it.
            await _host.Get<IExamService>().CreateExam(new Exam { ExamUID = uid, PatientId = patient.ID.ToString(), StiffnessMedianValue = 75, CAPMedian = 280 });
            var scores = _host.Get<IPatientScoreService>();
            var req = new ScoreCaculatorReq
            {
                PatientID = patient.ID, ExamUID = uid, Gender = Gender.Male, DateOfBirth = new DateTime(1970, 5, 1), DM = false,
                AST = 40, ALT = 30, PLT = 200, TBIL = 12, ALB = 42,
                ScoreTypeList = new List<ScoreIllustrateEnum> { ScoreIllustrateEnum.FAST, ScoreIllustrateEnum.FIB4, ScoreIllustrateEnum.AGILE4 },
            };

            var result = await scores.ScoreCaculatorNewest(req);
            // Age by calendar year alone, so the birth month is not taken into account; the FIB4
            // expectation uses this same value.
            var age = (uint)(DateTime.Now.Year - 1970);
            var byType = result.Value.ScoreResult.ToDictionary(s => s.Key, s => s.Value);
            // Key.Key is the success flag, and Key.Value is shown as the failure message.
            Assert.True(result.Key.Key, result.Key.Value);
            // Expected values pass 7.5 for the stored 75, so the service is expected to use a
            // tenth of StiffnessMedianValue, together with CAP 280 and AST 40.
            Assert.Equal(ScoreCaculator.Fast(7.5, 280, 40).FAST, byType[ScoreIllustrateEnum.FAST]);
            Assert.Equal(ScoreCaculator.CalculateFIB4(age, 40, 200, 30), byType[ScoreIllustrateEnum.FIB4]);
            Assert.Equal(ScoreCaculator.CalculateAgile4(7.5, 200, 30, 40, 1, 0), byType[ScoreIllustrateEnum.AGILE4]);

            // Reads the stored scores back: exactly one record, with the same RecordID and FAST
            // value that the calculation returned.
            var stored = (await scores.GetPatientScore(patient.ID, uid)).Value.Single();
            Assert.Equal(result.Value.RecordID, stored.RecordID);
            Assert.Equal(byType[ScoreIllustrateEnum.FAST], stored.FAST);
        }
    }
}
