using Garvoza.FSConnect.LogManagementModule.http;
using Garvoza.FSConnect.LogManagementModule.Interface;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Modularity;

namespace Garvoza.FSConnect.LogManagementModule
{
    /// <summary>
    /// Log management: the server serves its log file and restarts on request
    /// (LogDownloadController); the desktop shows the server log (LogManagementView, through
    /// LogHttpClient) and asks for the restart (ILogManagementService).
    /// </summary>
    public class LogMgrModule : IModule
    {
        public string ID => "LogManagementModule";

        public int Version => 1;

        public string Description => "This Module contains Api to download the server log";

        public ModuleType Type => ModuleType.Utility;

        public void OnRegister(IModuleRegistrationContext context)
        {
            if (context.ServerSide())
            {
                context.RegisterApi(ID, typeof(LogDownloadController).Assembly)
                .AddApiRoute(ID, "logdownload", "api/LogDownload/Download", new { controller = "LogDownload", action = "Download" })
                .AddApiRoute(ID, "logreboot", "api/LogDownload/RebootService", new { controller = "LogDownload", action = "RebootService" });
            }
            if (context.ClientSide())
            {
                context.Register(typeof(LogHttpClient));
                context.Register(typeof(LogManagementService), typeof(ILogManagementService));
                RegisterViews(context);
            }
        }

        /// <summary>
        /// The WPF screen, in a method of its own so that the server, which cannot load WPF, never
        /// compiles a method naming it.
        /// </summary>
        private void RegisterViews(IModuleRegistrationContext context)
        {
            context.RegisterView("LogManagementView", typeof(LogManagementView));
            context.Register(typeof(LogManagementView));
            context.Register(typeof(LogManagementViewModel));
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
