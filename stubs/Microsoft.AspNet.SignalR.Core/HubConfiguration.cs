// Stand-in for Microsoft.AspNet.SignalR.Core: the options of app.MapSignalR (resolver that builds hubs, detailed errors).
namespace Microsoft.AspNet.SignalR
{
    public class ConnectionConfiguration
    {
        private IDependencyResolver _resolver;

        public IDependencyResolver Resolver
        {
            get => _resolver ?? GlobalHost.DependencyResolver;
            set => _resolver = value;
        }

        public bool EnableJSONP { get; set; }
    }

    public class HubConfiguration : ConnectionConfiguration
    {
        public HubConfiguration()
        {
            EnableJavaScriptProxies = true;
        }

        public bool EnableJavaScriptProxies { get; set; }

        public bool EnableDetailedErrors { get; set; }
    }
}
