/*
 * Web API action filter that rejects requests without a logged-in session and, optionally, those
 * whose role is not listed. Before the action it reads the OWIN session; a missing context, a
 * missing session, a session without Name, or a role outside RoleCodes gets a 401 response. After
 * the action it inspects the first Set-Cookie header and clears the session when that cookie's
 * expiry is near.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Telvevan.Core.Logging;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Middlewares.Session;
using log4net;
using Microsoft.Owin;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Validation
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class LoginCheckAttribute : ActionFilterAttribute
    {
        public string[] RoleCodes { get; set; }
        /// <summary>
        /// Passing no role codes leaves an empty array, which lets any logged-in user through.
        /// </summary>
        public LoginCheckAttribute(params string[] roleCodes)
        {
            RoleCodes = roleCodes;
        }

        /// <summary>
        /// Only the named expires group is used, taken from a header shaped like name=value;
        /// domain=...; path=...; expires=...
        /// </summary>
        private const string CookieRegex = @"^(?<name>[^=]+)=(?<value>[^;]+)(;\s*domain=(?<domain>[^;]+))?(;\s*path=(?<path>[^;]+))?(;\s*expires=(?<expires>[^;]+))?(;\s*(?<secure>secure))?(;\s*(?<httponly>HttpOnly))?$";
        private static readonly ESLogger _logger = new ESLogger(LogManager.GetLogger("FsConnect.Service"));
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            try
            {
                var ctx = actionContext.Request.Properties["MS_OwinContext"] as OwinContext;
                if (ctx == null)
                {
                    // Setting Response here makes Web API skip the action and return this 401.
                    Unauthorized(actionContext);                    
                    base.OnActionExecuting(actionContext);
                    return;
                }
                var session = ctx.GetSessionContext();
                //检查Session, 没有Name， 视为未通过验证。 
                if (session == null || session.Get<string>("Name") == null)
                {
                    Unauthorized(actionContext);                    
                    base.OnActionExecuting(actionContext);
                    return;
                }

                //检查用户角色。
                if (RoleCodes != null && RoleCodes.Length > 0)
                {
                    var rolecode = session.Get<string>("RoleCode");
                    // A missing RoleCode reads as null and is refused like any unlisted role,
                    // unless null itself was passed as a code.
                    if (!RoleCodes.Contains(rolecode))
                    {                        
                        Unauthorized(actionContext);
                    }
                }
                base.OnActionExecuting(actionContext);
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Occurs after the action method is invoked.
        /// </summary>
        /// <param name="actionExecutedContext">The action executed context.</param>
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Response != null && actionExecutedContext.Response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> cookies))
            {
                DateTimeOffset expires;
                // Only the first Set-Cookie value is examined; when it has no parsable expires
                // group, nothing is cleared.
                if (DateTimeOffset.TryParse(Regex.Match(cookies.First(), CookieRegex).Groups["expires"].Value, out expires))
                {
                    // The cookie's expiry is compared against now plus 8 hours. A cookie expiring
                    // in 5 hours gives 5 - 8 = -3 hours, so the session is cleared; one expiring
                    // in 10 hours gives +2 and is kept.
                    var setterTimeSpan = expires - DateTime.Now - TimeSpan.FromHours(8);
                    if (setterTimeSpan.TotalSeconds <= 0)
                    {
                        SessionMiddlewareOwinContextExtensions.GetSessionContext(actionExecutedContext.Request.Properties["MS_OwinContext"] as OwinContext).Clear();
                    }
                }
            }

            base.OnActionExecuted(actionExecutedContext);
        }
        protected virtual void Unauthorized(HttpActionContext actionContext)
        {       
            actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                Content = new StringContent("{success:false,message:'没有权限'}")
            };
        }

    }
}
