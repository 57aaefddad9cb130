/*
 * Checks two business services through one BusinessHost that xUnit's IClassFixture shares between
 * the class's tests. The first is the batch lookup that pages score calculation records by
 * institution, device and report status. The second is the backup move that carries an exam file
 * and its JSON sidecar from the staging folder into the backup folder under a new name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;
using Xunit;

namespace Telvevan.Business.Tests
{
    /// <summary>Batch score reports and exam file backup.</summary>
    public class BatchBackupPpeTests : IClassFixture<BusinessHost>
    {
        private readonly BusinessHost _host;
        public BatchBackupPpeTests(BusinessHost host) => _host = host;

        /// <summary>The lookup by worklist goes through the server's route in Modules ServerModuleTests.</summary>
        [Fact]
        public async Task BatchProcess_PagesScoreRecordsByDeviceAndPublishState()
        {
            // Seeds three exams and four score records: B-1 (I-1, SN-1, ReportStatus 1) twice,
            // once with IsDelete 1; B-2 on SN-1 but with ReportStatus 0; and B-3 in I-1 but on
            // device SN-9.
            _host.Execute(@"insert into exam (ExamUID, InstitutionId, DeviceSerialNumber) values ('B-1', 'I-1', 'SN-1'), ('B-2', 'I-1', 'SN-1'), ('B-3', 'I-1', 'SN-9');
                insert into score_calculation_record (PatientID, ExamUID, WorklistUid, CreateTime, IsDelete, ReportStatus) values
                (1, 'B-1', 'W-1', UTC_TIMESTAMP(), 0, 1), (1, 'B-2', 'W-2', UTC_TIMESTAMP(), 0, 0), (1, 'B-3', 'W-3', UTC_TIMESTAMP(), 0, 1), (1, 'B-1', 'W-1', UTC_TIMESTAMP(), 1, 1);");
            var batch = _host.Get<IBatchProcessService>();

            // Devices is given already SQL-quoted, as 'SN-1', while the institution is given
            // through a predicate.
            var published = await batch.GetBatchProcessExamByRangeAsync(new BatchProcessFilter { Filter = v => v.InstitutionId == "I-1", Devices = "'SN-1'", PublishStatus = 1, PageSize = 10, IsDesc = true });

            // Only B-1 is expected: B-2 fails PublishStatus 1, B-3 is on SN-9, and the deleted
            // copy of B-1 must not give a second entry.
            Assert.Equal(new[] { "B-1" }, published.Select(v => v.ExamUid));
            // Of B-3, which has an exam row, and NONE, which has none, the call is expected to
            // give back B-3 alone.
            Assert.Equal(new[] { "B-3" }, await batch.GetInexistentExamUid(new[] { "B-3", "NONE" }));
        }

        [Fact]
        public async Task MoveToBackup_MovesTheExamFileAndItsJson_KeepingAReplacedCopy()
        {
            var staging = _host.Workspace.StagingRoot.FullName;
            var backup = _host.Workspace.BackupRoot.FullName;
            // a.fibx and a.json sit in staging, and an older b.fibx already sits in the backup
            // folder under the target name.
            File.WriteAllText(Path.Combine(staging, "a.fibx"), "exam");
            File.WriteAllText(Path.Combine(staging, "a.json"), "{}");
            File.WriteAllText(Path.Combine(backup, "b.fibx"), "older");

            await _host.Get<IBackupFileService>().MoveToBackup(new FileInfo(Path.Combine(staging, "a.fibx")), "b.fibx", null);

            // The exam file arrives under the given name b.fibx, the file it replaced is kept as
            // b.fibx.bak, and the sidecar follows the new base name as b.json, leaving staging
            // empty.
            Assert.Equal("exam", File.ReadAllText(Path.Combine(backup, "b.fibx")));
            Assert.Equal("older", File.ReadAllText(Path.Combine(backup, "b.fibx.bak")));
            Assert.True(File.Exists(Path.Combine(backup, "b.json")));
            Assert.Empty(Directory.GetFiles(staging));
        }
    }
}
