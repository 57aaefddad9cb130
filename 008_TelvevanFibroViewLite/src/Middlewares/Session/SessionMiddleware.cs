/*
 * Loads the session named by the request cookie from the options' store, or makes a new id and
 * cookie when there is none. It places a SessionContext in the OWIN environment for later
 * middleware. After the rest of the pipeline runs, it writes the session back only if it was
 * modified.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    /// <summary>
    /// Gives each request the SessionContext named by its session cookie (a new one when the cookie
    /// is missing or unknown to the store), and saves the session to the store after the request
    /// when it changed: added, updated, or deleted once cleared.
    /// </summary>
    public class SessionMiddleware : OwinMiddleware
    {
        private readonly SessionMiddlewareOptions _options;

        public SessionMiddleware(OwinMiddleware next, SessionMiddlewareOptions options)
            : base(next)
        {
            _options = options ?? new SessionMiddlewareOptions();
        }

        public override async Task Invoke(IOwinContext context)
        {
            var sessionId = context.Request.Cookies[_options.CookieName];
            // A missing or empty cookie skips the store lookup, and a null from FindById means the
            // id is unknown, so both cases lead to a new session.
            var properties = string.IsNullOrEmpty(sessionId) ? null : await _options.Store.FindById(sessionId);
            var isNew = properties == null;
            if (isNew)
            {
                sessionId = _options.UniqueSessionIdGenerator();
                context.Response.Cookies.Append(_options.CookieName, sessionId, new CookieOptions
                {
                    Domain = _options.CookieDomain,
                    Expires = _options.CookieLifetime.HasValue ? DateTime.UtcNow.Add(_options.CookieLifetime.Value) : (DateTime?)null,
                    Secure = _options.UseSecureCookie && context.Request.IsSecure,
                    HttpOnly = true
                });
            }

            var session = new SessionContext(sessionId, properties);
            context.Set(SessionMiddlewareDefaults.SessionContextOwinEnvironmentKey, session);

            // Later middleware reads and changes the session during this call, and the save below
            // sees those changes.
            await Next.Invoke(context);

            if (!session.IsModified)
            {
                return;
            }
            var current = session.Properties.ToList();
            if (current.Count == 0)
            {
                // A new session emptied during its first request was never stored, so there is
                // nothing to delete.
                if (!isNew)
                {
                    await _options.Store.Delete(sessionId);
                }
                return;
            }
            // A DateTime stored under "Expires" comes first. Otherwise the cookie lifetime is
            // added to local time: a 20-minute lifetime at 10:00 gives 10:20. With no lifetime the
            // expiry is null.
            var expires = session.Get("Expires") as DateTime?
                ?? (_options.CookieLifetime.HasValue ? DateTime.Now.Add(_options.CookieLifetime.Value) : (DateTime?)null);
            if (isNew)
            {
                await _options.Store.Add(sessionId, expires, current);
            }
            else
            {
                await _options.Store.Update(sessionId, expires, current);
            }
        }
    }
}
