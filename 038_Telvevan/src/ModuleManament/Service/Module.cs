/*
 * Describes a module with a fixed ID, version 1, description and ApiHost type. When the startup
 * environment includes API, it registers ModuleInfoService against IModuleInfoService. Its startup
 * and shutdown hooks do nothing.
 */
using System;
using System.Threading.Tasks;

using Telvevan.Core;
using Telvevan.Core.Modularity;
using Telvevan.Core.ModuleManament.Service;

namespace Telvevan.ModuleManament.Service
{
    public class Module : IModule
    {
        public string ID { get { return "ModuleManament.Service"; } }

        public int Version { get { return 1; } }

        public string Description { get { return "ModuleManament Api Host"; } }

        public ModuleType Type { get { return ModuleType.ApiHost; } }

        public void OnRegister(IModuleRegistrationContext context)
        {
            // HasFlag is true whenever every API bit is set, even when other environment flags are
            // combined with it.
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.API))
            {
                context.Register(typeof(ModuleInfoService), typeof(IModuleInfoService));
            }
        }

        public async Task OnShutdown(StartupEnvironment environment)
        {
        }

        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
        }
    }
}
