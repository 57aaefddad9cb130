/*
 * Contract for the object that loads modules, registers their views and APIs, runs their startup
 * and shutdown, and exposes the service register; ModuleManager implements it, and modules reach
 * it through a registration context during OnRegister.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Telvevan.Core.Modularity
{
    public interface IModuleManager
    {
        void RegisterView(IModule module, string name, Type type);
        void Load(IModule module);
        IEnumerable<IModule> Modules { get; }
        void Startup(IServiceContainer serviceContainer);
        Task Shutdown();

        StartupEnvironment StartupEnvironment { get; }

        void RegisterApi(ApiRegistration apiRegistration);

        void RegisterApi(string apiid, Assembly assembly);

        void AddApiRoute(string apiid, string routename, string routetemplate, object defaults);

        IEnumerable<ApiRegistration> GetApiRegistration();
        IServiceRegister GetServiceRegister();
        Task LoadInstalled();
    }
}
