using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Telvevan.FibroViewLite.Service;

namespace Telvevan.FibroViewLite.Controllers
{
    /// <summary>
    /// LHM API service
    /// </summary>
    public class LHMApiController : ApiControllerBase
    {
        private readonly LHMHttpClientService _lhmService;
        /// <summary>
        ///  Initializes a new instance of the <see cref="LHMApiController"/> class.
        /// </summary>
        /// <param name="container">service container</param>
        /// <param name="lhmService">LHM http client service</param>
        public LHMApiController(IServiceContainer container, LHMHttpClientService lhmService)
            : base(container)
        {
            _lhmService = lhmService;
        }


        /// <summary>
        /// PDF报告推送完成结果确认
        /// </summary>
        /// <param name="channelId">通道ID</param>
        /// <param name="examUid">检查对象唯一标识</param>
        /// <param name="sn">SN</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/LHMApi/GetPDFReportPushConfirm")]
        public async Task<IHttpActionResult> GetPDFReportPushConfirm(string channelId, string examUid
             , string sn)
        {
            try
            {
                // The service result is serialised with Json rather than wrapped by Ok.
                var result = await _lhmService.GetPDFReportPushConfirm(channelId, examUid, sn);
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


    }
}
