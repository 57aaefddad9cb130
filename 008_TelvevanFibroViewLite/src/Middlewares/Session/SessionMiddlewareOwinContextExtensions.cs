/*
 * Reads the SessionContext stored in the OWIN environment under the shared "Session" key.
 */
using Microsoft.Owin;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    public static class SessionMiddlewareOwinContextExtensions
    {
        public static SessionContext GetSessionContext(this IOwinContext context)
        {
            return context.Get<SessionContext>(SessionMiddlewareDefaults.SessionContextOwinEnvironmentKey);
        }
    }
}
