using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Common.QRCoder;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;
using Xunit;

namespace Telvevan.Business.Tests
{
    /// <summary>Batch score reports, exam file backup and prepaid exam (PPE) keys.</summary>
    public class BatchBackupPpeTests : IClassFixture<BusinessHost>
    {
        private readonly BusinessHost _host;
        public BatchBackupPpeTests(BusinessHost host) => _host = host;

        [Fact]
        public async Task BatchProcess_PagesScoreRecordsByDeviceAndPublishState()
        {
            _host.Execute(@"insert into exam (ExamUID, InstitutionId, DeviceSerialNumber) values ('B-1', 'I-1', 'SN-1'), ('B-2', 'I-1', 'SN-1'), ('B-3', 'I-1', 'SN-9');
                insert into score_calculation_record (PatientID, ExamUID, WorklistUid, CreateTime, IsDelete, ReportStatus) values
                (1, 'B-1', 'W-1', UTC_TIMESTAMP(), 0, 1), (1, 'B-2', 'W-2', UTC_TIMESTAMP(), 0, 0), (1, 'B-3', 'W-3', UTC_TIMESTAMP(), 0, 1), (1, 'B-1', 'W-1', UTC_TIMESTAMP(), 1, 1);");
            var batch = _host.Get<IBatchProcessService>();

            var published = await batch.GetBatchProcessExamByRangeAsync(new BatchProcessFilter { Filter = v => v.InstitutionId == "I-1", Devices = "'SN-1'", PublishStatus = 1, PageSize = 10, IsDesc = true });
            var byWorklist = await batch.GetByWorklistID("W-2");

            Assert.Equal(new[] { "B-1" }, published.Select(v => v.ExamUid));
            Assert.True(byWorklist.Key);
            Assert.Equal("B-2", byWorklist.Value.Value.Single().ExamUid);
            Assert.False((await batch.GetByWorklistID(null)).Key);
            Assert.Equal(new[] { "B-3" }, await batch.GetInexistentExamUid(new[] { "B-3", "NONE" }));
        }

        [Fact]
        public async Task MoveToBackup_MovesTheExamFileAndItsJson_KeepingAReplacedCopy()
        {
            var staging = _host.Workspace.StagingRoot.FullName;
            var backup = _host.Workspace.BackupRoot.FullName;
            File.WriteAllText(Path.Combine(staging, "a.fibx"), "exam");
            File.WriteAllText(Path.Combine(staging, "a.json"), "{}");
            File.WriteAllText(Path.Combine(backup, "b.fibx"), "older");

            await _host.Get<IBackupFileService>().MoveToBackup(new FileInfo(Path.Combine(staging, "a.fibx")), "b.fibx", null);

            Assert.Equal("exam", File.ReadAllText(Path.Combine(backup, "b.fibx")));
            Assert.Equal("older", File.ReadAllText(Path.Combine(backup, "b.fibx.bak")));
            Assert.True(File.Exists(Path.Combine(backup, "b.json")));
            Assert.Empty(Directory.GetFiles(staging));
        }

        [Fact]
        public async Task PpeKeys_SyncFromADevice_OnceEach_AndCountDownPerDevice()
        {
            var key = new PPEKeyPayloadFor4_1_7 { UID = "PPE-1", IssueTo = "Clinic", InstitutionId = "I-1", VelmeTecDevice = "SN-P", ExamCount = 3, CreatedOn = DateTime.UtcNow, ExpireOn = DateTime.UtcNow.AddDays(10), FileExpireOn = DateTime.UtcNow.AddDays(1) };
            var bytes = new AesCryptoProvider(BusinessHost.QrKey, BusinessHost.QrIV).Encrypt(new MsgPackCliSerializer().Serialize(key));
            var content = "http://device/FSQR3/" + new Base32Converter().ToString(bytes);
            var ppe = _host.Get<IPPEManagementService>();
            var sync = new SynchronizePpeModel { DeviceSN = "SN-P", EncryptPpeKeys = new List<string> { content, "FSQR3/NOTAKEY" } };

            Assert.Equal(new List<string> { "PPE-1" }, await ppe.SynchronousPPEAsync(sync));
            Assert.Equal(new List<string> { "PPE-1" }, await ppe.SynchronousPPEAsync(sync));
            var stored = (await ppe.QueryByDevicesAsync(new[] { "SN-P" })).Single();
            Assert.Equal((3, 3), (stored.ExamCount, stored.RemainingTimes));
            Assert.Single(_host.Hub.PPEChanges, c => c.Type == PPEChanged.PPEChangedType.Add);

            stored.RemainingTimes = 1;
            Assert.Equal(1, await ppe.UpdatePPEAsync(stored));
            Assert.Contains("1", await ppe.GetAlertString("SN-P", 2, 1));
            Assert.Equal(string.Empty, await ppe.GetAlertString("SN-P", 0, 1));
        }

        [Fact]
        public async Task PpeExam_RecordsAnExamOnAKey_FoundThroughTheDataView()
        {
            _host.Execute("insert into exam (ExamUID, DeviceSerialNumber) values ('PX-1', 'SN-P')");
            var exams = _host.Get<IPPEExamService>();

            Assert.True(await exams.AddAsync(new PPEExam { ExamUId = "PX-1", PpekeyUId = "PPE-9", ValidMeasurement = 10, TotalMeasurement = 12, ExamAt = DateTime.UtcNow }));
            Assert.Equal("PPE-9", (await exams.GetPPEExamByExamUidAsync("PX-1")).PpekeyUId);
            Assert.Equal(new[] { "PX-1" }, (await exams.GetExamsByPPEKeyAsync("PPE-9")).Select(e => e.ExamUid));
            Assert.Equal(1, await exams.RemoveAsync(new PPEExam { ExamUId = "PX-1" }));
        }
    }
}
