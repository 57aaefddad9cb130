/*
 * Keeps values in memory by string key, each wrapped with its own expiry policy, and can fetch a
 * value through an optional callback when a key is absent or stale. SetSync builds the wrapper
 * from the policy factory, or from a never-expiring default, and replaces any entry under the key.
 * Get reads the entry back and turns to RetrieveItem on a miss. A timer started in the constructor
 * sweeps expired entries on a thread-pool thread while Get and Set keep running, which the
 * concurrent dictionary allows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public class Cache<T> : ICache<T>, IEnumerable<T>
    {
        private ExpirePolicyFactory _expirePolicyFac;
        /// <summary>
        /// The token passed in is cancelled once the callback timeout elapses, so a callback can
        /// stop work that RetrieveItem no longer waits for.
        /// </summary>
        public delegate Task<T> CacheItemMissingCallback(string key,CancellationToken cancelToken);
        private readonly ConcurrentDictionary<string, CacheItem<T>> _dic = new ConcurrentDictionary<string, CacheItem<T>>();
        private Timer _timer;
        private CacheItemMissingCallback _itemMissingCallback;
        private TimeSpan _callbackTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// cleanTaskInterval is in milliseconds and is both the first delay and the period, so the
        /// default of 600000 sweeps every ten minutes, starting ten minutes after construction.
        /// </summary>
        public Cache(ExpirePolicyFactory expirePolicyFac = null, CacheItemMissingCallback itemMissingCallback = null, TimeSpan? callbackTimeout = null, int cleanTaskInterval = 1000 * 60 * 10)
        {
            _callbackTimeout = callbackTimeout ?? _callbackTimeout;
            _expirePolicyFac = expirePolicyFac;
            _timer = new Timer(CleanExpired, null, cleanTaskInterval, cleanTaskInterval);
            _itemMissingCallback = itemMissingCallback;
        }
        private void CleanExpired(Object state)
        {
            try
            {
                int cleanItemCount = 0;
                foreach (var item in _dic)
                {
                    if (item.Value.IsExpired())
                    {
                        CacheItem<T> removedItem;
                        _dic.TryRemove(item.Key, out removedItem);
                        cleanItemCount++;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        public virtual async Task<T> Get(string id)
        {
            _dic.TryGetValue(id, out CacheItem<T> item);
            // A value fetched through the callback is returned but not stored, so each lookup of a
            // missing key calls the callback again.
            if (item == null || item.IsExpired()) return await RetrieveItem(id);
            if (item.IsExpired())
            {
                _dic.TryRemove(id, out CacheItem<T> removedItem);
                return await RetrieveItem(id);
            }
            else
            {
                return item.Item;
            }
        }
        private async Task<T> RetrieveItem(string id)
        {
            try
            {
                var missingCallback = _itemMissingCallback;
                if (missingCallback != null)
                {
                    CancellationTokenSource tokenSource = new CancellationTokenSource(_callbackTimeout);
                    var missingCallbackTask = missingCallback(id, tokenSource.Token);
                    // Whichever task finishes first wins: a callback taking 45 seconds against the
                    // 30-second default loses to the delay, and the caller gets default(T).
                    if (await Task.WhenAny(missingCallbackTask, Task.Delay(_callbackTimeout)) == missingCallbackTask)
                    {
                        // Reading Result on a faulted callback rethrows, and the catch below turns
                        // that into default(T) as well.
                        return missingCallbackTask.Result;
                    }
                }
            }
            catch (Exception)
            {
            }
            return await Task.FromResult<T>(default(T));
        }

        public virtual T GetSync(string id)
        {
            // Task.Run starts the lookup on the thread pool, away from the caller's context, so a
            // blocking wait from a UI thread does not deadlock on its continuations.
            return Task.Run(() => Get(id)).GetAwaiter().GetResult();
        }
        public virtual async Task Set(string id, T exam)
        {
            SetSync(id, exam);
        }
        public virtual void SetSync(string id, T exam)
        {
            // A new policy per item lets a time-based policy start counting at insertion; without
            // a factory, every item shares the one Default policy and never expires.
            var newItem = new CacheItem<T>(_expirePolicyFac?.Create() ?? Default, exam);
            _dic.AddOrUpdate(id, newItem, (k, v) => newItem);
        }
        public IEnumerator<T> GetEnumerator()
        {
            // Expiry is checked as the sequence is walked, so items that the timer has not yet
            // swept are still skipped.
            return (from i in _dic.Values
                    where !i.IsExpired()
                    select i.Item).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return (from i in _dic.Values
                    where !i.IsExpired()
                    select i.Item).GetEnumerator();
        }
        DefaultExpirePolicy _default;
        private DefaultExpirePolicy Default
        {
            get
            {
                if (_default == null)
                {
                    _default = new DefaultExpirePolicy();
                }
                return _default;
            }
        }

        private class DefaultExpirePolicy : ExpirePolicy
        {
            public override bool IsExpired()
            {
                return false;
            }
            public DefaultExpirePolicy()
            {

            }
        }
    }
}
