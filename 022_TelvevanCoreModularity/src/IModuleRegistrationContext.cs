/*
 * Fluent surface a module uses while registering, where each method returns the context so calls
 * chain; it covers views, API registrations and routes, types, instances and singletons, plus the
 * environment the host started in.
 */
using System;
using System.Reflection;

namespace Telvevan.Core.Modularity
{
    public interface IModuleRegistrationContext
    {
        IModuleRegistrationContext RegisterView(string name, Type type);
        IModuleRegistrationContext Register(Type type, params Type[] asTypes);
        
        IModuleRegistrationContext RegisterApi(ApiRegistration serviceRegistration);

        IModuleRegistrationContext RegisterApi(string apiid,Assembly assembly);

        IModuleRegistrationContext AddApiRoute(string apiid, string routename, string routetemplate, object defaults);

        IModuleRegistrationContext RegisterInstance<T>(T instance, params Type[] asTypes) where T : class;

        IModuleRegistrationContext RegisterSingleton(Type type, params Type[] asTypes);
        StartupEnvironment StartupEnvironment { get; }
    }
}
