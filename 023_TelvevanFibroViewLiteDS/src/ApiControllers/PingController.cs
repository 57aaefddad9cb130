/*
 * Answers a GET health probe with fixed text, passing the service container to the base class
 * unused.
 */
using Telvevan.Core;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
    public class PingController : BaseController
    {
        public PingController(IServiceContainer serviceContainer):base(serviceContainer)
        {

        }

        [HttpGet]
        public HttpResponseMessage Ping()
        {
            // Status is 201 Created rather than the default 200, with body "Ping OK".
            return new HttpResponseMessage()
            {
                StatusCode=HttpStatusCode.Created,
                Content = new StringContent("Ping OK")
            };
        }
    }
}
