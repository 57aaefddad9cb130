/*
 * Accepts FIBX uploads from devices as XML and delegates them to UploadFibxService, which is built
 * once per controller from the service container. The whole-file upload, two chunked variants and
 * a query for ongoing requests each log exceptions and return HTTP 500.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Telvevan.Core;
using Telvevan.Core.Data.Sqlite;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Services;
using Telvevan.FibroViewLite.DS.Validator;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
    public class UploadFibxController : BaseController
    {
        private UploadFibxService uploadFibxService;
       
        public UploadFibxController(IServiceContainer serviceContainer) : base(serviceContainer)
        {
            uploadFibxService = new UploadFibxService(serviceContainer);

        }
        /// <summary>
        /// deprecated since from 3.4.4 :  use UploadFibxChunck
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [SigninCheck]
        public async Task<IHttpActionResult> UploadFibx()
        {

            try
            {
                var requestXml = await Request.Content.ReadAsStringAsync();
                // DeserializeFromXml comes from the base controller, and a body that fails to
                // parse throws into the catch and yields 500.
                var request = DeserializeFromXml<FibxUploadRequest>(requestXml);
                // This older whole-file path is the only one that passes the Device property. The
                // service call is synchronous, and Task.FromResult only wraps its result to fit
                // the async signature.
                var response = uploadFibxService.UploadFibx(request,Device);
                return await Task.FromResult(this.Xml(response));
            }
            catch (Exception e)
            {
                _log.Error(e);
                return InternalServerError(e);
            }

        }
        [HttpPost]
        [SigninCheck]
        public async Task<IHttpActionResult> UploadFibxChunck()
        {

            try
            {
                var requestXml = await Request.Content.ReadAsStringAsync();
                // Chunked uploads pass only the request, and Device is not handed to the service.
                var request = DeserializeFromXml<FibxUploadRequest>(requestXml);
                var response = await uploadFibxService.UploadFibxChunck(request);
                return this.Xml(response);
            }
            catch (Exception e)
            {
                _log.Error(e);
                return InternalServerError(e);
            }

        }

        [HttpPost]
        [SigninCheck]
        public async Task<IHttpActionResult> UploadFibxChunckV3()
        {

            try
            {
                var requestXml = await Request.Content.ReadAsStringAsync();
                // V3 differs only in deserializing into FibxUploadRequestV3 before the same
                // UploadFibxChunck call.
                var request = DeserializeFromXml<FibxUploadRequestV3>(requestXml);
                var response = await uploadFibxService.UploadFibxChunck(request);

                return this.Xml(response);
            }
            catch (Exception e)
            {
                _log.Error(e);
                return InternalServerError(e);
            }

        }
       
        [HttpGet]
        [SigninCheck]
        public IHttpActionResult GetOnogingUploadRequest()
        {
            try
            {
                // Returns whatever GetOngoingRequests yields with status 200, serialized by
                // content negotiation rather than forced to XML.
                return Content(HttpStatusCode.OK, uploadFibxService.GetOngoingRequests());

            }
            catch (Exception e)
            {
                _log.Error(e);
                return InternalServerError(e);
            }
        }



    }
}
