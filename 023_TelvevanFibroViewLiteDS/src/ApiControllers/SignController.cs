/*
 * Handles device sign-in and sign-out, with request bodies and responses in XML. The three sign-in
 * actions differ only in which Utility mapper parses the body. Each rejects an empty body with
 * 400, hands the mapped request to SigninService.Signin, raises a DeviceChange server event and
 * returns the response as XML. Exceptions are logged and returned as HTTP 500.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Services;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
    public class SignController : BaseController
    {
        /// <summary>
        /// Created per controller from the base logger, dbProvider and the resolved service
        /// manager.
        /// </summary>
        private SigninService signinService;
        private INotificationService _notification;

        public SignController(IServiceContainer serviceContainer) : base(serviceContainer)
        {
            _notification = serviceContainer.Resolve<INotificationService>();
            signinService = new SigninService(_log, dbProvider, serviceContainer.Resolve<IServiceManager>());

        }

        [HttpPost]
        public async Task<IHttpActionResult> SignIn()
        {

            try
            {
                var requestXml = await Request.Content.ReadAsStringAsync();
                // The whole incoming body is written at debug level before any validation.
                _log.Debug($"Device SignIn {Environment.NewLine}" + requestXml);
                if (string.IsNullOrEmpty(requestXml))
                {
                    // A null or empty body ends the request here, before mapping or notification.
                    return BadRequest("request is empty");
                }
                var request = Utility.MapSigninRequest(requestXml);
               
                var response = await signinService.Signin(request);
                _log.Debug($"Device SignIn Response {Environment.NewLine}{response}");

                if (_notification != null)
                {


                    // Raised after every completed sign-in whatever the response contains, and
                    // skipped only when no notification service was resolved.
                    _notification.NotifyServerEvent(Telvevan.Core.Data.ServerEventType.DeviceChange);
                }

                return this.Xml(response);
            }
            catch (Exception e)
            {
                // A body that fails to map throws inside the try, so it yields 500 rather than
                // 400.
                _log.Error(e);
                return InternalServerError(e);
            }

        }
        [HttpPost]
        public async Task<IHttpActionResult> SignInV2()
        {

            try
            {
                var requestXml = await Request.Content.ReadAsStringAsync();
                _log.Debug($"Device SignIn {Environment.NewLine}" + requestXml);
                if (string.IsNullOrEmpty(requestXml))
                {
                    return BadRequest("request is empty");
                }
                // Follows the same flow as SignIn, but parses the body with the V2 mapper.
                var request = Utility.MapSigninRequestV2(requestXml);

                var response = await signinService.Signin(request);
                _log.Debug($"Device SignIn Response {Environment.NewLine}{response}");

                if (_notification != null)
                {


                    _notification.NotifyServerEvent(Telvevan.Core.Data.ServerEventType.DeviceChange);
                }

                return this.Xml(response);
            }
            catch (Exception e)
            {
                _log.Error(e);
                return InternalServerError(e);
            }

        }
        [HttpPost]
        public async Task<IHttpActionResult> SignInV3()
        {

            try
            {
                var requestXml = await Request.Content.ReadAsStringAsync();
                _log.Debug($"Device SignIn {Environment.NewLine}" + requestXml);
                if (string.IsNullOrEmpty(requestXml))
                {
                    return BadRequest("request is empty");
                }
                // Follows the same flow as SignIn, but parses the body with the V3 mapper.
                var request = Utility.MapSigninRequestV3(requestXml);

                var response = await signinService.Signin(request);
                _log.Debug($"Device SignIn Response {Environment.NewLine}{response}");

                if (_notification != null)
                {


                    _notification.NotifyServerEvent(Telvevan.Core.Data.ServerEventType.DeviceChange);
                }

                return this.Xml(response);
            }
            catch (Exception e)
            {
                _log.Error(e);
                return InternalServerError(e);
            }

        }

        [HttpPost]
        public async Task<IHttpActionResult> SignOut()
        {
            try
            {
               
                // Unlike sign-in, there is no empty-body check and no server event.
                var data = await Request.Content.ReadAsStringAsync();
                var request = Utility.MapSignoutRequest(data);
                // Signout is called synchronously, and its result is written with the XML
                // formatter set explicitly rather than through content negotiation.
                var response = signinService.Signout(request);
                return Content(HttpStatusCode.OK, response, Configuration.Formatters.XmlFormatter);
            }
            catch (Exception e)
            {
                _log.Error(e);
                return InternalServerError(e);
            }
           
        }
    }
}
