using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    /// <summary>
    /// The properties of one session during a request; SessionMiddleware saves them to the store
    /// when the request has changed them.
    /// </summary>
    public class SessionContext
    {
        private readonly ConcurrentDictionary<string, object> _properties;

        public SessionContext(string sessionId, IEnumerable<KeyValuePair<string, object>> properties = null)
        {
            SessionId = sessionId;
            _properties = new ConcurrentDictionary<string, object>(properties ?? Enumerable.Empty<KeyValuePair<string, object>>());
        }

        public string SessionId { get; }

        /// <summary>
        /// Whether a property was set, deleted or cleared during this request.
        /// </summary>
        public bool IsModified { get; private set; }

        public IEnumerable<KeyValuePair<string, object>> Properties => _properties.ToList();

        public object Get(string key)
        {
            return _properties.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// A store that keeps values as text (InMySQLSessionStore) gives them back as strings; they
        /// are converted to T.
        /// </summary>
        public T Get<T>(string key)
        {
            var value = Get(key);
            if (value == null)
            {
                return default(T);
            }
            if (value is T typed)
            {
                return typed;
            }
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type);
        }

        public void AddOrUpdate(string key, object value)
        {
            _properties[key] = value;
            IsModified = true;
        }

        public void Delete(string key)
        {
            IsModified |= _properties.TryRemove(key, out _);
        }

        public void Clear()
        {
            _properties.Clear();
            IsModified = true;
        }
    }
}
