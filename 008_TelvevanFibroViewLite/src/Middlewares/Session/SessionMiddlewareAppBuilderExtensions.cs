/*
 * Registers SessionMiddleware in the OWIN pipeline, using default options when none are given.
 */
using Owin;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    public static class SessionMiddlewareAppBuilderExtensions
    {
        public static IAppBuilder UseSessionMiddleware(this IAppBuilder app, SessionMiddlewareOptions options = null)
        {
            return app.Use<SessionMiddleware>(options ?? new SessionMiddlewareOptions());
        }
    }
}
