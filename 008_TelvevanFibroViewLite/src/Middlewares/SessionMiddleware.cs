/*
 * Keeps per-visitor key/value state in memory, keyed by a random id carried in a cookie. On each
 * request the middleware looks up or creates a Session, stores it in the OWIN environment and then
 * calls the next component, where handlers reach it through GetSession. Each Get or Set pushes a
 * session's expiry forward. A background thread started with the middleware removes sessions whose
 * expiry has passed, and it locks the shared map just as request handling does.
 */
using Microsoft.Owin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Middlewares
{
    public class Session
    {
        /// <summary>
        /// Names compare case-insensitively, so "User" and "user" address the same value.
        /// </summary>
        private readonly IDictionary<string, object> _sessionParameters;
        private DateTime _expireTime;
        /// <summary>
        /// Idle timeout in minutes; changing it only affects the stored expiry at the next Get or
        /// Set, when that time is recomputed.
        /// </summary>
        private int _expireMinute = 20;

        public Session(string sessionId)
        {
            _sessionParameters = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            SessionID = sessionId;
            SetExpireTime();
        }

        public string SessionID { get; }
        public int ExpireMinute { get => _expireMinute; set => _expireMinute = value; }
        public bool IsExpired => DateTime.UtcNow > _expireTime;

        public void Set<T>(string name, T value)
        {
            _sessionParameters[name] = value;
            SetExpireTime();
        }

        /// <summary>
        /// Any read, even of a missing name, slides the expiry. A missing name yields default(T),
        /// and a stored value of another type makes the cast throw.
        /// </summary>
        public T Get<T>(string name)
        {
            object value = null;
            SetExpireTime();
            if (!_sessionParameters.TryGetValue(name, out value))
            {
                return default(T);
            }
            return (T)value;
        }

        public object this[string name]
        {
            get
            {
                return Get<object>(name);
            }
            set
            {
                Set<object>(name, value);
            }
        }

        /// <summary>
        /// Removes the stored values but keeps the id and expiry, so the visitor stays on the same
        /// session.
        /// </summary>
        public void Clear()
        {
            lock (_sessionParameters)
            {
                _sessionParameters.Clear();
            }
        }

        private void SetExpireTime()
        {
            _expireTime = DateTime.UtcNow.AddMinutes(_expireMinute);
        }
    }

    public class SessionMiddleware : OwinMiddleware
    {
        private readonly IDictionary<string, Session> _sessions;
        private readonly Thread _cleanupThread;
        private readonly string _cookieName = "_SessionID";

        public SessionMiddleware(OwinMiddleware next) : base(next)
        {
            _sessions = new ConcurrentDictionary<string, Session>();
            _cleanupThread = new Thread(CleanUp);
            _cleanupThread.IsBackground = true;
            _cleanupThread.Priority = ThreadPriority.BelowNormal;
            _cleanupThread.Start();
        }

        /// <summary>
        /// Polls every 100 ms for as long as the process runs; exceptions are swallowed so the loop
        /// keeps going.
        /// </summary>
        public void CleanUp()
        {
            while (true)
            {
                Thread.Sleep(100);

                try
                {
                    ICollection<string> keys = null;
                    var index = 0;

                    lock (_sessions)
                    {
                        keys = _sessions.Keys;
                    }

                    foreach (var key in keys)
                    {
                        // Pauses 5 ms before keys 0, 16, 32 and so on, which spreads out the scan
                        // between short lock holds.
                        if ((index++ & 0x0F) == 0)
                        {
                            Thread.Sleep(5);
                        }

                        // The key is looked up again under the lock because a request may have
                        // removed it since the key list was read.
                        lock (_sessions)
                        {
                            Session session;
                            if (_sessions.TryGetValue(key, out session))
                            {
                                if (session.IsExpired)
                                {
                                    _sessions.Remove(key);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public override async Task Invoke(IOwinContext context)
        {
            try
            {
                SetSession(context);
                await Next.Invoke(context);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void SetSession(IOwinContext context)
        {
            var cookieValue = context.Request.Cookies[_cookieName];

            // No cookie means a first visit, so a new id and session are issued.
            if (string.IsNullOrEmpty(cookieValue))
            {
                AddSession(context);
                return;
            }

            lock (_sessions)
            {
                Session session;
                if (_sessions.TryGetValue(cookieValue, out session))
                {
                    // An expired session is discarded and replaced by a new one with a new cookie
                    // rather than revived.
                    if (session.IsExpired)
                    {
                        _sessions.Remove(cookieValue);
                        AddSession(context);
                        return;
                    }

                    context.Set(typeof(Session).Name, session);
                }
                else
                {
                    // An unknown id, such as one already pruned by the cleanup thread, also gets a
                    // new session.
                    AddSession(context);
                }
            }
        }

        /// <summary>
        /// Some calls come from SetSession while it already holds the map lock. The lock is
        /// reentrant for the same thread, so the nested lock here does not block.
        /// </summary>
        private void AddSession(IOwinContext context)
        {
            var sessionId = Guid.NewGuid().ToString();

            // The cookie lasts one day whatever the session's idle timeout is, and it is marked
            // Secure only when the request came over HTTPS.
            var cookieOptions = new CookieOptions { Expires = DateTime.UtcNow.AddDays(1), HttpOnly = true, Secure = context.Request.IsSecure };
            context.Response.Cookies.Append(_cookieName, sessionId, cookieOptions);

            lock (_sessions)
            {
                var newSession = new Session(sessionId);
                _sessions.Add(sessionId, newSession);
                context.Set(typeof(Session).Name, newSession);
            }
        }
    }

    public static class OwinContextSessionExtension
    {
        /// <summary>
        /// Reads the Session that SetSession or AddSession stored under the type's name.
        /// </summary>
        public static Session GetSession(this IOwinContext context)
        {
            return context.Get<Session>(typeof(Session).Name);
        }

        public static void ClearSession(this IOwinContext context)
        {
            var session = context.GetSession();
            if (session != null)
            {
                session.Clear();
            }
        }
    }
}
