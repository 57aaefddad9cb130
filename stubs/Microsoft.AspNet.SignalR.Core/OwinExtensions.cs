// Stand-in for Microsoft.AspNet.SignalR.Core: app.MapSignalR (namespace Owin, as in the package).
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Owin
{
    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder builder)
        {
            return builder.MapSignalR(new HubConfiguration());
        }

        public static IAppBuilder MapSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            return builder.MapSignalR("/signalr", configuration);
        }

        public static IAppBuilder MapSignalR(this IAppBuilder builder, string path, HubConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }
            return builder.Map(path, subApp => subApp.RunSignalR(configuration));
        }

        public static void RunSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            builder.Use(typeof(HubDispatcherMiddleware), configuration);
        }
    }
}
