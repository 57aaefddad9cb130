// Stand-in for Microsoft.AspNet.SignalR.Core: one client connection; its queued messages (numbered by a cursor sent to
// the client as "C") wait here for the client's next long poll.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Configuration;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    internal sealed class ClientConnection
    {
        private readonly object _lock = new object();
        private readonly LinkedList<KeyValuePair<long, JToken>> _messages = new LinkedList<KeyValuePair<long, JToken>>();
        private readonly TaskCompletionSource<bool> _disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private TaskCompletionSource<bool> _arrived;
        private long _cursor;
        private int _activePolls;

        public ClientConnection(string id, IEnumerable<string> hubs, IPrincipal user, INameValueCollection headers, INameValueCollection queryString,
            HubConfiguration configuration, IConfigurationManager configurationManager)
        {
            Id = id;
            Hubs = new HashSet<string>(hubs, StringComparer.OrdinalIgnoreCase);
            User = user;
            Headers = headers;
            QueryString = queryString;
            Configuration = configuration;
            ConfigurationManager = configurationManager;
            LastActivity = DateTime.UtcNow;
        }

        public string Id { get; }
        public ISet<string> Hubs { get; }
        public IPrincipal User { get; }
        public INameValueCollection Headers { get; }
        public INameValueCollection QueryString { get; }
        public HubConfiguration Configuration { get; }
        public IConfigurationManager ConfigurationManager { get; }
        public DateTime LastActivity { get; private set; }

        public bool IsPolling
        {
            get
            {
                lock (_lock)
                {
                    return _activePolls > 0;
                }
            }
        }

        public long Cursor
        {
            get
            {
                lock (_lock)
                {
                    return _cursor;
                }
            }
        }

        public void Touch()
        {
            LastActivity = DateTime.UtcNow;
        }

        public void Enqueue(JToken message)
        {
            TaskCompletionSource<bool> arrived;
            lock (_lock)
            {
                _messages.AddLast(new KeyValuePair<long, JToken>(++_cursor, message));
                // The buffer limit here counts the messages of one connection. SignalR applies
                // DefaultMessageBufferSize to each signal's buffer in its message bus.
                var limit = Math.Max(ConfigurationManager?.DefaultMessageBufferSize ?? 1000, 1);
                while (_messages.Count > limit)
                {
                    _messages.RemoveFirst();
                }
                arrived = _arrived;
                _arrived = null;
            }
            arrived?.TrySetResult(true);
        }

        public void MarkDisconnected()
        {
            _disconnected.TrySetResult(true);
        }

        public bool IsDisconnected => _disconnected.Task.IsCompleted;

        /// <summary>
        /// The messages after the given cursor; waits up to the timeout for the first one to arrive.
        /// </summary>
        public async Task<Tuple<long, IList<JToken>, bool>> ReceiveAsync(long after, TimeSpan timeout, CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                _activePolls++;
            }
            Touch();
            try
            {
                var deadline = DateTime.UtcNow + timeout;
                while (true)
                {
                    Task arrived;
                    lock (_lock)
                    {
                        var pending = _messages.Where(m => m.Key > after).Select(m => m.Value).ToList();
                        if (pending.Count > 0 || IsDisconnected)
                        {
                            return Tuple.Create(_cursor, (IList<JToken>)pending, IsDisconnected);
                        }
                        if (_arrived == null)
                        {
                            _arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        }
                        arrived = _arrived.Task;
                    }
                    var remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero || cancellationToken.IsCancellationRequested)
                    {
                        return Tuple.Create(Cursor, (IList<JToken>)new List<JToken>(), IsDisconnected);
                    }
                    using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        var delay = Task.Delay(remaining, stop.Token);
                        await Task.WhenAny(arrived, delay, _disconnected.Task);
                        stop.Cancel();
                    }
                }
            }
            finally
            {
                lock (_lock)
                {
                    _activePolls--;
                }
                Touch();
            }
        }
    }
}
