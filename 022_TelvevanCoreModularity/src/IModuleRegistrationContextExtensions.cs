namespace Telvevan.Core.Modularity
{
    public static class IModuleRegistrationContextExtensions
    {
        /// <summary>
        /// Checks the manager's environment through the context, e.g. to register server-only
        /// services.
        /// </summary>
        public static bool ServerSide(this IModuleRegistrationContext cxt)
        {
            return cxt.StartupEnvironment.HasFlag(StartupEnvironment.Server);
        }
        public static bool ClientSide(this IModuleRegistrationContext cxt)
        {
            return cxt.StartupEnvironment.HasFlag(StartupEnvironment.Client);
        }
    }
}
