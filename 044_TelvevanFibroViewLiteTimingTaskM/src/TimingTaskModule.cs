/*
 * Plugs the batch-process API into the host's module system. When registration runs in a
 * server-side context, it builds one API registration for this assembly with two routes, each
 * mapped to an action on the BatchProcessData controller. Startup and shutdown do no work.
 */
using Telvevan.Core;
using Telvevan.Core.Modularity;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.TimingTaskModule
{
    public class TimingTaskModule : IModule
    {
        public string ID => "TimingTaskModule";

        public int Version => 1;

        public string Description => "TimingTaskModule";

        public ModuleType Type => ModuleType.ServerSide;

        public void OnRegister(IModuleRegistrationContext context)
        {
            // Outside a server-side context, registration is skipped, so neither route exists
            // there.
            if (context.ServerSide())
            {
                RegisterServerSide(context);
            }
        }

        private void RegisterServerSide(IModuleRegistrationContext context)
        {
            var registration = new ApiRegistration();
            registration.Id = "BatcProcessAPI";
            registration.Assembly = Assembly.GetExecutingAssembly();

            registration.Routes = new Route[] {
                new Route()
                {
                    // This route has no template parameters because the filter arrives in the POST
                    // body.
                    Name = "GetBatchProcessExamByRangeAsync",
                    RouteTemplate = "GetBatchProcessExamByRangeAsync",
                    Defaults = new {  Controller = "BatchProcessData", Action = "GetBatchProcessExamByRangeAsync" }
                },
                new Route()
                {
                    Name = "GetByWorklistID",
                    RouteTemplate = "GetByWorklistID/{worklistId}",
                    Defaults = new {  Controller = "BatchProcessData", Action = "GetByWorklistID" }
                }
            };

            context.RegisterApi(registration);
        }

        public async Task OnShutdown(StartupEnvironment environment)
        {
            // Yielding only gives the async method an await; shutdown has nothing to release.
            await Task.Yield();
        }

        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            await Task.Yield();
        }
    }

    
}
