/*
 * Keeps session property lists in a concurrent dictionary keyed by session id. The constructor
 * starts a background loop that removes, every ten minutes, entries whose own "Expires" property
 * holds a DateTime at or before local time. The other methods finish synchronously and return
 * completed tasks. The expiry argument of Add and Update plays no part; only the "Expires" value
 * inside the properties does.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    public class InMemorySessionStore : ISessionStore
    {
        readonly ConcurrentDictionary<string, IEnumerable<KeyValuePair<string, object>>> _store =
            new ConcurrentDictionary<string, IEnumerable<KeyValuePair<string, object>>>();

        public InMemorySessionStore()
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    var expiredIds = new Queue<string>();

                    foreach (var record in _store)
                    {
                        IEnumerable<KeyValuePair<string, object>> properties;

                        // An entry counts as expired only when its "Expires" value is a DateTime,
                        // so an entry whose "Expires" holds a string is never removed by this
                        // loop.
                        if (_store.TryGetValue(record.Key, out properties) &&
                            properties.Any(kv => kv.Key == "Expires" &&
                                                 kv.Value is DateTime &&
                                                 (DateTime) kv.Value <= DateTime.Now))
                        {
                            expiredIds.Enqueue(record.Key);
                        }
                    }

                    while (expiredIds.Count > 0)
                    {
                        IEnumerable<KeyValuePair<string, object>> properties;
                        _store.TryRemove(expiredIds.Dequeue(), out properties);
                    }

                    await Task.Delay(TimeSpan.FromMinutes(10));
                }
            });
        }

        public Task<IEnumerable<KeyValuePair<string, object>>> FindById(string sessionId)
        {
            IEnumerable<KeyValuePair<string, object>> properties;
            // An unknown id gives a completed task whose result is null, not a faulted task.
            return Task.FromResult(_store.TryGetValue(sessionId, out properties) ? properties : null);
        }

        public Task<bool> Add(string sessionId, DateTime? expires, IEnumerable<KeyValuePair<string, object>> properties)
        {
            // TryAdd returns false without overwriting when the id already exists; the properties
            // are copied into a list here.
            return Task.FromResult(_store.TryAdd(sessionId, properties.ToList()));
        }

        public Task<bool> Update(string sessionId, DateTime? expires, IEnumerable<KeyValuePair<string, object>> properties)
        {
            var result = false;
            IEnumerable<KeyValuePair<string, object>> current;

            // The assignment inside the condition leaves result false when the id is missing.
            // TryUpdate then replaces the value only if it is still the reference read here, so a
            // change made between the two calls makes it return false.
            if (result = _store.TryGetValue(sessionId, out current))
            {
                result = _store.TryUpdate(sessionId, properties, current);
            }

            return Task.FromResult(result);
        }

        public Task<bool> Delete(string sessionId)
        {
            IEnumerable<KeyValuePair<string, object>> ignored;
            return Task.FromResult(_store.TryRemove(sessionId, out ignored));
        }
    }
}
