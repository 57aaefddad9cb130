/*
 * Carries session middleware settings, with defaults: the shared cookie name, secure cookies and
 * the standard id generator.
 */
using System;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    public class SessionMiddlewareOptions
    {
        public string CookieName { get; set; } = SessionMiddlewareDefaults.CookieName;

        public string CookieDomain { get; set; }

        public TimeSpan? CookieLifetime { get; set; }

        public bool UseSecureCookie { get; set; } = true;

        /// <summary>
        /// Each options object built without a store gets its own in-memory store, which starts its
        /// own cleanup loop.
        /// </summary>
        public ISessionStore Store { get; set; } = new InMemorySessionStore();

        public Func<string> UniqueSessionIdGenerator { get; set; } =
            SessionMiddlewareDefaults.UniqueSessionIdGenerator;
    }
}
