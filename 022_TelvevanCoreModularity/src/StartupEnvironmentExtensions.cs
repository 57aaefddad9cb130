/*
 * Flag tests on a StartupEnvironment value; each is true when its bit is set, even alongside other
 * bits.
 */
namespace Telvevan.Core.Modularity
{
    public static class StartupEnvironmentExtensions
    {
        public static bool ServerSide(this StartupEnvironment env)
        {
            return env.HasFlag(StartupEnvironment.Server);
        }
        public static bool ClientSide(this StartupEnvironment env)
        {
            return env.HasFlag(StartupEnvironment.Client);
        }
    }
}
