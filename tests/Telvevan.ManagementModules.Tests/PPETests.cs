using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Business.Service;
using Telvevan.Common.QRCoder;
using Telvevan.Core.Data.PPEModel;
using Telvevan.FibroViewLite.Client;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.ManagementModules.Tests
{
    /// <summary>037: pay-per-exam keys and the exams recorded on them, through the 021 proxies and the module's routes.</summary>
    [Collection("server")]
    public class PPETests
    {
        private readonly ServerHost _host;
        public PPETests(ServerHost host) => _host = host;

        /// <summary>A device's QR payload as the device lays it out (MsgPack, Base32 behind the version mark), without the
        /// AES the device adds: no test holds the device's key.</summary>
        private static string Qr<T>(T payload) =>
            "http://device/FSQR3/" + new Base32Converter().ToString(new MsgPackCliSerializer().Serialize(payload));

        /// <summary>The server reads a device's codes (keys, import records, exam reports) with its built-in key, written as
        /// 030 PPEExamService writes its own: each code is refused and no key or exam is stored.</summary>
        [Fact]
        public async Task DeviceCodes_AreRefused_NoKeyOrExamStored()
        {
            var keys = new PPEManagementServiceProxy(_host.Http, _host.ServiceManager);
            var payload = new PPEKeyPayloadFor4_1_7 { UID = "K-2", IssueTo = "Clinic", InstitutionId = "I-1", VelmeTecDevice = "SN-2", ExamCount = 3, CreatedOn = DateTime.UtcNow, ExpireOn = DateTime.UtcNow.AddDays(10), FileExpireOn = DateTime.UtcNow.AddDays(1) };

            Assert.Empty(await keys.SynchronousPPEAsync(new SynchronizePpeModel { DeviceSN = "SN-2", EncryptPpeKeys = new List<string> { Qr(payload) } }));
            Assert.Null(await keys.GetPPEByUidAsync("K-2"));
            Assert.True((await _host.Http.Get<DateTime>(_host.Url + "/syncppe/ServerUtcTime")).Value > DateTime.UtcNow.AddMinutes(-1));

            var imported = new ImportedPpeRecordPayload { DeviceSN = "SN-2", ImportedPpeKeys = new Dictionary<string, DateTime> { ["K-2"] = DateTime.UtcNow } };
            Assert.False((await _host.Http.Post<bool>(_host.Url + "/syncppe/ImportedPpeRecord", Qr(imported))).Value);
            var exam = new PPEExam { ExamUId = "PX-1", PpekeyUId = "K-2", ValidMeasurement = 10, TotalMeasurement = 12, ExamAt = DateTime.UtcNow };
            Assert.False((await _host.Http.Post<bool>(_host.Url + "/syncppe/ReportExam", Qr(exam))).Value);
            Assert.Null(await keys.GetPPEByUidAsync("K-2"));
            Assert.Null(await new PPEExamServiceProxy(_host.Http, _host.ServiceManager).GetPPEExamByExamUidAsync("PX-1"));
        }

        [Fact]
        public async Task Exams_RecordedOnAKey_AddReadUpdateAndRemove()
        {
            var exams = new PPEExamServiceProxy(_host.Http, _host.ServiceManager);
            _host.Execute("insert into exam (ExamUID, DeviceSerialNumber) values ('PX-3', 'SN-3')");

            Assert.True(await exams.AddAsync(new PPEExam { ExamUId = "PX-3", PpekeyUId = "K-3", ValidMeasurement = 10, TotalMeasurement = 12, ExamAt = DateTime.UtcNow }));
            Assert.Equal("K-3", (await exams.GetPPEExamByExamUidAsync("PX-3")).PpekeyUId);
            Assert.Equal(new[] { "PX-3" }, (await exams.GetPPEExamByPPEkeyAsync("K-3")).Select(e => e.ExamUId));
            Assert.Equal(new[] { "PX-3" }, (await exams.GetExamsByPPEKeyAsync("K-3")).Select(e => e.ExamUid));
            Assert.Contains(await exams.GetAllAsync(), e => e.ExamUId == "PX-3");
            var end = new DateTime(2024, 1, 2, 3, 4, 5);
            Assert.Equal(1, await exams.UpdatePPEExamAsync(new PPEExam { ExamUId = "PX-3", PpekeyUId = "K-3", ValidMeasurement = 9, TotalMeasurement = 10, ExamEnd = end }));
            Assert.Equal(end, (await exams.GetPPEExamByExamUidAsync("PX-3")).ExamEnd);
            Assert.Equal(1, await exams.RemoveAsync(new PPEExam { ExamUId = "PX-3" }));
            Assert.Null(await exams.GetPPEExamByExamUidAsync("PX-3"));
        }
    }
}
