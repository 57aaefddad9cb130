/*
 * Sets SignalR connection timing globally, optionally moves the message bus to Redis so several
 * server instances share hub messages, and then maps the hubs at "/signalr" with the given hub
 * configuration.
 */
using System;
using Telvevan.Core;
using Microsoft.AspNet.SignalR;
using Owin;

namespace Telvevan.FibroViewLite.Extensions
{

    public static class SignalRConfigurationExtensions
    {
        public static void UseSignalRWithConfiguration(this IAppBuilder app, IConfiguration configuration, HubConfiguration hc)
        {
            GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(60);
            GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(20);
            // Redis settings are read only when this flag is true, and the backplane is set on the
            // resolver before MapSignalR so the mapped hubs use it.
            if (configuration.GetValue<bool>("Server.SignalRRedis.IsEnabled"))
            {
                var server = configuration.GetValue<string>("Server.SignalRRedis.Server");
                var port = configuration.GetValue<int>("Server.SignalRRedis.Port");
                var password = configuration.GetValue<string>("Server.SignalRRedis.Password");
                GlobalHost.DependencyResolver.UseRedis(server, port, password, "VelmeTecConnectSignalR");
            }
            app.MapSignalR("/signalr", hc);
        }
    }
  
}
