/*
 * Exposes two polling endpoints, V1 and V3, that accept GET or POST, carry the SigninCheck
 * attribute, and return the same plain "OK" body without reading the request.
 */
using Telvevan.Core;
using Telvevan.FibroViewLite.DS.Validator;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
    public class PollingController : BaseController
    {
        public PollingController(IServiceContainer serviceContainer):base(serviceContainer)
        {
                
        }
        [HttpGet]
        [HttpPost]
        [Route("restvelmetec/V1/polling")]
        [SigninCheck]
        public HttpResponseMessage Polling()
        {
           
            // No status is set, so HttpResponseMessage keeps its default 200 OK.
            return new HttpResponseMessage()
            {
              
                Content = new StringContent("OK")
            };
        }
        [HttpGet]
        [HttpPost]
        [Route("restvelmetec/V3/polling")]
        [SigninCheck]
        public HttpResponseMessage PollingV3()
        {

            // Same response as the V1 route; only the route path differs.
            return new HttpResponseMessage()
            {

                Content = new StringContent("OK")
            };
        }
    }
}
