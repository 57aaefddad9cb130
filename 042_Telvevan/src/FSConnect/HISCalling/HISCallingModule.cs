/*
 * Wires the calling feature into the module host. Registration adds a shared HISCallingService for
 * IHISCallingService and an IHISCallingServiceProxy. On the server it also adds two HTTP routes,
 * queue and dequeue, served by the HISCallingApi controller; off the server it adds the
 * client-side subclass as well. Startup keeps the container and starts the service's play timer on
 * the server, or on a client only when EnableClientCalling is set. Shutdown stops the service
 * again, on the server only.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Modularity;
using Telvevan.Core;
using System.Reflection;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FSConnect.HISCalling
{
    public class HISCallingModule : IModule
    {
        /// <summary>
        /// Kept from OnStartup so OnShutdown can resolve the same service; it stays null if startup
        /// never ran, which OnShutdown checks.
        /// </summary>
        IServiceContainer _container;

        public string ID
        {
            get
            {
                return "HISCallingModule";
            }
        }

        public int Version
        {
            get
            {
                return 1;
            }
        }

        public string Description
        {
            get
            {
                return "Support HIS Calling";
            }
        }

        public ModuleType Type
        {
            get
            {
                return ModuleType.General;
            }
        }

        public void OnRegister(IModuleRegistrationContext context)
        {
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.ServerSide))
            {
                context.RegisterSingleton(typeof(HISCallingService), new Type[] { typeof(IHISCallingService) });

                // Both routes point at the HISCallingApi controller's Queue and Dequeue actions,
                // registered under the same name that ID returns.
                context.RegisterApi("HISCallingModule",
                    Assembly.GetExecutingAssembly())

                   .AddApiRoute(
                        "HISCallingModule",
                        "hiscalling",
                        "api/calling/queue",
                        new { controller = "HISCallingApi", action = "Queue" })
               
                   .AddApiRoute(
                        "HISCallingModule",
                        "hiscallingdequeue",
                        "api/calling/dequeue",
                        new { controller = "HISCallingApi", action = "Dequeue" });
            }

            context.RegisterSingleton(typeof(HISCallingService), new Type[] { typeof(IHISCallingService) });

            context.Register(typeof(HISCallingServiceProxy), new Type[] { typeof(IHISCallingServiceProxy) });
            // The client variant replaces HISCallingService (the last registration wins) only off
            // the server: on the server it would hand every item back to the server's own API.
            if (!context.StartupEnvironment.HasFlag(StartupEnvironment.ServerSide))
            {
                context.Register(typeof(HISCallingServiceClientSide), new Type[] { typeof(IHISCallingService) });
            }
        }

        public async Task OnShutdown(StartupEnvironment environment)
        {
            if (environment.ServerSide() && _container != null)
            {
                var service = _container.Resolve<IHISCallingService>();
                service?.Stop();
            }
        }

        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            _container = container;
            if (environment.HasFlag(StartupEnvironment.ServerSide))
            {
                // The cast also accepts HISCallingServiceClientSide, since it derives from
                // HISCallingService; any other implementation yields null and nothing is started.
                var service = _container.Resolve<IHISCallingService>() as HISCallingService;
                service?.Start();
            }
            else if (environment.HasFlag(StartupEnvironment.ClientSide))
            {
                var config = _container.Resolve<IConfiguration>();

                // With this setting off, the client starts no local timer here, and its Queue
                // calls are forwarded to the server through the proxy instead.
                if (config.GetValue<bool>("EnableClientCalling"))
                {
                    var service = _container.Resolve<IHISCallingService>() as HISCallingService;
                    service?.Start();
                }
            }

        }
    }
}
