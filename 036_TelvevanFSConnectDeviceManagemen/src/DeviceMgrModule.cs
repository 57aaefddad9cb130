/*
 * Registers the device management UI with the module host. On the client side it adds
 * DeviceManagementView as a view, registers the view model through RegisterSingleton, and maps
 * DeviceServiceProxy to the IDeviceService that both device view models resolve in their
 * constructors. Startup and shutdown only yield and do no work.
 */
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FSConnect.DeviceManagementModule
{
    public class DeviceMgrModule : IModule
    {
        #region IModule implementation

        public string ID
        {
            get
            {
                return "DeviceManagementModule";
            }
        }

        public int Version
        {
            get
            {
                // Fixed version number reported to the module host.
                return 1;
            }
        }

        public string Description
        {
            get
            {
                return "Manage VelmeTec Devices on VelmeTec Connect";
            }
        }

        public ModuleType Type
        {
            get { return ModuleType.UI; }
        }

        public void OnRegister(IModuleRegistrationContext context)
        {
            // All three registrations depend on the client-side check; nothing is registered
            // otherwise.
            if (context.ClientSide())
            {
                context.RegisterView("DeviceManagementView", typeof(DeviceManagementView));
                context.RegisterSingleton(typeof(DeviceManagementViewModel));

                context.RegisterSingleton(typeof(DeviceServiceProxy), typeof(IDeviceService));
            }
        }

        public async Task OnShutdown(StartupEnvironment environment)
        {
            // Task.Yield only makes the method asynchronous; no cleanup is done.
            await Task.Yield();
        }

        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            await Task.Yield();
        }
        #endregion
    }
}
