/*
 * Pairs a cached value with the policy that decides, each time IsExpired is asked, whether the
 * value is stale.
 */
namespace Telvevan.Core
{
    public class CacheItem<T>
    {
        private ExpirePolicy _policy;
        public T Item { get; private set; }
        public CacheItem(ExpirePolicy policy, T item)
        {
            _policy = policy;
            Item = item;
        }
        public bool IsExpired()
        {
            return _policy.IsExpired();
        }
    }
}
