/*
 * Serves the calling routes over HTTP: Queue adds an item to the registered IHISCallingService,
 * and Dequeue returns its queue and empties it.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class HISCallingApiController : ApiControllerBase
    {
        private IHISCallingService _callingService;
        /// <summary>
        /// Static, so the throttle is shared by every controller instance in the process.
        /// </summary>
        private static DateTimeOffset _callingTime = DateTimeOffset.MinValue;

        public HISCallingApiController(IServiceContainer serviceContainer) : base(serviceContainer)
        {
            _callingService = serviceContainer.Resolve<IHISCallingService>();
        }


        [HttpPost]
        public async Task<IHttpActionResult> Queue(CallingItem item)
        {
            try
            {
                // Only accepted requests reset the time. With one accepted at 0 s, a request at
                // 1.5 s or exactly 2 s gets a text message instead of a result, while one at 2.5 s
                // is queued.
                if (DateTimeOffset.Now - _callingTime <= TimeSpan.FromSeconds(2))
                {
                    return Ok("请求过于频繁。");
                }

                _callingTime = DateTimeOffset.Now;

                var result = await _callingService.Queue(item);

                return Ok(result);



            }
            catch (Exception ex)
            {
                return Error(ex);

            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> Dequeue()
        {
            try
            {

                var result = await _callingService.Dequeue();

                return Ok(result);

            }
            catch (Exception ex)
            {
                return Error(ex);

            }
        }
    }


}
