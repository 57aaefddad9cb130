using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FibroViewLite.InstitutionUserManagement
{
    /// <summary>
    /// Links between users and institutions on the desktop: the client proxy of the
    /// institutionuser_* routes, which the worklist, appointment, report, setting and login
    /// screens resolve as IInstitutionUserServiceProxy.
    /// </summary>
    public class InstitutionUserModule : IModule
    {
        public string ID => "InstitutionUserModule";

        public int Version => 1;

        public string Description => "Client of the user-institution links";

        public ModuleType Type => ModuleType.Utility;

        public void OnRegister(IModuleRegistrationContext context)
        {
            if (context.ClientSide())
            {
                context.Register(typeof(InstitutionUserServiceProxy), typeof(IInstitutionUserServiceProxy));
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
