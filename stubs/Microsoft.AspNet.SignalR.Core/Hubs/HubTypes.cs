// Stand-in for Microsoft.AspNet.SignalR.Core: the hub contracts (IHub, hub and method name attributes, caller context,
// client proxies and the connection contexts that address connections, groups and users).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHub : IDisposable
    {
        HubCallerContext Context { get; set; }
        IHubCallerConnectionContext<dynamic> Clients { get; set; }
        IGroupManager Groups { get; set; }
        Task OnConnected();
        Task OnReconnected();
        Task OnDisconnected(bool stopCalled);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class HubNameAttribute : Attribute
    {
        /// <summary>
        /// A null or empty name is stored as given. SignalR throws ArgumentNullException here.
        /// </summary>
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class HubMethodNameAttribute : Attribute
    {
        /// <summary>
        /// A null or empty name is stored as given. SignalR throws ArgumentNullException here.
        /// </summary>
        public HubMethodNameAttribute(string methodName)
        {
            MethodName = methodName;
        }

        public string MethodName { get; private set; }
    }

    /// <summary>
    /// This stub builds the context from a connection id, a user, headers and a query string.
    /// SignalR's context is built from an IRequest and the connection id, and it also exposes
    /// Request and RequestCookies.
    /// </summary>
    public class HubCallerContext
    {
        public HubCallerContext(string connectionId, IPrincipal user, INameValueCollection headers, INameValueCollection queryString)
        {
            ConnectionId = connectionId;
            User = user;
            Headers = headers;
            QueryString = queryString;
        }

        public virtual string ConnectionId { get; private set; }

        public virtual IPrincipal User { get; private set; }

        public virtual INameValueCollection Headers { get; private set; }

        public virtual INameValueCollection QueryString { get; private set; }
    }

    public interface IClientProxy
    {
        Task Invoke(string method, params object[] args);
    }

    public interface IHubConnectionContext<T>
    {
        T All { get; }
        T AllExcept(params string[] excludeConnectionIds);
        T Client(string connectionId);
        T Clients(IList<string> connectionIds);
        T Group(string groupName, params string[] excludeConnectionIds);
        T Groups(IList<string> groupNames, params string[] excludeConnectionIds);
        T User(string userId);
        T Users(IList<string> userIds);
    }

    public interface IHubCallerConnectionContext<T> : IHubConnectionContext<T>
    {
        T Caller { get; }
        dynamic CallerState { get; }
        T Others { get; }
        T OthersInGroup(string groupName);
        T OthersInGroups(IList<string> groupNames);
    }
}

namespace Microsoft.AspNet.SignalR
{
    public interface INameValueCollection : IEnumerable<KeyValuePair<string, string>>
    {
        string this[string key] { get; }
        string Get(string key);
        IEnumerable<string> GetValues(string key);
    }

    internal sealed class NameValueCollectionWrapper : INameValueCollection
    {
        private readonly IDictionary<string, string[]> _store;

        public NameValueCollectionWrapper(IEnumerable<KeyValuePair<string, string[]>> values)
        {
            _store = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in values ?? Enumerable.Empty<KeyValuePair<string, string[]>>())
            {
                _store[kv.Key] = kv.Value;
            }
        }

        public string this[string key] => Get(key);

        public string Get(string key) => _store.TryGetValue(key, out var values) ? string.Join(",", values) : null;

        public IEnumerable<string> GetValues(string key) => _store.TryGetValue(key, out var values) ? values : null;

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() =>
            _store.SelectMany(kv => kv.Value.Select(v => new KeyValuePair<string, string>(kv.Key, v))).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
