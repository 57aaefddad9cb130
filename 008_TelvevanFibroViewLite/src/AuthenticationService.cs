/*
 * Declares AuthenticationService as an IAuthenticationService implementation whose only member
 * here is a public parameterless constructor, so it holds no state and needs no dependencies to be
 * created.
 */
using Autofac;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Middlewares.Session;
using Telvevan.FibroViewLite.ViewModels;
using log4net;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.Core.Logging;
using Telvevan.Core.SystemInfo;
using Telvevan.Core.Licensing;
using Telvevan.FibroViewLite.Plugin;
using System.Net.Http;

namespace Telvevan.FibroViewLite
{
    public class AuthenticationService :IAuthenticationService
    {
        public AuthenticationService()
        {
        }
    }
}
