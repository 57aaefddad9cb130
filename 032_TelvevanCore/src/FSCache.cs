/*
 * A process-wide in-memory cache built on one static MemoryCache. The string NoData marks a key
 * whose loader returned null, so later reads count as hits instead of reloading. Readers detect
 * this marker by comparing each value's ToString() with it. GetOrAddAsync loads each key under its
 * own SemaphoreSlim from KeyLocks and checks the cache again once it holds it. It then writes
 * either the loaded value or the marker through Set, and GetOrAdd wraps it synchronously. Reads,
 * writes and the GetOrAdd paths reject bad keys through ValidateCacheKey, while Contains and
 * Remove do their own emptiness checks.
 */
using Microsoft.Extensions.Caching.Memory;
using System;

using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;

namespace Telvevan.Core
{
    public class FSCache
    {
        /// <summary>
        /// Expired entries are removed when accessed or by a scan that runs at most every 30
        /// minutes, so Count can include entries already past their expiry.
        /// </summary>
        static readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions()
        {
            Clock = new Microsoft.Extensions.Internal.SystemClock()
            ,
            ExpirationScanFrequency = TimeSpan.FromMinutes(30)
        });

        // 用于防缓存击穿的锁池
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> KeyLocks = new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// Any cached value whose ToString() returns exactly this text is treated as the no-data
        /// marker by every reader.
        /// </summary>
        public static readonly string NoData = "!CACHE_NODATA!";


        /// <summary>
        /// 判断缓存项是否存在
        /// </summary>
        /// <param name="cacheKey">缓存键</param>
        /// <returns>是否存在</returns>
        public static bool Contains(string cacheKey)
        {
            // Whitespace-only and over-long keys pass here and just report whether an entry
            // exists. A NoData entry counts as present.
            if (string.IsNullOrEmpty(cacheKey))
            {
                throw new ArgumentNullException(nameof(cacheKey));
            }
            return _cache.TryGetValue(cacheKey, out _);
        }

        /// <summary>
        /// 增加/修改
        /// </summary>
        /// <param name="cacheKey">缓存key</param>
        /// <param name="cacheValue">缓存值</param>
        /// <param name="slidingTime">滑动时间</param>
        /// <param name="absoluteTime">绝对时间</param>
        /// <param name="isHigh">优先级：true:高优先级，false：普通优先级</param>
        /// <returns>缓存值</returns>
        /// <exception cref="ArgumentNullException">参数为空</exception>
        /// <exception cref="ArgumentException">缓存键长度超过限制</exception>
        public static object Set(string cacheKey, object cacheValue, TimeSpan? slidingTime = default, DateTime? absoluteTime = default, bool isHigh = false)
        {
            ValidateCacheKey(cacheKey);

            if (cacheValue == null)
            {
                // Null cannot be stored directly. A caller that wants to remember an empty result
                // stores NoData instead, as GetOrAddAsync does.
                throw new ArgumentNullException(nameof(cacheValue));
            }

            // 创建缓存选项并设置过期策略
            var entryOptions = new MemoryCacheEntryOptions
            {
                // 设置缓存优先级
                Priority = isHigh ? CacheItemPriority.High : CacheItemPriority.Normal
            };
            // 设置滑动过期时间（如果设置了绝对过期时间，则滑动过期时间失效）
            if (slidingTime.HasValue && slidingTime.Value > TimeSpan.Zero)
            {
                // Zero or negative spans are ignored, leaving no sliding expiry. If an absolute
                // time is also given, both apply and the entry expires at whichever comes first.
                entryOptions.SetSlidingExpiration(slidingTime.Value);
            }

            // 设置绝对过期时间
            if (absoluteTime.HasValue)
            {
                entryOptions.SetAbsoluteExpiration(absoluteTime.Value);
            }

            // 存储缓存项
            _cache.Set(cacheKey, cacheValue, entryOptions);

            // Returns the same object passed in, so a caller can cache and use a value in one
            // expression.
            return cacheValue;
        }

