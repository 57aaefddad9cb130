/*
 * Exposes batch-process lookups over HTTP: a POST that reads a filter from the request body and a
 * GET keyed by a worklist ID. Both actions pass their input straight to a batch-process service
 * taken from the service container. Any exception is turned into an error response through the
 * base class.
 */
using System;
using System.Threading.Tasks;
using Telvevan.Core.ApiService;
using System.Web.Http;
using Telvevan.Business.Service;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.TimingTaskModule.Controller
{
    public class BatchProcessDataController : ApiControllerBase
    {
        private readonly IBatchProcessService _batchProcessService;

        public BatchProcessDataController(IServiceContainer serviceContainer, IDbContext dbCxt) : base(serviceContainer)
        {
            // The service is resolved once per controller instance, and both actions share it.
            this._batchProcessService = serviceContainer.Resolve<IBatchProcessService>();
        }

        [HttpPost]
        public async Task<IHttpActionResult> GetBatchProcessExamByRangeAsync([FromBody] BatchProcessFilter filter)
        {
            try
            {
                var result = await this._batchProcessService.GetBatchProcessExamByRangeAsync(filter);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // A failure in the service call comes back as an error result instead of
                // propagating to the caller.
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetByWorklistID(string worklistId)
        {
            try
            {
                var result = await this._batchProcessService.GetByWorklistID(worklistId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
    }
}
