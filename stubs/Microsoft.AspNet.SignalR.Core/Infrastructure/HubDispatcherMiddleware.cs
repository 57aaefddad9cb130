// Stand-in for Microsoft.AspNet.SignalR.Core: the SignalR 2 endpoints under the mapped path (negotiate, connect, start,
// poll, reconnect, send, abort, ping) with the long polling transport.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Configuration;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    internal sealed class HubDispatcherMiddleware : OwinMiddleware
    {
        private readonly HubConfiguration _configuration;
        private readonly IConfigurationManager _timeouts;
        private readonly HubServer _server = HubServer.Instance;

        public HubDispatcherMiddleware(OwinMiddleware next, HubConfiguration configuration)
            : base(next)
        {
            _configuration = configuration ?? new HubConfiguration();
            _timeouts = _configuration.Resolver.Resolve<IConfigurationManager>() ?? GlobalHost.Configuration;
            var serializer = _configuration.Resolver.Resolve<JsonSerializer>();
            if (serializer != null)
            {
                _server.Serializer = serializer;
            }
        }

        public override async Task Invoke(IOwinContext context)
        {
            var path = (context.Request.Path.Value ?? string.Empty).TrimEnd('/');
            var action = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
            IFormCollection form = null;
            if (string.Equals(context.Request.Method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                form = await context.Request.ReadFormAsync();
            }
            string Param(string name) => context.Request.Query[name] ?? form?[name];

            switch (action)
            {
                case "negotiate":
                    await NegotiateAsync(context, Param("clientProtocol"));
                    return;
                case "ping":
                    await WriteJsonAsync(context, new JObject { ["Response"] = "pong" });
                    return;
                case "connect":
                case "reconnect":
                case "poll":
                case "start":
                case "send":
                case "abort":
                    break;
                default:
                    await Next.Invoke(context);
                    return;
            }

            var connectionId = _server.ReadToken(Param("connectionToken"));
            if (connectionId == null)
            {
                await WriteErrorAsync(context, 400, "The connection token is missing or not valid.");
                return;
            }
            var transport = Param("transport");
            // Only long polling is accepted for connect, reconnect and poll; any other transport
            // name gets a 400 here, whereas SignalR also serves webSockets, serverSentEvents and
            // foreverFrame.
            if ((action == "connect" || action == "reconnect" || action == "poll")
                && !string.Equals(transport, "longPolling", StringComparison.OrdinalIgnoreCase))
            {
                await WriteErrorAsync(context, 400, "Protocol error: Unknown transport.");
                return;
            }
            var caller = new HubCallerContext(connectionId, context.Request.User, new NameValueCollectionWrapper(context.Request.Headers),
                new NameValueCollectionWrapper(context.Request.Query));

            switch (action)
            {
                case "connect":
                {
                    var connection = _server.Add(NewConnection(connectionId, Param("connectionData"), context));
                    foreach (var hub in connection.Hubs)
                    {
                        await _server.RunHubAsync(_configuration, hub, caller, null, h => h.OnConnected());
                    }
                    connection.Touch();
                    await WriteJsonAsync(context, new JObject { ["C"] = connection.Cursor.ToString(), ["S"] = 1, ["M"] = new JArray() });
                    return;
                }
                case "start":
                    _server.Get(connectionId)?.Touch();
                    await WriteJsonAsync(context, new JObject { ["Response"] = "started" });
                    return;
                case "reconnect":
                case "poll":
                {
                    var connection = _server.Get(connectionId);
                    var reconnected = action == "reconnect";
                    if (connection == null)
                    {
                        connection = _server.Add(NewConnection(connectionId, Param("connectionData"), context));
                        reconnected = true;
                    }
                    if (reconnected)
                    {
                        foreach (var hub in connection.Hubs)
                        {
                            await _server.RunHubAsync(_configuration, hub, caller, null, h => h.OnReconnected());
                        }
                    }
                    var after = long.TryParse(Param("messageId"), out var messageId) ? messageId : connection.Cursor;
                    var received = await connection.ReceiveAsync(after, _timeouts.ConnectionTimeout, context.Request.CallCancelled);
                    var response = new JObject { ["C"] = received.Item1.ToString(), ["M"] = new JArray(received.Item2) };
                    if (received.Item3)
                    {
                        response["D"] = 1;
                    }
                    await WriteJsonAsync(context, response);
                    return;
                }
                case "send":
                {
                    _server.Get(connectionId)?.Touch();
                    var data = Param("data");
                    JObject request;
                    try
                    {
                        request = JObject.Parse(data ?? string.Empty);
                    }
                    catch (JsonException)
                    {
                        await WriteErrorAsync(context, 400, "The hub request in 'data' is not valid JSON.");
                        return;
                    }
                    await WriteJsonAsync(context, await _server.InvokeAsync(_configuration, request, caller));
                    return;
                }
                case "abort":
                {
                    var connection = _server.Get(connectionId);
                    if (connection != null)
                    {
                        await _server.DisconnectAsync(connection, true);
                    }
                    context.Response.ContentLength = 0;
                    return;
                }
            }
        }

        private ClientConnection NewConnection(string connectionId, string connectionData, IOwinContext context)
        {
            var hubs = new List<string>();
            if (!string.IsNullOrEmpty(connectionData))
            {
                try
                {
                    hubs.AddRange(JArray.Parse(connectionData).OfType<JObject>()
                        .Select(o => (string)(o.GetValue("name", StringComparison.OrdinalIgnoreCase)))
                        .Where(n => !string.IsNullOrEmpty(n)));
                }
                catch (JsonException)
                {
                }
            }
            return new ClientConnection(connectionId, hubs, context.Request.User, new NameValueCollectionWrapper(context.Request.Headers),
                new NameValueCollectionWrapper(context.Request.Query), _configuration, _timeouts);
        }

        private async Task NegotiateAsync(IOwinContext context, string clientProtocol)
        {
            var connectionId = Guid.NewGuid().ToString("D");
            var keepAlive = _timeouts.KeepAlive;
            // TryWebSockets is always false, so a SignalR client never attempts WebSockets against
            // this endpoint and falls back to long polling, which is the only transport served
            // here.
            await WriteJsonAsync(context, new JObject
            {
                ["Url"] = context.Request.PathBase.Value ?? string.Empty,
                ["ConnectionToken"] = _server.CreateToken(connectionId),
                ["ConnectionId"] = connectionId,
                ["KeepAliveTimeout"] = keepAlive.HasValue ? new JValue(keepAlive.Value.TotalSeconds * 2) : JValue.CreateNull(),
                ["DisconnectTimeout"] = _timeouts.DisconnectTimeout.TotalSeconds,
                ["ConnectionTimeout"] = _timeouts.ConnectionTimeout.TotalSeconds,
                ["TryWebSockets"] = false,
                ["ProtocolVersion"] = string.IsNullOrEmpty(clientProtocol) ? "1.5" : clientProtocol,
                ["TransportConnectTimeout"] = _timeouts.TransportConnectTimeout.TotalSeconds,
                ["LongPollDelay"] = _timeouts.LongPollDelay.TotalSeconds,
            });
        }

        private static Task WriteJsonAsync(IOwinContext context, JToken value)
        {
            var data = Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.ContentLength = data.Length;
            return context.Response.WriteAsync(data);
        }

        private static Task WriteErrorAsync(IOwinContext context, int status, string message)
        {
            var data = Encoding.UTF8.GetBytes(message);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain; charset=UTF-8";
            context.Response.ContentLength = data.Length;
            return context.Response.WriteAsync(data);
        }
    }
}