        /// <summary>
        /// 获取缓存项
        /// </summary>
        /// <param name="cacheKey">缓存键</param>
        /// <param name="getCopy">是否返回深拷贝：true：返回深拷贝；false：返回原数据</param>
        /// <returns>缓存值，若不存在则返回null</returns>
        /// <exception cref="ArgumentNullException">缓存键为空</exception>
        /// <exception cref="ArgumentException">缓存键长度超过限制</exception>
        public static object Get(string cacheKey, bool getCopy = false)
        {
            ValidateCacheKey(cacheKey);

            // 尝试获取缓存项
            var result = _cache.Get(cacheKey);
            if (result == null)
            {
                return null;
            }

            // 处理深拷贝逻辑
            if (getCopy && result.GetType().IsClass)
            {
                // Only class-typed values go through CopyHelper.BinaryDeepCopy; boxed value types
                // are returned as stored.
                return CopyHelper.BinaryDeepCopy(result);
            }

            return result;
        }

        /// <summary>
        /// 获取缓存项
        /// </summary>
        /// <param name="cacheKey">缓存键</param>
        /// <param name="hasNoDataFlag">是否命中了缓存（但是数据为null）</param>
        /// <param name="getCopy">是否返回深拷贝：true：返回深拷贝；false：返回原数据</param>
        public static object Get(string cacheKey, out bool hasNoDataFlag, bool getCopy = false)
        {
            ValidateCacheKey(cacheKey);
            hasNoDataFlag = false;

            var result = Get(cacheKey, getCopy);

            // A NoData hit returns null with the flag set, while a miss returns null with the flag
            // clear, so callers can tell them apart. When getCopy is true, the marker string
            // passes through the copy before this comparison.
            if (result?.ToString() == NoData)
            {
                hasNoDataFlag = true;
                return null;
            }

            return result;
        }

        /// <summary>
        /// 获取缓存项
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="cacheKey">缓存键</param>
        public static T Get<T>(string cacheKey)
        {
            // A NoData entry reads back as default(T), as a miss does.
            ValidateCacheKey(cacheKey);

            // 尝试获取缓存项
            var result = _cache.Get(cacheKey);
            if (result == null || result.ToString() == NoData)
            {
                return default;
            }

            // Values already of type T are returned as they are. Anything else goes through the
            // ToT extension, with default(T) as the fallback.
            return result is T t ? t : result.ToT(default(T));
        }

        /// <summary>
        /// 获取缓存项（可判断缓存标记NoData）
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="cacheKey">缓存键</param>
        /// <param name="hasNoDataFlag">是否命中了缓存（但是数据为null）</param>
        public static T Get<T>(string cacheKey, out bool hasNoDataFlag)
        {
            ValidateCacheKey(cacheKey);
            hasNoDataFlag = false;

            // 尝试获取缓存项
            var result = _cache.Get(cacheKey);
            if (result == null)
            {
                return default;
            }

            // 检查缓存值是否为空标记
            if (result.ToString() == NoData)
            {
                hasNoDataFlag = true;
                return default;
            }

            return result is T t ? t : result.ToT(default(T));
        }

