/*
 * Web API action filter that answers 401 with the text "not signed" unless the request's
 * Telvevan-Token header maps to a device through the shared DeviceService.
 */
using Telvevan.FibroViewLite.DS.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Telvevan.FibroViewLite.DS.Validator
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SigninCheckAttribute : ActionFilterAttribute
    {
        private DeviceService deviceService;

        /// <summary>
        /// Copies DeviceService.Instance once, at construction; it is null if OnStartup has not yet
        /// run.
        /// </summary>
        public SigninCheckAttribute()
        {
            deviceService = DeviceService.Instance;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="actionContext"></param>
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            try
            {
                var device = GetDevice(actionContext);
                // CreateResponse sets Response, which stops the action from running; the base call
                // below still happens.
                if (device == null)
                {
                    // token not exist 
                    CreateResponse(actionContext); 
                }
                base.OnActionExecuting(actionContext);
            }
            catch (Exception ex)
            {
                deviceService.LogError(ex); throw;
            }

        }

        /// <param name="actionContext"></param>
        /// <returns></returns>
        public Dtos.Device GetDevice(HttpActionContext actionContext)
        {
            try
            {
                IEnumerable<string> tokens = new List<string>();
                if (actionContext.Request.Headers.TryGetValues("Telvevan-Token", out tokens))
                {
                    // Only the first value of the header is used, and any later ones are ignored.
                    var tempToken = tokens.ElementAt(0);
                    if (tempToken != null)
                    {
                        // With no captured service, ?. yields null, which OnActionExecuting treats
                        // as not signed in.
                        return deviceService?.GetDeviceByToken(tempToken);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // The rethrown exception is caught and logged again in OnActionExecuting.
                deviceService.LogError(ex);
                throw;
            }
        }

        /// <param name="actionContext"></param>
        protected virtual void CreateResponse(HttpActionContext actionContext)
        {
            var response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
            response.Content = new StringContent("not signed");
            actionContext.Response = response;
        }
    }
}
