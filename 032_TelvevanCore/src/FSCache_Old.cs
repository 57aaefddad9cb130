using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;

namespace  Telvevan.Core
{
    /// <summary>
    /// Marked obsolete with error = true, so any code that references this class fails to compile.
    /// </summary>
    [Obsolete("此类已废弃,不可使用.请使用最新的 FSCache",true)]
    public class FSCache_Old
    {
        /// <summary>
        /// One static MemoryCache is shared by every caller in the process.
        /// </summary>
        private static readonly MemoryCache Cache = new MemoryCache(new MemoryCacheOptions
        {
            Clock = new SystemClock(),
            ExpirationScanFrequency = TimeSpan.FromMinutes(60)
        });
        /// <summary>
        /// A sentinel stored when the loader returns null, so a later GetOrAdd does not call the
        /// loader again for the same key.
        /// </summary>
        public static readonly string NoData = "!CACHE_NODATA!";
        public static readonly DateTime NoAbsoluteExpiration = DateTime.MaxValue;
        public static readonly TimeSpan NoSlidingExpiration = TimeSpan.Zero;

        /// <summary>
        /// cache contains
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public static bool Contains(string cacheKey)
        {
            return Cache.TryGetValue(cacheKey, out _);
        }

        /// <summary>
        /// cache set
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <param name="cacheValue"></param>
        /// <param name="slidingTime">set NoSlidingExpiration for NoSlidingExpiration; set null for not set</param>
        /// <param name="absoluteTime"> set NoAbsoluteExpiration for NoAbsoluteExpiration;set null for not set</param>
        /// <param name="isHigh"></param>
        /// <returns></returns>
        public static object Set(string cacheKey, object cacheValue, TimeSpan? slidingTime, DateTime? absoluteTime = null, bool isHigh = false)
        {
            // Returns the boxed false, not the stored value, when the key is empty or the value is
            // null.
            if (String.IsNullOrEmpty(cacheKey) || cacheValue == null) return false;
            var entry = new MemoryCacheEntryOptions()
            {
                Priority = isHigh ? CacheItemPriority.High : CacheItemPriority.Normal,
                SlidingExpiration = slidingTime == NoSlidingExpiration ? null : slidingTime,
                AbsoluteExpiration = absoluteTime
            };
            return Cache.Set(cacheKey, cacheValue, entry);
        }

        /// <summary>
        /// cache get
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <param name="getCopy"></param>
        /// <returns></returns>
        public static object Get(string cacheKey, bool getCopy = false)
        {
            if (String.IsNullOrEmpty(cacheKey)) return null;
            var obj = Cache.Get(cacheKey);
            if (obj == null) return null;
            // Only reference types are deep-copied; value types are already copied when they are
            // returned.
            if (getCopy && obj.GetType().IsClass) return CopyHelper.BinaryDeepCopy(obj); //get copy
            return obj;
        }

        /// <summary>
        /// cache get
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <param name="hasNoDataFlag"></param>
        /// <param name="getCopy"></param>
        /// <returns></returns>
        public static object Get(string cacheKey, out bool hasNoDataFlag, bool getCopy = false)
        {
            hasNoDataFlag = false;
            if (String.IsNullOrEmpty(cacheKey)) return null;
            var obj = Get(cacheKey, getCopy);
            if (obj == null) return null;
            // The sentinel is detected by comparing ToString(), so any stored object whose
            // ToString() equals NoData is also reported as no data.
            if (obj.ToString() == NoData)
            {
                hasNoDataFlag = true;
                return null;
            }
            return obj;
        }

        /// <summary>
        /// cache get
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public static T Get<T>(string cacheKey)
        {
            T t = default(T);
            if (String.IsNullOrEmpty(cacheKey)) return t;
            var obj = Cache.Get(cacheKey);
            // A key holding the NoData sentinel reads back as default(T), as a miss does.
            if (obj == null || obj.ToString() == NoData) return t;
            return obj.ToT(t);
        }

        /// <summary>
        /// cache get
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cacheKey"></param>
        /// <param name="hasNoDataFlag"></param>
        /// <param name="getCopy"></param>
        /// <returns></returns>
        public static T Get<T>(string cacheKey, out bool hasNoDataFlag, bool getCopy = false)
        {
            hasNoDataFlag = false;
            T t = default(T);
            if (String.IsNullOrEmpty(cacheKey)) return t;
            var obj = Cache.Get(cacheKey);
            if (obj == null) return t;
            if (obj.ToString() == NoData)
            {
                hasNoDataFlag = true;
                return t;
            }
            return obj.ToT(t);
        }

        /// <summary>
        /// cache get or add do
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cacheKey"></param>
        /// <param name="getData"></param>
        /// <param name="slidingTime">set FSCache.NoSlidingExpiration for NoSlidingExpiration;set null for not set</param>
        /// <param name="absoluteTime">set FSCache.NoAbsoluteExpiration for NoAbsoluteExpiration;set null for not set</param>
        /// <param name="isHigh"></param>
        /// <param name="getCopy"></param>
        /// <returns></returns>
        public static T GetOrAdd<T>(string cacheKey, Func<T> getData, TimeSpan? slidingTime = null, DateTime? absoluteTime = null, bool isHigh = false, bool getCopy = false)
        {
            T t = Get<T>(cacheKey, out bool hasNoDataFlag, getCopy);
            // The loader runs only when nothing is cached and the sentinel is absent; a cached
            // value equal to default(T) for a value type still triggers a reload.
            if ((t == null || EqualityComparer<T>.Default.Equals(t, default(T))) && !hasNoDataFlag)
            {
                t = getData();
                if (t != null) Set(cacheKey, t, slidingTime, absoluteTime, isHigh);
                else Set(cacheKey, NoData, slidingTime, absoluteTime, isHigh);
            }
            return t;
        }

        /// <summary>
        /// cache remove
        /// </summary>
        public static void Remove(string cacheKey)
        {
            Cache.Remove(cacheKey);
        }

        /// <summary>
        /// cache count
        /// </summary>
        public static long GetCount()
        {
            return Cache.Count;
        }
    }
}
