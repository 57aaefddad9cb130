// Stand-in for System.Web.Http.Owin (package Microsoft.AspNet.WebApi.Owin): the OWIN context and environment of a Web API
// request, kept in its properties under "MS_OwinContext" and "MS_OwinEnvironment".
using System.Collections.Generic;
using Microsoft.Owin;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        private const string OwinContextKey = "MS_OwinContext";
        private const string OwinEnvironmentKey = "MS_OwinEnvironment";

        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (request.Properties.TryGetValue(OwinContextKey, out var context))
            {
                return context as IOwinContext;
            }
            if (request.Properties.TryGetValue(OwinEnvironmentKey, out var environment) && environment is IDictionary<string, object> env)
            {
                var created = new OwinContext(env);
                request.SetOwinContext(created);
                return created;
            }
            return null;
        }

        public static void SetOwinContext(this HttpRequestMessage request, IOwinContext context)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            request.Properties[OwinContextKey] = context;
            request.Properties.Remove(OwinEnvironmentKey);
        }

        public static IDictionary<string, object> GetOwinEnvironment(this HttpRequestMessage request)
        {
            return request.GetOwinContext()?.Environment;
        }

        public static void SetOwinEnvironment(this HttpRequestMessage request, IDictionary<string, object> environment)
        {
            request.SetOwinContext(new OwinContext(environment));
        }
    }
}
