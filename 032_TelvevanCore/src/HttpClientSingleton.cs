/*
 * Keeps one shared HttpClient per process and swaps it for a new one on a timer. The static
 * constructor sets ServicePointManager defaults, creates the first client and starts the timer.
 * Instance creates the client under _sync if none exists. RecreateClient, called by the timer or
 * by Refresh, replaces _client under the same lock and disposes the old client 120 seconds later,
 * giving requests started on it time to finish. Each client sends through
 * ConnectionManagementHandler, which sets ServicePoint limits for the request URI before passing
 * the request on.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    /// <summary>
    /// HttpClient 单例管理器（定时自动回收，以复用连接）
    /// - 进程级单例，避免重复创建导致 Socket 耗尽
    /// - 安全的定时自动刷新：创建新实例，优雅关闭旧实例
    /// - 配合 ConnectionManagementHandler 精细化管理 Keep-Alive 生命周期
    /// </summary>
    public static class HttpClientSingleton
    {
        // Keep-Alive 连接保留时间（毫秒）
        private static readonly int ConnectionLeaseTimeoutMs;
        // 自动刷新间隔（毫秒）
        private static readonly int RecycleIntervalMs;

        static HttpClientSingleton()
        {
            ConnectionLeaseTimeoutMs = 60_000;
            // With the 60 000 ms lease this gives 60 000 ms; the 30 000 floor matters only if the
            // lease is set shorter.
            RecycleIntervalMs = Math.Max(30_000, ConnectionLeaseTimeoutMs);

            // 初始化全局 ServicePointManager 配置
            try
            {
                var _ = ServicePointManager.DefaultConnectionLimit; //最大连接限制（每个域名）
                // At least 8 connections per host, or four per processor, so 4 processors give 16.
                // Errors in this block are swallowed so the type still loads.
                ServicePointManager.DefaultConnectionLimit = Math.Max(8, Environment.ProcessorCount * 4);
                ServicePointManager.Expect100Continue = false; // 明确禁用
            }
            catch
            {
                // 非致命
            }

            // 确保 _client 被初始化
            EnsureClientInitialized();
            _ = int.TryParse(ConfigurationManager.AppSettings?["HttpClientRecycleIntervalMillisecond"] ?? "60_000", out var recycleTimeout);
            // A configured value can only raise the interval. Smaller values, or text that fails
            // to parse and leaves recycleTimeout at 0, keep 60 000 ms. This runs before the timer
            // is created, so both the due time and the period use the result.
            RecycleIntervalMs = Math.Max(RecycleIntervalMs, recycleTimeout);

            // 定时自动刷新（避免旧连接长时间持有导致的问题）
            try
            {
                // The timer is kept in a static field so it stays referenced for the life of the
                // process. SafeRecycle swallows failures, so a tick never throws on the timer
                // thread.
                _recycleTimer = new Timer(_ =>
                  {
                      SafeRecycle();
                  }, null, RecycleIntervalMs, RecycleIntervalMs);
            }
            catch
            {
                // 非致命：定时器失败不影响运行
            }
        }


        private static readonly object _sync = new object();
        private static HttpClient _client;
        private static Timer _recycleTimer;

        /// <summary>
        /// 进程级单例实例（线程安全）
        /// </summary>
        public static HttpClient Instance
        {
            get
            {
                EnsureClientInitialized();
                return _client;
            }
        }

        #region internal & public method
        private static void EnsureClientInitialized()
        {
            // This fast path skips the lock; the check is repeated inside the lock so two first
            // callers create only one client.
            if (_client != null)
            {
                return;
            }

            lock (_sync)
            {
                if (_client == null)
                {
                    _client = CreateNewClient();
                }
            }
        }
        private static void SafeRecycle()
        {
            try
            {
                RecreateClient();
            }
            catch
            {
                // 回收失败不致命
            }
        }

        /// <summary>
        /// 手动触发刷新（生产中一般由后台定时器自动处理）
        /// </summary>
        public static void Refresh()
        {
            RecreateClient();
        }

        /// <summary>
        /// 创建新的 HttpClient 实例
        /// </summary>
        /// <returns></returns>
        private static HttpClient CreateNewClient()
        {
            var innerHandler = new HttpClientHandler
            {
                // 连接复用策略：禁用 Cookie（按需开启），允许自动跳转
                UseCookies = false,
                AllowAutoRedirect = true
            };

            var connMgmtHandler = new ConnectionManagementHandler(ConnectionLeaseTimeoutMs)
            {
                InnerHandler = innerHandler
            };

            // With disposeHandler set to true, the delayed Dispose in RecreateClient also releases
            // both handlers.
            var client = new HttpClient(connMgmtHandler, disposeHandler: true)
            {
                DefaultRequestHeaders =
                {
                    // 复用连接（Keep-Alive），避免 Connection: close
                    ConnectionClose = false,
                    // 避免 100-Continue 额外往返
                    ExpectContinue = false
                },
                // 单次请求整体超时（不受 CTS 取消影响，CTS 可缩短）
                Timeout = TimeSpan.FromSeconds(60)
            };

            return client;
        }

        /// <summary>
        /// 重建客户端（无停机更新）
        /// </summary>
        private static void RecreateClient()
        {
            HttpClient old = null;

            // 1. 同步创建新实例（快速）
            lock (_sync)
            {
                old = _client;
                // Callers reading Instance after this point get the new client, while anyone still
                // holding the old reference uses it until its delayed disposal.
                _client = CreateNewClient();
            }

            // 2. 优雅关闭旧实例（后台延迟释放）
            // 不阻塞当前线程，让未完成的请求有足够时间收尾
            _ = Task.Delay(TimeSpan.FromSeconds(120))
                   .ContinueWith(_ =>
                   {
                       // 3. 释放旧实例
                       old?.Dispose();
                   });
        }
        #endregion

        /// <summary>
        /// 连接生命周期管理 Handler
        /// - 通过 ServicePoint 控制 ConnectionLeaseTimeout 等参数
        /// </summary>
        private sealed class ConnectionManagementHandler : DelegatingHandler
        {
            private readonly int _connectionLeaseTimeoutMs;


            public ConnectionManagementHandler(int connectionLeaseTimeoutMs = 60_000)
            {
                _connectionLeaseTimeoutMs = connectionLeaseTimeoutMs;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                try
                {
                    _ = Interlocked.Increment(ref _longRunningRequestCount);

                    // 在此控制 Keep-Alive 的保留时间
                    if (request?.RequestUri != null)
                    {
                        var sp = ServicePointManager.FindServicePoint(request.RequestUri);
                        sp.ConnectionLeaseTimeout = _connectionLeaseTimeoutMs; // 毫秒
                        // With the 60 000 ms lease, idle connections close after 20 000 ms; the 10
                        // 000 floor applies only to leases under 30 000 ms.
                        sp.MaxIdleTime = Math.Max(10_000, _connectionLeaseTimeoutMs / 3); // 空闲多久关闭某个连接
                        sp.ConnectionLimit = 10;

                        // 明确禁用 ServicePoint 级别的 Expect100Continue（双保险）
                        sp.Expect100Continue = false;
                    }

                    // These settings apply to the ServicePoint shared by every request to the same
                    // scheme, host and port, not just this one.
                    return base.SendAsync(request, cancellationToken);
                }
                finally
                {
                    _ = Interlocked.Decrement(ref _longRunningRequestCount);
                }
            }
        }

        // 增加原子计数器（线程安全）
        private static int _longRunningRequestCount = 0;
    }
}
