/*
 * Chooses which user management screens to register by where the process runs. On the client side,
 * each of the five screens gets a named view plus a singleton view and view model. When the
 * startup flags include Server, the list screen goes through the same three registrations again. A
 * process that is both client and server therefore registers that screen twice.
 */
namespace Telvevan.FSConnect.UserManagement
{
    using Telvevan.Core.Modularity;
    using Telvevan.FSConnect.UserManagement.View;
    using Telvevan.FSConnect.UserManagement.ViewModel;

    public partial class UserManagementModule
    {
        partial void RegisterViews(IModuleRegistrationContext context)
        {
            if (context.ClientSide())
            {
                // nameof ties the key to the class name, so renaming the class also renames the
                // key that navigation looks up.
                context.RegisterView(nameof(UserManagementView), typeof(UserManagementView));
                // As singletons, the view and view model are the same instances on every resolve,
                // so whatever a screen holds stays between visits.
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

            // A process that is the server as well registers the list screen again; the other
            // four screens exist only when the client-side branch runs.
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.Server))
            {
                // HasFlag tests only the Server bit, so a combined startup value that also has
                // other flags still enters this branch.
                context.RegisterView(nameof(UserManagementView), typeof(UserManagementView));
                context.RegisterSingleton(typeof(UserManagementView));
                context.RegisterSingleton(typeof(UserManagementViewModel));
            }
        }
    }
}
