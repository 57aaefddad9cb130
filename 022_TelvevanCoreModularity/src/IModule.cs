/*
 * A module's contract: id, version, description and type, a registration hook taking a context,
 * and async startup and shutdown hooks.
 */
using System;
using System.Threading.Tasks;

namespace Telvevan.Core.Modularity
{
    public interface IModule
    {
        string ID { get; }
        int Version { get; }
        string Description { get; }
        void OnRegister(IModuleRegistrationContext context);
        Task OnStartup(IServiceContainer container, StartupEnvironment environment);
        Task OnShutdown(StartupEnvironment environment);
        ModuleType Type { get; }
    }
}
