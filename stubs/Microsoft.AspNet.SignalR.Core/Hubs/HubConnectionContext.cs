// Stand-in for Microsoft.AspNet.SignalR.Core: the client proxies behind Clients.All/Caller/Group(s)/... (dynamic calls become
// hub messages {"H","M","A"} queued for each addressed connection) and the group manager.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR.Hubs
{
    public class ClientProxy : DynamicObject, IClientProxy
    {
        private readonly HubServer _server;
        private readonly string _hubName;
        private readonly Func<IEnumerable<string>> _connectionIds;

        internal ClientProxy(HubServer server, string hubName, Func<IEnumerable<string>> connectionIds)
        {
            _server = server;
            _hubName = hubName;
            _connectionIds = connectionIds;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = Invoke(binder.Name, args);
            return true;
        }

        /// <summary>
        /// The returned task is already complete once the message is queued. SignalR's proxy
        /// returns the task that publishes the message to its message bus.
        /// </summary>
        public Task Invoke(string method, params object[] args)
        {
            _server.Push(_hubName, method, args ?? new object[0], _connectionIds());
            return Task.FromResult(0);
        }
    }

    // Implements the <object> form: C# lets no class implement an interface over dynamic; the two are the same type at run time.
    internal sealed class HubConnectionContext : IHubCallerConnectionContext<object>
    {
        private readonly HubServer _server;
        private readonly string _hubName;
        private readonly string _callerId;

        public HubConnectionContext(HubServer server, string hubName, string callerId, IDictionary<string, object> callerState)
        {
            _server = server;
            _hubName = hubName;
            _callerId = callerId;
            var state = new ExpandoObject();
            foreach (var kv in callerState ?? new Dictionary<string, object>())
            {
                ((IDictionary<string, object>)state)[kv.Key] = kv.Value;
            }
            CallerState = state;
        }

        private object Proxy(Func<IEnumerable<string>> connectionIds) => new ClientProxy(_server, _hubName, connectionIds);

        public object All => Proxy(() => _server.HubConnections(_hubName));

        public object AllExcept(params string[] excludeConnectionIds) =>
            Proxy(() => _server.HubConnections(_hubName).Except(excludeConnectionIds ?? new string[0]));

        public object Client(string connectionId) => Proxy(() => new[] { connectionId });

        public object Clients(IList<string> connectionIds) => Proxy(() => connectionIds.ToList());

        public object Group(string groupName, params string[] excludeConnectionIds) =>
            Proxy(() => _server.GroupConnections(_hubName, new[] { groupName }).Except(excludeConnectionIds ?? new string[0]));

        public object Groups(IList<string> groupNames, params string[] excludeConnectionIds) =>
            Proxy(() => _server.GroupConnections(_hubName, groupNames).Except(excludeConnectionIds ?? new string[0]));

        public object User(string userId) => Proxy(() => _server.UserConnections(new[] { userId }));

        public object Users(IList<string> userIds) => Proxy(() => _server.UserConnections(userIds));

        public object Caller => Client(RequireCaller());

        public dynamic CallerState { get; private set; }

        public object Others => AllExcept(RequireCaller());

        public object OthersInGroup(string groupName) => Group(groupName, RequireCaller());

        public object OthersInGroups(IList<string> groupNames) => Groups(groupNames, RequireCaller());

        private string RequireCaller()
        {
            return _callerId ?? throw new InvalidOperationException("There is no caller outside a hub invocation.");
        }
    }

    internal sealed class GroupManager : IGroupManager
    {
        private readonly HubServer _server;
        private readonly string _hubName;

        public GroupManager(HubServer server, string hubName)
        {
            _server = server;
            _hubName = hubName;
        }

        /// <summary>
        /// This stub checks only connectionId and returns a task that has already finished.
        /// SignalR's group manager also throws ArgumentNullException for a null group name, and its
        /// task completes only when the change is acknowledged.
        /// </summary>
        public Task Add(string connectionId, string groupName)
        {
            _server.AddToGroup(_hubName, groupName, connectionId ?? throw new ArgumentNullException(nameof(connectionId)));
            return Task.FromResult(0);
        }

        public Task Remove(string connectionId, string groupName)
        {
            _server.RemoveFromGroup(_hubName, groupName, connectionId ?? throw new ArgumentNullException(nameof(connectionId)));
            return Task.FromResult(0);
        }
    }
}
