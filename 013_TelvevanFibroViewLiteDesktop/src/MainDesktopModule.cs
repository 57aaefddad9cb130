/*
 * Registers the desktop registration and worklist views with their view models, plus a bar code
 * scanner service, and then opens that scanner at startup. Both steps act only when the startup
 * environment carries the Desktop flag. OnStartup resolves the service that OnRegister registered,
 * so registration has to run first.
 */
using Telvevan.Core;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Desktop.BarCodeScanner;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Desktop
{
    public class MainDesktopModule : IModule
    {
        #region Module

        public string ID
        {
            get { return nameof(MainDesktopModule); }
        }

        public int Version
        {
            get { return 1; }
        }

        public string Description
        {
            get { return ""; }
        }

        public ModuleType Type => ModuleType.Core;

        public void OnRegister(IModuleRegistrationContext context)
        {
            // HasFlag tests a single bit, so environments that combine Desktop with other flags
            // still register these types.
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.Desktop))
            {
                context.RegisterView(nameof(RegistrationView), typeof(RegistrationView));
                context.Register(typeof(RegistrationViewModel));

                context.RegisterView(nameof(WorklistView), typeof(WorklistView));
                context.Register(typeof(WorklistViewModel));

                context.RegisterSingleton(typeof(BarCodeScannerService));
            }
        }

        public async Task OnShutdown(StartupEnvironment environment)
        {
        }

        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            if (environment.HasFlag(StartupEnvironment.Desktop))
            {
                // A failure to resolve or open the scanner is logged through ILogger and
                // swallowed, so the module's startup still completes.
                try
                {
                    container.Resolve<BarCodeScannerService>().Open();
                }
                catch (Exception e)
                {
                    container.Resolve<ILogger>().Error(e);
                }
            }
        }

        #endregion Module
    }
}
