using Garvoza.FSConnect.LogManagementModule.http;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Modularity;

namespace Garvoza.FSConnect.LogManagementModule
{
    /// <summary>
    /// Log management: the server serves its log file (LogDownloadController), the desktop fetches
    /// it with LogHttpClient.
    /// </summary>
    public class LogMgrModule : IModule
    {
        public string ID => "LogMgrModule";

        public int Version => 1;

        public string Description => "This Module contains Api to download the server log";

        public ModuleType Type => ModuleType.Utility;

        public void OnRegister(IModuleRegistrationContext context)
        {
            if (context.ServerSide())
            {
                context.RegisterApi(ID, typeof(LogDownloadController).Assembly)
                .AddApiRoute(ID, "logdownload", "api/LogDownload/Download", new { controller = "LogDownload", action = "Download" });
            }
            if (context.ClientSide())
            {
                context.Register(typeof(LogHttpClient));
            }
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
