/*
 * Web API controller that passes a posted Exam to the resolved IExamBIService and returns the
 * result as Ok. It offers one POST action for report statistics and one for pass report
 * statistics, and both send any exception, including one thrown by the awaited call, to the base
 * class Error method.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Service;

namespace Telvevan.FSConnect.DataManagement.Controller
{
    public class ReportStatisticsController : ApiControllerBase
    {
        private readonly IExamBIService _examBIService;
        public ReportStatisticsController(IServiceContainer container)
            : base(container)
        {
            // The service is resolved once from the container when the controller is built, and
            // both actions share it.
            _examBIService = container.Resolve<IExamBIService>();
        }

        [HttpPost]
        public async Task<IHttpActionResult> QueryReportStatistics(Exam exam)
        {
            try
            {
                var result = await _examBIService.GetReportStatistics(exam);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the base Error result is what the client
                // receives.
                return base.Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> QueryPassReportStatistics(Exam exam)
        {
            try
            {
                var result = await _examBIService.GetPassReportStatistics(exam);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return base.Error(ex);
            }
        }
    }
}
