/*
 * Client views of dictionary management: the view is registered by name, and the view and its view
 * model are registered as singletons.
 */
using Telvevan.Core.Modularity;

namespace Telvevan.FSConnect.DictionaryManagement
{
    public partial class DictionaryManagementModule
    {
        partial void RegisterViews(IModuleRegistrationContext context)
        {
            context.RegisterView("DictionaryManagementView", typeof(DictionaryManagementView));
            context.RegisterSingleton(typeof(DictionaryManagementView));
            context.RegisterSingleton(typeof(DictionaryManagementViewModel));
        }
    }
}
