/*
 * Exposes HTTP endpoints over PPE exam records: each checks its input where it takes any, awaits
 * one PPEExamService call and wraps the result in Ok, and any exception becomes Error with its
 * message. ReportExam links exams to keys. It parses a QR payload into a PPEExam, looks up the PPE
 * key it names through PPEService, lowers that key's remaining count and saves it, and only then
 * stores the exam. Both services are built per controller from the injected container, and
 * PPEService also receives the message hub proxy.
 */
using Telvevan.Common.QRCoder;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Business.Service;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FSConnect.PPEManagement.Controller
{
    public class PPEExamController : ApiControllerBase
    {
        IServiceContainer container;

        IQRCodeService qrCodeService;

        /// <summary>
        /// Built with new rather than resolved from the container, so each controller instance gets
        /// its own service objects.
        /// </summary>
        PPEExamService ppeExamService;

        PPEService ppeService;

        ILogger log;

        public PPEExamController(IServiceContainer container, IMessageHubProxy proxy) : base(container)
        {
            this.container = container;
            this.qrCodeService = container.Resolve<IQRCodeService>();
            this.ppeExamService = new PPEExamService(container);
            this.ppeService = new PPEService(container, proxy);
            this.log = container.Resolve<ILogger>();
        }


        [HttpPost]
        public async Task<IHttpActionResult> Add(Core.Data.PPEModel.PPEExam model)
        {
            try
            {
                // A missing body is rejected with BadRequest before the service is called.
                if (model == null) return BadRequest("model not invalid. ");

                var result = await ppeExamService.AddAsync(model);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message);
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> Update(Core.Data.PPEModel.PPEExam model)
        {
            try
            {
                if (model == null) return BadRequest("model not invalid. ");

                var result = await ppeExamService.UpdatePPEExamAsync(model);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message);
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> Remove(Core.Data.PPEModel.PPEExam model)
        {
            try
            {
                if (model == null) return BadRequest("model not invalid. ");

                var result = await ppeExamService.RemoveAsync(model);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message);
            }

        }

        /// <summary>
        /// Reads uid from the query string and returns every exam recorded against that PPE key,
        /// while GetByExamUid returns the single exam with that exam UID.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetByPPEKey([FromUri] string uid)
        {
            try
            {
                if (String.IsNullOrEmpty(uid)) return BadRequest("uid not invalid. ");

                var result = await ppeExamService.GetPPEExamByPPEkeyAsync(uid);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message);
            }

        }


        [HttpGet]
        public async Task<IHttpActionResult> GetByExamUid(string uid)
        {
            try
            {
                if (String.IsNullOrEmpty(uid)) return BadRequest("uid not invalid. ");

                var result = await ppeExamService.GetPPEExamByExamUidAsync(uid);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message);
            }

        }

        /// <summary>
        /// Unlike GetByPPEKey, the result here is DataManagementview rows for the key, not PPEExam
        /// records.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetExamsByKey(string ppekey)
        {
            try
            {
                if (String.IsNullOrEmpty(ppekey)) return BadRequest("examuid not invalid. ");

                var result = await ppeExamService.GetExamsByPPEKeyAsync(ppekey);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message);
            }

        }

        [HttpGet]
        public async Task<IHttpActionResult> GetAll()
        {
            try
            {
                var result = await ppeExamService.GetAllAsync();

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message);
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> ReportExam([FromBody] string ppeExamContent)
        {

            try
            {

                // The body is the raw string read from a QR code. Parse turns it into a PPEExam,
                // and the log line uses ?. so it still runs when parsing gave null.
                var ppeRes = qrCodeService.Parse<Core.Data.PPEModel.PPEExam>(ppeExamContent);
                _log.Info("检查PPE： ExamUID :" + ppeRes?.ExamUId + ", PPEKEY:" + ppeRes?.PpekeyUId);
                if (ppeRes == null) return BadRequest("ppeRes not invalid. ");

                var nppe= await ppeService.GetPPEByUidAsync(ppeRes.PpekeyUId);
                // When no key has that UID, the count step is skipped and the exam is still
                // stored.
                if (nppe != null)
                {
                    // Floors the count at zero: 3 becomes 2 and 1 becomes 0, while 0 or a negative
                    // value is set to 0 instead of going lower.
                    nppe.RemainingTimes = nppe.RemainingTimes <= 0 ? 0 : --nppe.RemainingTimes;
                   await ppeService.UpdatePPEAsync(nppe);
                }
                // The exam is added after the key update, so the saved count already reflects this
                // exam when the record is stored.
                var result = await ppeExamService.AddAsync(ppeRes);

                return Ok(result);
            }
            catch (Exception e)
            {

                return Error(e.Message??"");
            }
        }
    }


}
