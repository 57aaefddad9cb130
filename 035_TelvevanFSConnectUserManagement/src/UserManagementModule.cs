namespace Telvevan.FSConnect.UserManagement
{
    using System.Diagnostics.CodeAnalysis;
    using Telvevan.Core.Modularity;
    using Telvevan.FSConnect.UserManagement.DBContexts;
    using Telvevan.FSConnect.UserManagement.Services;
    using Telvevan.FSConnect.UserManagement.View;
    using Telvevan.FSConnect.UserManagement.ViewModel;
    using System.Threading.Tasks;
    using Telvevan.FibroViewLite.Client.Telvevan.FSConnect.ViewModel;
    using Telvevan.Core.Services;

    /// <summary>
    /// Registers the user-management screens, view models and data services with the host, for the
    /// client side and the server side alike.
    /// </summary>
    public class UserManagementModule : IModule
    {
        public string ID => "UserManagementModule";

        public int Version => 1;

        public string Description => "User Manage Open";

        public ModuleType Type => ModuleType.Center;

        public void OnRegister(IModuleRegistrationContext context)
        {
            context.ServerSide();

            // Every screen pairs a view name with singleton view and view-model types, so each
            // screen and its state exist once per container.
            if (context.ClientSide())
            {
                context.RegisterView(nameof(UserManagementView), typeof(UserManagementView));
                context.RegisterSingleton(typeof(UserManagementView));
                context.RegisterSingleton(typeof(UserManagementViewModel));

                context.RegisterView(nameof(ViewUserView), typeof(ViewUserView));
                context.RegisterSingleton(typeof(ViewUserView));
                context.RegisterSingleton(typeof(ViewUserViewModel));

                context.RegisterView(nameof(EditUserView), typeof(EditUserView));
                context.RegisterSingleton(typeof(EditUserView));
                context.RegisterSingleton(typeof(EditUserViewModel));

                context.RegisterView(nameof(ResetPasswordView), typeof(ResetPasswordView));
                context.RegisterSingleton(typeof(ResetPasswordView));
                context.RegisterSingleton(typeof(ResetPasswordViewModel));

                context.RegisterView(nameof(CreateUserView), typeof(CreateUserView));
                context.RegisterSingleton(typeof(CreateUserView));
                context.RegisterSingleton(typeof(CreateUserViewModel));
            }

            // The server registers only the list screen; the other four screens exist only when
            // the client-side branch runs.
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.Server))
            {
                context.RegisterView(nameof(UserManagementView), typeof(UserManagementView));
                context.RegisterSingleton(typeof(UserManagementView));
                context.RegisterSingleton(typeof(UserManagementViewModel));
            }       
            
            // Services and the data context are registered outside both branches, so each
            // environment resolves them.
            context.Register(typeof(UserManagementService), typeof(IUserManagementService));
            context.Register(typeof(UserDBContext), typeof(IUserDBContext));
            context.Register(typeof(UserService), typeof(IUserService));

        }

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
