/*
 * Lists the supported API versions as XML on GET: a fixed array of version entries is built,
 * serialized with the base controller's SerializeToXml, and returned as string content; any
 * exception is logged and yields null.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Telvevan.Core;
using Telvevan.FibroViewLite.DS.Entities;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
    public class VersionController : BaseController
    {
        public VersionController(IServiceContainer serviceContainer) : base(serviceContainer)
        {
         
        }

        [HttpGet]
        [Route("restvelmetec/versions")]
        public HttpResponseMessage Versions()
        {
            try
            {
                // Entries are hard-coded in the order V1, V2, V3, so a new version needs a new
                // element here.
                FibxVersions versions = new FibxVersions()
                {
                    Versions = new FibxVersion[]
                    {
                        new FibxVersion
                        {
                            Version="V1"
                        },
                        new FibxVersion
                        {
                            Version="V2"
                        },
                         new FibxVersion
                        {
                            Version="V3"
                        }
                    }
                };

                var xmlResponse = this.SerializeToXml(versions);
                return new HttpResponseMessage() { Content = new StringContent(xmlResponse) };

            }
            catch (Exception e)
            {
                // Logs through the base class logger and returns null instead of an error
                // response.
                _log.Error(e);
                return null;

            }

        }

    }
}
