namespace Telvevan.FSConnect.UserManagement
{
    using System.Diagnostics.CodeAnalysis;
    using Telvevan.Core.Modularity;
    using Telvevan.FSConnect.UserManagement.DBContexts;
    using Telvevan.FSConnect.UserManagement.Services;
    using System.Threading.Tasks;
    using Telvevan.FibroViewLite.Client;

    /// <summary>
    /// Registers the user-management screens, view models and data services with the host, for the
    /// client side and the server side alike.
    /// </summary>
    public partial class UserManagementModule : IModule
    {
        public string ID => "UserManagementModule";

        public int Version => 1;

        public string Description => "User Manage Open";

        public ModuleType Type => ModuleType.Center;

        public void OnRegister(IModuleRegistrationContext context)
        {
            context.ServerSide();

            // The screens are WPF: registered only in a process with the client side, which
            // loads WPF (the server cannot).
            if (context.ClientSide())
            {
                RegisterViews(context);
            }

            // Services and the data context are registered outside both branches, so each
            // environment resolves them.
            context.Register(typeof(UserManagementService), typeof(IUserManagementService));
            context.Register(typeof(UserDBContext), typeof(IUserDBContext));
            context.Register(typeof(UserService), typeof(IUserService));

        }

        /// <summary>
        /// The WPF screens (UserManagementModule.Views.cs), kept out of OnRegister so that the
        /// server, which cannot load WPF, never compiles a method naming them.
        /// </summary>
        partial void RegisterViews(IModuleRegistrationContext context);

        /// <summary>
        /// Nothing to release; the yield only gives the method an await, keeping it asynchronous.
        /// </summary>
        public async Task OnShutdown(StartupEnvironment environment)
        {
            await Task.Yield();
        }

        /// <summary>
        /// No startup work; the yield keeps the method asynchronous.
        /// </summary>
        public async Task OnStartup(Core.IServiceContainer container, StartupEnvironment environment)
        {         
            await Task.Yield();      
        }
    }
}
