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

namespace Telvevan.Modules2.Tests
{
    /// <summary>037: pay-per-exam keys and the exams recorded on them, through the 021 proxies and the module's routes.</summary>
    [Collection("server")]
    public class PPETests
    {
        private readonly ServerHost _host;
        public PPETests(ServerHost host) => _host = host;

        /// <summary>A device's QR payload: MsgPack, AES, Base32 behind the version mark.</summary>
        private static string Qr<T>(T payload) =>
            "http://device/FSQR3/" + new Base32Converter().ToString(new AesCryptoProvider(ServerHost.QrKey, ServerHost.QrIV).Encrypt(new MsgPackCliSerializer().Serialize(payload)));

        [Fact]
        public async Task Keys_AddReadQueryUpdateAlertAndRemove()
        {
            var keys = new PPEManagementServiceProxy(_host.Http, _host.ServiceManager);
            Assert.True(await keys.AddPPEAsync(new RealtimePPEKeyPayload { UID = "K-1", IssueTo = "Clinic", InstitutionId = "I-1", VelmeTecDevice = "SN-1", ExamCount = 5, CreatedOn = DateTime.UtcNow, ExpireOn = DateTime.UtcNow.AddDays(30) }));

            var key = await keys.GetPPEByUidAsync("K-1");
            Assert.Equal(5, key.RemainingTimes);
            Assert.Contains(await keys.GetAllPPEAsync(), k => k.UID == "K-1");
            Assert.Equal("K-1", (await keys.QueryByDevicesAsync(new[] { "SN-1" })).Single().UID);

            key.RemainingTimes = 1;
            Assert.Equal(1, await keys.UpdatePPEAsync(key));
            Assert.Contains("1", await keys.GetAlertString("SN-1", 2, 1));
            Assert.Equal(1, await keys.RemovePPEAsync(key));
            Assert.Null(await keys.GetPPEByUidAsync("K-1"));
        }

        [Fact]
        public async Task Device_SyncsKeys_ReportsImportsAndExams_CountingDown()
        {
            var keys = new PPEManagementServiceProxy(_host.Http, _host.ServiceManager);
            var exams = new PPEExamServiceProxy(_host.Http, _host.ServiceManager);
            var payload = new PPEKeyPayloadFor4_1_7 { UID = "K-2", IssueTo = "Clinic", InstitutionId = "I-1", VelmeTecDevice = "SN-2", ExamCount = 3, CreatedOn = DateTime.UtcNow, ExpireOn = DateTime.UtcNow.AddDays(10), FileExpireOn = DateTime.UtcNow.AddDays(1) };

            Assert.Equal(new List<string> { "K-2" }, await keys.SynchronousPPEAsync(new SynchronizePpeModel { DeviceSN = "SN-2", EncryptPpeKeys = new List<string> { Qr(payload) } }));
            Assert.True((await _host.Http.Get<DateTime>(_host.Url + "/syncppe/ServerUtcTime")).Value > DateTime.UtcNow.AddMinutes(-1));

            var imported = new ImportedPpeRecordPayload { DeviceSN = "SN-2", ImportedPpeKeys = new Dictionary<string, DateTime> { ["K-2"] = DateTime.UtcNow } };
            Assert.True((await _host.Http.Post<bool>(_host.Url + "/syncppe/ImportedPpeRecord", Qr(imported))).Value);
            Assert.True((await keys.GetPPEByUidAsync("K-2")).Imported);

            _host.Execute("insert into exam (ExamUID, DeviceSerialNumber) values ('PX-1', 'SN-2')");
            var exam = new PPEExam { ExamUId = "PX-1", PpekeyUId = "K-2", ValidMeasurement = 10, TotalMeasurement = 12, ExamAt = DateTime.UtcNow };
            Assert.True((await _host.Http.Post<bool>(_host.Url + "/syncppe/ReportExam", Qr(exam))).Value);
            Assert.Equal(2, (await keys.GetPPEByUidAsync("K-2")).RemainingTimes);

            Assert.Equal("K-2", (await exams.GetPPEExamByExamUidAsync("PX-1")).PpekeyUId);
            Assert.Equal(new[] { "PX-1" }, (await exams.GetPPEExamByPPEkeyAsync("K-2")).Select(e => e.ExamUId));
            Assert.Equal(new[] { "PX-1" }, (await exams.GetExamsByPPEKeyAsync("K-2")).Select(e => e.ExamUid));
            Assert.True(await exams.AddAsync(new PPEExam { ExamUId = "PX-2", PpekeyUId = "K-2", ValidMeasurement = 8, TotalMeasurement = 10 }));
            Assert.Equal(2, (await exams.GetAllAsync()).Count());
            Assert.Equal(1, await exams.UpdatePPEExamAsync(new PPEExam { ExamUId = "PX-2", PpekeyUId = "K-2", ValidMeasurement = 9, TotalMeasurement = 10 }));
            Assert.Equal(1, await exams.RemoveAsync(new PPEExam { ExamUId = "PX-2" }));
            Assert.Null(await exams.GetPPEExamByExamUidAsync("PX-2"));
        }
    }
}
