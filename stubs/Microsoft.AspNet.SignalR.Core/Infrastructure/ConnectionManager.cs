// Stand-in for Microsoft.AspNet.SignalR.Core: IConnectionManager and IHubContext, which push to a hub's clients from outside
// the hub (GlobalHost.ConnectionManager.GetHubContext("MessageHub")).
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : IHub;

        IHubContext GetHubContext(string hubName);
    }

    /// <summary>
    /// Every connection manager of the process addresses the same connections (those of HubServer.Instance).
    /// </summary>
    public class ConnectionManager : IConnectionManager
    {
        internal static readonly ConnectionManager Instance = new ConnectionManager();

        public IHubContext GetHubContext<T>() where T : IHub
        {
            return GetHubContext(HubServer.HubNameOf(typeof(T)));
        }

        public IHubContext GetHubContext(string hubName)
        {
            return new HubContext(HubServer.Instance.DisplayName(hubName));
        }

        private sealed class HubContext : IHubContext
        {
            public HubContext(string hubName)
            {
                Clients = new HubConnectionContext(HubServer.Instance, hubName, null, null);
                Groups = new GroupManager(HubServer.Instance, hubName);
            }

            public IHubConnectionContext<dynamic> Clients { get; private set; }

            public IGroupManager Groups { get; private set; }
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }

        IGroupManager Groups { get; }
    }
}
