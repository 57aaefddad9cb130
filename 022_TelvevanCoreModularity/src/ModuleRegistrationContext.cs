/*
 * Ties one module to the manager for its OnRegister call; ModuleManager builds one per module it
 * registers. Each method forwards to the manager or to its service register and returns this, so
 * calls chain. Only RegisterView uses the stored module, to prefix the view name with its ID; the
 * other registrations carry no module identity. StartupEnvironment is read from the manager on
 * each access.
 */
using System;
using System.Reflection;

namespace Telvevan.Core.Modularity
{
    public class ModuleRegistrationContext:IModuleRegistrationContext
    {
        IModuleManager _manager;
        IModule _module;
        public ModuleRegistrationContext(IModule module, IModuleManager moduleManager)
        {
            _module = module;
            _manager = moduleManager;
        }

        public StartupEnvironment StartupEnvironment
        {
            get
            {
                return _manager.StartupEnvironment;
            }
        }

        public IModuleRegistrationContext Register(Type type, params Type[] asTypes)
        {
            _manager.GetServiceRegister().RegisterType(type, asTypes);
            return this;
        }

        public IModuleRegistrationContext RegisterApi(ApiRegistration serviceRegistration)
        {
            // Throws ServiceAlreadyRegisteredException when the id is taken, which ends the
            // module's OnRegister.
            _manager.RegisterApi(serviceRegistration);
            return this;
        }

        public IModuleRegistrationContext AddApiRoute(string apiid,string routename, string routetemplate, object defaults)
        {
            _manager.AddApiRoute(apiid, routename, routetemplate, defaults);
            return this;
        }

        public IModuleRegistrationContext RegisterInstance<T>(T instance, params Type[] asTypes) where T : class
        {
            
            _manager.GetServiceRegister().RegisterInstance(instance, asTypes);
            return this;
        }

        public IModuleRegistrationContext RegisterSingleton(Type type, params Type[] asTypes)
        {
            _manager.GetServiceRegister().RegisterSingleton(type, asTypes);
            return this;
        }

        public IModuleRegistrationContext RegisterView(string name, Type type)
        {
            // The manager logs rather than throws when name or type is null, so a bad view does
            // not stop the chain.
            _manager.RegisterView(_module, name, type);
            return this;
        }

        public IModuleRegistrationContext RegisterApi(string apiid, Assembly assembly)
        {
            _manager.RegisterApi(apiid, assembly);
            return this;
        }
    }

   

}
