/*
 * Shortcuts over a registration context: two tests of the host's startup flags, and generic forms
 * of Register and RegisterSingleton that turn type arguments into Type objects. The flag tests use
 * HasFlag, so an environment of Server | Client answers true to both.
 */
using System;

namespace Telvevan.Core.Modularity
{
    public static class IModuleRegistrationContextExtensions
    {
        public static bool ServerSide(this IModuleRegistrationContext cxt)
        {
            return cxt.StartupEnvironment.HasFlag(StartupEnvironment.Server);
        }
        public static bool ClientSide(this IModuleRegistrationContext cxt)
        {
            return cxt.StartupEnvironment.HasFlag(StartupEnvironment.Client);
        }

        /// <summary>
        /// Registers T under each of asTypes, or as itself when none is given.
        /// </summary>
        public static IModuleRegistrationContext Register<T>(this IModuleRegistrationContext cxt, params Type[] asTypes)
        {
            return cxt.Register(typeof(T), asTypes);
        }

        /// <summary>
        /// Same as Register&lt;T&gt;, but it goes to RegisterSingleton, and asTypes is handed on
        /// unchanged.
        /// </summary>
        public static IModuleRegistrationContext RegisterSingleton<T>(this IModuleRegistrationContext cxt, params Type[] asTypes)
        {
            return cxt.RegisterSingleton(typeof(T), asTypes);
        }

        /// <summary>
        /// One shared TImplementation serves TService.
        /// </summary>
        public static IModuleRegistrationContext RegisterSingleton<TImplementation, TService>(this IModuleRegistrationContext cxt) where TImplementation : TService
        {
            return cxt.RegisterSingleton(typeof(TImplementation), typeof(TService));
        }
    }
}
