using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Modularity;

namespace Telvevan.FSConnect.ServerManagementModule
{
    /// <summary>
    /// Server management on the desktop: the server's status shown in the main window (disk use
    /// through Http.DiskInfo, database type, connection checks), which MainViewModel reads with the
    /// registered web client and user manager. It adds no service of its own.
    /// </summary>
    public class ServerManagementModule : IModule
    {
        public string ID => "ServerManagementModule";

        public int Version => 1;

        public string Description => "Server status (disk, database) for the desktop";

        public ModuleType Type => ModuleType.Utility;

        public void OnRegister(IModuleRegistrationContext context)
        {
        }

        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            await Task.Yield();
        }

        public async Task OnShutdown(StartupEnvironment environment)
        {
            await Task.Yield();
        }
    }
}
