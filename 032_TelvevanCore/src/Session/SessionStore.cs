using System;
using System.Collections.Concurrent;

namespace Telvevan.Core.Session
{
    /// <summary>
    /// Thread-safe session store backed by a ConcurrentDictionary.
    /// It is being used as the primary class behind the InMemorySessionStore
    /// </summary>
    public class SessionStore : ISessionStore, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SessionStore"/> class.
        /// The constructor is also used by the Lazy singleton instance
        /// </summary>
        public SessionStore()
        {
        }

        /// <summary>
        /// Lazily created shared instance
        /// </summary>
        private static readonly Lazy<SessionStore> _instance = new Lazy<SessionStore>(() => new SessionStore());

        /// <summary>
        /// returns the unique instance of the InMemorySessionStore
        /// </summary>
        public static SessionStore Instance => _instance.Value;

        /// <summary>
        /// Clears the specified session store based on the type and includes the type name
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public void Clear<T>()
        {
            Clear(typeof(T).Name);
        }

        /// <summary>
        /// Clear the item associated with the key supplied.
        /// </summary>
        /// <param name="key"></param>
        public void Clear(string key)
        {
            // Removing an absent key is a no-op rather than an error.
            _sessionStore.TryRemove(key, out var _);
        }

        /// <summary>
        /// clears block of memory representing Session Store
        /// </summary>
        public void Clear()
        {
            _sessionStore.Clear();
        }
        /// <summary>
        /// Performs application-defined tasks as clean-up activities for the underlying block of memory.
        /// This method first checks the Boolean variable field disposed to determine whether this method has been 
        /// previously invoked. If disposed variable field value is false, this method code will clear the
        /// session store collection and set disposed to true, suppressing finalization.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Dispose empties the store but leaves it usable, so later saves still succeed; on the
            // shared Instance this wipes data for every caller.
            Clear();
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SessionStore"/> class.
        /// </summary>
        ~SessionStore()
        {
            // Runs only when Dispose was never called; it touches only the managed dictionary,
            // which may itself be awaiting collection.
            Dispose();
        }

        /// <summary>
        /// Gets the name of the session provided the generic type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetSession<T>()
        {
            // Keys come from the short type name without namespace, so two types named Order in
            // different namespaces share one entry and overwrite each other.
            return GetSession<T>(typeof(T).Name);
        }

        /// <summary>
        /// Gets the session by the key value
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public T GetSession<T>(string key)
        {
            _sessionStore.TryGetValue(key, out var sessionObj);
            // A missing key and a value of another type both yield default(T), so null or zero
            // here does not mean the key is absent; a stored string read as int gives 0.
            return sessionObj is T ? (T)sessionObj : default(T);
        }

        /// <summary>
        /// Saves a session store object with a generic property
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sessionObj"></param>
        public void SaveSession<T>(T sessionObj)
        {
            // The key is typeof(T), not the runtime type, so saving a derived object through a
            // base-typed variable files it under the base name.
            SaveSession(typeof(T).Name, sessionObj);
        }

        /// <summary>
        /// Save the session based out of a key and a generic object
        /// </summary>
        /// <param name="key"></param>
        /// <param name="sessionObj"></param>
        public void SaveSession(string key, object sessionObj)
        {
            // Null values are rejected here, which keeps a null result from GetSession meaning
            // "stored as null"; a null key makes the dictionary throw ArgumentNullException
            // instead.
            _sessionStore[key] = sessionObj ?? throw new ArgumentNullException(nameof(sessionObj));
        }

        /// <summary>
        /// Reads and writes across threads rely on this dictionary alone; no extra locking is
        /// taken.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _sessionStore = new ConcurrentDictionary<string, object>();
        private bool _disposed;
    }
}
