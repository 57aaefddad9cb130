// Stand-in for Microsoft.AspNet.SignalR.Core: the process-wide hub server state: connections, groups, hub discovery,
// connection tokens, pushes, hub invocations and the sweep that ends connections that stopped polling.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    internal sealed class HubServer
    {
        public static readonly HubServer Instance = new HubServer();

        private static readonly TimeSpan RecentKeep = TimeSpan.FromMinutes(10);
        private readonly ConcurrentDictionary<string, ClientConnection> _connections = new ConcurrentDictionary<string, ClientConnection>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _groups = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, Tuple<DateTime, IList<string>>> _recent = new ConcurrentDictionary<string, Tuple<DateTime, IList<string>>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Type> _hubTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly byte[] _tokenKey = new byte[32];
        private readonly Timer _sweep;
        private int _scannedAssemblies;

        private HubServer()
        {
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(_tokenKey);
            }
            Serializer = JsonSerializer.Create(new JsonSerializerSettings { MaxDepth = 20 });
            _sweep = new Timer(_ => Sweep(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }

        public JsonSerializer Serializer { get; set; }

        // ---- connection tokens: "<connectionId>:<mac>", checked with a key of this process ----

        public string CreateToken(string connectionId)
        {
            return connectionId + ":" + Mac(connectionId);
        }

        public string ReadToken(string token)
        {
            var colon = token?.IndexOf(':') ?? -1;
            if (colon <= 0)
            {
                return null;
            }
            var id = token.Substring(0, colon);
            return string.Equals(token.Substring(colon + 1), Mac(id), StringComparison.Ordinal) ? id : null;
        }

        private string Mac(string connectionId)
        {
            using (var hmac = new HMACSHA256(_tokenKey))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(connectionId))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        // ---- hubs ----

        public static string HubNameOf(Type hubType)
        {
            return hubType.GetCustomAttribute<HubNameAttribute>()?.HubName ?? hubType.Name;
        }

        public Type FindHub(string hubName)
        {
            lock (_hubTypes)
            {
                if (!_hubTypes.TryGetValue(hubName, out var type))
                {
                    var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    if (assemblies.Length != _scannedAssemblies)
                    {
                        ScanHubs(assemblies);
                        _scannedAssemblies = assemblies.Length;
                        _hubTypes.TryGetValue(hubName, out type);
                    }
                }
                return type;
            }
        }

        /// <summary>
        /// The hub's declared name ("MessageHub" for "messagehub"); the given name when no such hub is loaded.
        /// </summary>
        public string DisplayName(string hubName)
        {
            var type = FindHub(hubName);
            return type == null ? hubName : HubNameOf(type);
        }

        private void ScanHubs(Assembly[] assemblies)
        {
            var own = typeof(Hub).Assembly;
            foreach (var assembly in assemblies)
            {
                if (assembly.IsDynamic || (assembly != own && !assembly.GetReferencedAssemblies().Any(a => a.Name == own.GetName().Name)))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && t.IsVisible && typeof(IHub).IsAssignableFrom(t)))
                {
                    _hubTypes[HubNameOf(type)] = type;
                }
            }
        }

        // ---- connections ----

        public ClientConnection Get(string connectionId)
        {
            return connectionId != null && _connections.TryGetValue(connectionId, out var connection) ? connection : null;
        }

        /// <summary>
        /// Adds the connection (or returns the one already there); a connection that ended a short while ago gets its groups back.
        /// </summary>
        public ClientConnection Add(ClientConnection connection)
        {
            var added = _connections.GetOrAdd(connection.Id, connection);
            if (added == connection && _recent.TryRemove(connection.Id, out var recent))
            {
                foreach (var groupKey in recent.Item2)
                {
                    _groups.GetOrAdd(groupKey, _ => new ConcurrentDictionary<string, byte>())[connection.Id] = 0;
                }
            }
            return added;
        }

        public async Task DisconnectAsync(ClientConnection connection, bool stopCalled)
        {
            if (!_connections.TryRemove(connection.Id, out _))
            {
                return;
            }
            connection.MarkDisconnected();
            var groupKeys = new List<string>();
            foreach (var group in _groups)
            {
                if (group.Value.TryRemove(connection.Id, out _))
                {
                    groupKeys.Add(group.Key);
                }
            }
            if (!stopCalled)
            {
                // Group memberships are kept in process memory for ten minutes under the
                // connection id and restored by Add when the same id connects again, instead of
                // SignalR's groups token that the client carries back on reconnect.
                _recent[connection.Id] = Tuple.Create(DateTime.UtcNow, (IList<string>)groupKeys);
            }
            var context = new HubCallerContext(connection.Id, connection.User, connection.Headers, connection.QueryString);
            foreach (var hub in connection.Hubs)
            {
                await RunHubAsync(connection.Configuration, hub, context, null, h => h.OnDisconnected(stopCalled));
            }
        }

        private void Sweep()
        {
            try
            {
                var now = DateTime.UtcNow;
                foreach (var connection in _connections.Values)
                {
                    var timeout = connection.ConfigurationManager?.DisconnectTimeout ?? TimeSpan.FromSeconds(30);
                    if (!connection.IsPolling && now - connection.LastActivity > timeout)
                    {
                        DisconnectAsync(connection, false).ContinueWith(t => Trace("OnDisconnected failed", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
                foreach (var recent in _recent.Where(r => now - r.Value.Item1 > RecentKeep).ToList())
                {
                    _recent.TryRemove(recent.Key, out _);
                }
            }
            catch (Exception e)
            {
                Trace("Connection sweep failed", e);
            }
        }

        // ---- addressing and pushes ----

        public IEnumerable<string> HubConnections(string hubName)
        {
            return _connections.Values.Where(c => c.Hubs.Contains(hubName)).Select(c => c.Id).ToList();
        }

        public IEnumerable<string> GroupConnections(string hubName, IEnumerable<string> groupNames)
        {
            return groupNames.SelectMany(g => _groups.TryGetValue(GroupKey(hubName, g), out var members) ? members.Keys : Enumerable.Empty<string>())
                .Distinct().ToList();
        }

        public IEnumerable<string> UserConnections(IEnumerable<string> userIds)
        {
            var users = new HashSet<string>(userIds, StringComparer.OrdinalIgnoreCase);
            // User ids always come from the principal's Identity.Name and are matched without
            // regard to case; an IUserIdProvider registered in the dependency resolver is never
            // consulted here, unlike SignalR.
            return _connections.Values.Where(c => c.User?.Identity?.Name != null && users.Contains(c.User.Identity.Name)).Select(c => c.Id).ToList();
        }

        public void AddToGroup(string hubName, string groupName, string connectionId)
        {
            _groups.GetOrAdd(GroupKey(hubName, groupName), _ => new ConcurrentDictionary<string, byte>())[connectionId] = 0;
        }

        public void RemoveFromGroup(string hubName, string groupName, string connectionId)
        {
            if (_groups.TryGetValue(GroupKey(hubName, groupName), out var members))
            {
                members.TryRemove(connectionId, out _);
            }
        }

        private static string GroupKey(string hubName, string groupName)
        {
            return hubName.ToLowerInvariant() + "." + groupName;
        }

        public void Push(string hubName, string method, object[] args, IEnumerable<string> connectionIds)
        {
            var message = new JObject
            {
                ["H"] = DisplayName(hubName),
                ["M"] = method,
                ["A"] = new JArray(args.Select(ToToken)),
            };
            foreach (var id in connectionIds)
            {
                Get(id)?.Enqueue(message);
            }
        }

        private JToken ToToken(object value)
        {
            return value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
        }

        // ---- hub activation and invocation ----

        public async Task RunHubAsync(HubConfiguration configuration, string hubName, HubCallerContext context, IDictionary<string, object> state, Func<IHub, Task> action)
        {
            try
            {
                var hub = CreateHub(configuration, hubName, context, state, out _);
                using (hub)
                {
                    await action(hub);
                }
            }
            catch (Exception e)
            {
                Trace("Hub '" + hubName + "' event failed", e);
            }
        }

        private IHub CreateHub(HubConfiguration configuration, string hubName, HubCallerContext context, IDictionary<string, object> state, out HubConnectionContext clients)
        {
            var type = FindHub(hubName) ?? throw new InvalidOperationException("'" + hubName + "' Hub could not be resolved.");
            var resolver = configuration?.Resolver ?? GlobalHost.DependencyResolver;
            var hub = resolver.GetService(type) as IHub ?? (IHub)Activator.CreateInstance(type);
            var name = HubNameOf(type);
            clients = new HubConnectionContext(this, name, context.ConnectionId, state);
            hub.Context = context;
            hub.Clients = clients;
            hub.Groups = new GroupManager(this, name);
            return hub;
        }

        /// <summary>
        /// Runs one hub method call {"H","M","A","I","S"} and gives the hub response {"I","R"} or {"I","E"}.
        /// </summary>
        public async Task<JObject> InvokeAsync(HubConfiguration configuration, JObject request, HubCallerContext context)
        {
            var hubName = (string)request["H"];
            var methodName = (string)request["M"];
            var args = request["A"] as JArray ?? new JArray();
            var response = new JObject { ["I"] = request["I"] };
            var state = (request["S"] as JObject)?.Properties().ToDictionary(p => p.Name, p => (object)p.Value, StringComparer.Ordinal);
            try
            {
                var hub = CreateHub(configuration, hubName ?? string.Empty, context, state, out var clients);
                using (hub)
                {
                    var method = FindMethod(hub.GetType(), methodName, args.Count)
                        ?? throw new InvalidOperationException("'" + methodName + "' method could not be resolved on hub '" + hubName + "' for " + args.Count + " argument(s).");
                    var parameters = method.GetParameters();
                    var values = parameters.Select((p, i) => args[i].Type == JTokenType.Null ? null : args[i].ToObject(p.ParameterType, Serializer)).ToArray();
                    object result;
                    try
                    {
                        result = method.Invoke(hub, values);
                    }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        throw e.InnerException;
                    }
                    if (result is Task task)
                    {
                        await task;
                        result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                    }
                    if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task) && result != null)
                    {
                        response["R"] = ToToken(result);
                    }
                    var callerState = (IDictionary<string, object>)clients.CallerState;
                    if (callerState.Count > 0)
                    {
                        response["S"] = new JObject(callerState.Select(kv => new JProperty(kv.Key, kv.Value is JToken t ? t : ToToken(kv.Value))));
                    }
                }
            }
            catch (Exception e)
            {
                if (e is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                {
                    e = aggregate.InnerException;
                }
                Trace("Hub method '" + hubName + "." + methodName + "' failed", e);
                if (e is HubException hubException)
                {
                    response["E"] = hubException.Message;
                    response["H"] = true;
                    if (hubException.ErrorData != null)
                    {
                        response["D"] = ToToken(hubException.ErrorData);
                    }
                }
                else
                {
                    response["E"] = configuration?.EnableDetailedErrors == true
                        ? e.Message
                        : "There was an error invoking Hub method '" + hubName + "." + methodName + "'.";
                }
            }
            return response;
        }

        private static MethodInfo FindMethod(Type hubType, string name, int argumentCount)
        {
            return hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && !m.IsGenericMethodDefinition
                            && m.GetBaseDefinition().DeclaringType != typeof(Hub)
                            && m.GetBaseDefinition().DeclaringType != typeof(object))
                .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<HubMethodNameAttribute>()?.MethodName ?? m.Name, name, StringComparison.OrdinalIgnoreCase)
                                     && m.GetParameters().Length == argumentCount);
        }

        internal static void Trace(string message, Exception e)
        {
            // Failures are written to standard error only, not to SignalR's trace sources.
            Console.Error.WriteLine("SignalR: " + message + (e == null ? string.Empty : ": " + e));
        }
    }
}