        /// <summary>
        /// 如果缓存不存在，则添加缓存
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="cacheKey">缓存key</param>
        /// <param name="getData">查询数据的方法，如果返回结果null，会产生空缓存</param>
        /// <param name="slidingTime">滑动时间</param>
        /// <param name="absoluteTime">绝对时间</param>
        /// <param name="isHigh">优先级：true:高优先级，false：普通优先级</param>
        public static async Task<T> GetOrAddAsync<T>(string cacheKey, Func<Task<T>> getData, TimeSpan? slidingTime = default, DateTime? absoluteTime = default, bool isHigh = false)
        {
            ValidateCacheKey(cacheKey);
            if (getData == null)
            {
                throw new ArgumentNullException(nameof(getData));
            }

            // A NoData hit also counts as cached here, so the result is default(T) and getData is
            // not called again until that entry expires.
            if (TryGetCached(cacheKey, out T result, out bool hasNoDataFlag))
            {
                return result;
            }

            // 获取或创建该缓存键对应的锁
            var myLock = KeyLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));

            // 等待获取锁（异步）
            await myLock.WaitAsync();

            try
            {
                // 双重检查：获取锁后再次检查缓存
                // Another waiter may have filled the entry while this one waited, so the cache is
                // checked again under the lock.
                if (TryGetCached(cacheKey, out result, out hasNoDataFlag))
                {
                    return result;
                }

                // 缓存未命中，查询数据并写入缓存（异步）
                result = await getData();

                // When no sliding time was given, a null result stores NoData with a 5-minute
                // sliding expiry, so repeated lookups of missing data are answered from the cache
                // meanwhile. If getData throws, nothing is cached and the exception reaches the
                // caller after the lock is released.
                if (result == null)
                {
                    Set(cacheKey, NoData, slidingTime ?? TimeSpan.FromMinutes(5), absoluteTime, isHigh);
                }
                else
                {
                    Set(cacheKey, result, slidingTime, absoluteTime, isHigh);
                }

                return result;
            }
            finally
            {
                // 释放锁
                myLock.Release();
                // 清理未使用的锁（避免内存泄漏）
                if (KeyLocks.TryGetValue(cacheKey, out var lockObj) && lockObj.CurrentCount == 1)
                {
                    // After Release, a semaphore with its single slot free has no holder, so the
                    // key's entry is dropped and the next caller creates a new one.
                    KeyLocks.TryRemove(cacheKey, out _);
                }
            }
        }

        /// <summary>
        /// 同步获取或添加缓存
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="cacheKey">缓存key</param>
        /// <param name="getData">查询数据的方法，如果返回结果null，会产生空缓存</param>
        /// <param name="slidingTime">滑动时间</param>
        /// <param name="absoluteTime">绝对时间</param>
        /// <param name="isHigh">优先级：true:高优先级，false：普通优先级</param>
        public static T GetOrAdd<T>(string cacheKey, Func<T> getData, TimeSpan? slidingTime = default, DateTime? absoluteTime = default, bool isHigh = false)
        {
            // getData runs inside the wrapping lambda, so it is still called only on a cache miss
            // and under the key's lock. The calling thread blocks until the async path finishes.
            if (getData == null)
            {
                throw new ArgumentNullException(nameof(getData));
            }

            // 调用异步方法并同步等待结果
            return GetOrAddAsync(cacheKey, () => Task.FromResult(getData()), slidingTime, absoluteTime, isHigh).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 移除缓存项
        /// </summary>
        /// <param name="cacheKey">缓存键</param>
        public static void Remove(string cacheKey)
        {
            if (string.IsNullOrEmpty(cacheKey))
            {
                return;
            }

            // Null or empty keys are ignored here instead of throwing.
            _cache.Remove(cacheKey);
        }

        /// <summary>
        /// 清空所有缓存项
        /// </summary>
        public static void Clear()
        {
            // 压缩缓存至无空间（100%）
            _cache.Compact(1.0);
        }

        /// <summary>
        /// 获取缓存项数量
        /// </summary>
        /// <returns>缓存数量</returns>
        public static int GetCount()
        {
            // Counts stored entries, NoData markers included.
            return _cache.Count;
        }

        private static bool TryGetCached<T>(string cacheKey, out T value, out bool hasNoDataFlag)
        {
            value = default;
            hasNoDataFlag = false;
            // A missing entry or a stored null counts as a miss, and the out values stay default
            // and false.
            if (!_cache.TryGetValue(cacheKey, out object raw) || raw == null)
            {
                return false;
            }
            if (raw.ToString() == NoData)
            {
                hasNoDataFlag = true;
                return true;
            }
            value = raw is T t ? t : raw.ToT(default(T));
            return true;
        }

        /// <summary>
        /// 缓存key验证
        /// </summary>
        /// <param name="cacheKey">缓存key</param>
        /// <exception cref="ArgumentNullException">为空抛出异常</exception>
        /// <exception cref="ArgumentException">长度超过1024抛出异常</exception>
        private static void ValidateCacheKey(string cacheKey)
        {
            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                throw new ArgumentNullException(nameof(cacheKey));
            }

            // 限制键长度为1024字符
            if (cacheKey.Length > 1024)
            {
                // Length is counted in UTF-16 chars, so a key of exactly 1024 is accepted.
                throw new ArgumentException("缓存键长度不能超过1024字符", nameof(cacheKey));
            }
        }
    }
}
