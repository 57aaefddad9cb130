using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.SendMessage.Controller;
using Telvevan.FibroViewLite.SendMessage.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.SendMessage
{
    /// <summary>
    /// Module entry point for the send-message log; registers the web API on the server side and
    /// the calling service on the client side.
    /// </summary>
    public class SendMessageModule : Core.Modularity.IModule
    {
        public string ID
        {
            get { return "SendMessageModule"; }
        }

        public int Version
        {
            get { return 1; }
        }

        public string Description
        {
            get { return "SendMessageModule Open"; }
        }

        public ModuleType Type
        {
            get { return ModuleType.Application; }
        }

        /// <summary>
        /// In this stage it is safe to register services with the service container but it is not safe IService
        /// instance unless you are certain all dependencies are registered.
        /// </summary>
        public void OnRegister(Core.Modularity.IModuleRegistrationContext context)
        {

            // Server and client checks are separate ifs, not else-if, so a process that is both
            // gets both the API and the client service.
            if (context.ServerSide())
            {
                RegisterServerSide(context);
            }
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.Client))
            {
                // Clients resolve ISendMessageService to the HTTP-backed SendMessageService;
                // nothing here registers a database context for them.
                context.Register(typeof(SendMessageService), typeof(ISendMessageService));
            }

        }
        private void RegisterServerSide(IModuleRegistrationContext context)
        {
            // SendMessagesController takes the database context in its constructor.
            context.Register(typeof(SendMessagesDBContext), typeof(ISendMessageDBContext));

            // Route templates are relative to this API registration, so the client builds its
            // addresses as endpoint plus "/query" and "/insert"; renaming a template breaks
            // SendMessageService.
            context.RegisterApi(new ApiRegistration
            {
                Id = "SendMessagesApi",
                Assembly = typeof(SendMessagesController).Assembly,
                Routes = new[]
                    {
                        new Route
                        {
                            // Route names must stay distinct within the registration; the Defaults
                            // map each template to an action on SendMessagesController.
                            Name = "QueryAllSendMessage",
                            RouteTemplate = "query",
                            Defaults = new {controller = "SendMessages", action = "Query" }
                        },
                        new Route
                        {
                            Name = "InsertSendMessage",
                            RouteTemplate = "insert",
                            Defaults = new {controller = "SendMessages", action = "Insert" }
                        }
                    }
            });
        }

        /// <summary>
        /// Perform tasks and cleanups whilst the application is running or shutting down. 
        /// For example, stop background threads, unsubscribe events.
        /// </summary>
        public async Task OnShutdown(StartupEnvironment environment)
        {
            // Nothing to stop; the yield only keeps the method asynchronous.
            await Task.Yield();
        }

        /// <summary>
        /// In this stage it is safe to resolve IService instance from the service container.
        /// But, is it NOT safe to register services with the service container.
        /// </summary>
        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            await Task.Yield();
        }

    }
}
