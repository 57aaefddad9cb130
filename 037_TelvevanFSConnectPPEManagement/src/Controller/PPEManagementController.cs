/*
 * Exposes HTTP endpoints for PPE keys, passing each request to one shared PPEService and returning
 * its result through Ok, or through Error when input is missing or an exception is thrown. Besides
 * plain add, update, remove and lookups, it accepts bulk synchronization models, a QR-encoded
 * record of keys imported by a device, alert text requests and device-filtered queries. The QR
 * parser is taken from the PPEService instance rather than resolved, so the service must be built
 * before that field is set.
 */
using Telvevan.Common.QRCoder;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Business.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FSConnect.PPEManagement.Controller
{
    public class PPEManagementController : ApiControllerBase
    {
        readonly IServiceContainer container;
        readonly IMessageHubProxy proxy;
        IQRCodeService _qrCodeService;
        PPEService ppeService;
        ILogger log;

        public PPEManagementController(IServiceContainer container, IMessageHubProxy proxy) : base(container)
        {
            this.container = container;
            this.proxy = proxy;
            this.ppeService = new PPEService(container, proxy);
            log = container.Resolve<ILogger>();
            _qrCodeService = ppeService?._qrCodeService;
        }


        [HttpPost]
        public async Task<IHttpActionResult> SynchronousPPE(Core.Data.PPEModel.SynchronizePpeModel synchronizePpeModel)
        {
            try
            {


                if (synchronizePpeModel != null)
                {
                    // Logs the number of encrypted keys, then hands the whole model to the
                    // service, which returns a list of strings.
                    log.Info($"PPE同步 count is {synchronizePpeModel.EncryptPpeKeys.Count}");

                    var result = await ppeService.SynchronousPPEAsync(synchronizePpeModel);
                    return Ok(result);
                }
                else
                {
                    return Error("PPE同步 data is null");
                }


            }
            catch (Exception e)
            {

                return Error(e);
            }

        }


        [HttpPost]
        public async Task<IHttpActionResult> Add(Core.Data.PPEModel.RealtimePPEKeyPayload model)
        {
            try
            {
                if (model != null)
                {

                    // A new key starts with its full allowance: ExamCount 50 gives RemainingTimes
                    // 50, and each exam reported through PPEExamController.ReportExam then takes
                    // one off.
                    model.RemainingTimes = model.ExamCount;
                    var result = await ppeService.AddPPEAsync(model);
                    return Ok(result);
                }
                else
                {
                    return Error("ppe Add data is null");
                }

            }
            catch (Exception e)
            {

                return Error(e);
            }

        }

        /// <summary>
        /// No check is made on uid; an empty or null value goes to the service as it is.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetByUid(string uid)
        {
            try
            {
                var result = await ppeService.GetPPEByUidAsync(uid);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message??"");
            }

        }

        [HttpGet]
        public async Task<IHttpActionResult> GetAll()
        {
            try
            {
                var result = await ppeService.GetAllPPEAsync();

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message??"");
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> Update(Core.Data.PPEModel.RealtimePPEKeyPayload model)
        {
            try
            {
                if (model == null) return Error("ppe update data is null");

                var result = await ppeService.UpdatePPEAsync(model);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message??"");
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> Remove(Core.Data.PPEModel.RealtimePPEKeyPayload model)
        {
            try
            {
                if (model == null) return Error("ppe remoce data is null");

                var result = await ppeService.RemovePPEAsync(model);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message??"");
            }

        }

        [HttpGet]
        public async Task<IHttpActionResult> GetServerUtcTime()
        {
            try
            {
                // Task.Yield gives the async method something to await. The value sent is
                // DateTime.UtcNow, the server clock in UTC with no local conversion.
                await Task.Yield();
                var utcNow = DateTime.UtcNow;

                return Ok(utcNow);
            }
            catch (Exception e)
            {

                return Error(e.Message??"");
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> SynchronizeImportedPpeRecord([FromBody] string synchronizeRecordContent)
        {
            try
            {
                if (String.IsNullOrEmpty(synchronizeRecordContent)) return Error("PPE导入 synchronizeRecordContent is null");

                // The body is QR content that parses into an ImportedPpeRecordPayload holding
                // DeviceSN and ImportedPpeKeys, a map from PPE key UID to the time that key was
                // imported.
                var imporeContent = _qrCodeService.Parse<Core.Data.PPEModel.ImportedPpeRecordPayload>(synchronizeRecordContent);
                // An empty map ends the request with Error before any key is touched.
                if (imporeContent.ImportedPpeKeys.Any() == false) return Error("PPE导入 synchronizeRecordContent  -  ImportedPpeKeys is null");

                // Keys are looked up and updated one at a time in map order, so an exception
                // partway through leaves the earlier keys already marked imported.
                foreach (var item in imporeContent.ImportedPpeKeys)
                {
                    var importedTime = item.Value;
                    var ppeKeyId = item.Key;

                    var ppeKey = await ppeService.GetPPEByUidAsync(ppeKeyId);
                    // Only a key that is found is flagged Imported with the reported time, and the
                    // update call below runs either way.
                    if (ppeKey != null)
                    {
                        ppeKey.Imported = true;
                        ppeKey.ImportedAt = importedTime;
                    }

                    var res = await ppeService.UpdatePPEAsync(ppeKey);
                    // Only the results 1 and 0 are logged, and any other count from the update
                    // passes without a log line.
                    if (res == 1) log.Info($"更新成功：- " + $"{imporeContent.DeviceSN}成功导入{ppeKeyId}[ {importedTime:yyyy-MM-dd HH:mm:sss} ]\r\n");
                    else if (res == 0) log.Info($"更新失败");
                }

                // Returns true once the loop ends, whatever each individual update returned.
                return Ok(true);
            }
            catch (Exception e)
            {

                return Error(e.Message ?? "");
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> GetAlertString(string device, int remainingCount, int remainingNumberOdDay)
        {
            try
            {
                // The three values come from the query string and go to the service unchanged, and
                // the alert text it builds is returned as it is.
                var result = await ppeService.GetAlertString(device, remainingCount, remainingNumberOdDay);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message ?? "");
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> QueryByDevicesAsync([FromBody]IEnumerable<string> devices)
        {
           
            try
            {
                // A null or empty device list is refused before the service is queried.
                if (devices == null || devices.Any() == false)
                {
                    return Error($"PPE QueryByDevicesAsync Error: devices is null");
                }

                var data = await ppeService.QueryByDevicesAsync(devices);

                return Ok(data);
            }
            catch (Exception e)
            {

                return Error(e.Message ?? "");
            }

        }

    }


}
