/*
 * Flags for where the host runs; each alias has the value of one of the three base flags, so
 * testing an alias tests that flag.
 */
namespace Telvevan.Core.Modularity 
{
    [System.Flags]
    public enum StartupEnvironment
    {
        Server = 1,
        Client = 2,
        ModuleTestingTool = 4,

        // Names the modules use for the same sides.
        ServerSide = Server,
        API = Server,
        Application = Server,
        ClientSide = Client,
        Desktop = Client,
        WPFClient = Client,
        WPFUserInterface = Client,
        TestService = ModuleTestingTool,
    }
}
