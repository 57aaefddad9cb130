/*
 * Offers two registration paths for the PPE screens. RegisterViews names the management and exam
 * data views and registers each view and view model as a plain type. RegisterTestServiceViews sets
 * up only the management screen, under the same key and types.
 */
using Telvevan.Core.Modularity;

namespace Telvevan.FSConnect.PPEManagement
{
    public partial class PPEManagementModule
    {
        partial void RegisterViews(IModuleRegistrationContext context)
        {
            //Enregistre un type de view et son view model pour la gestion interne à l'application
            context.RegisterView("PPEManagementView", typeof(Telvevan.FSConnect.PPEManagement.View.PPEManagementView));
            // Both the view and its view model use plain Register rather than RegisterSingleton.
            context.Register(typeof(View.PPEManagementView));
            context.Register(typeof(ViewModel.PPEManagementViewModel));

            context.RegisterView("PPEExamDataView", typeof(Telvevan.FSConnect.PPEManagement.View.PPEExamDataView));
            context.Register(typeof(View.PPEExamDataView));
            context.Register(typeof(ViewModel.PPEExamDataViewModel));
        }

        partial void RegisterTestServiceViews(IModuleRegistrationContext context)
        {
            // The key and types match the first pair in RegisterViews, so the management screen
            // resolves the same way from either path.
            context.RegisterView("PPEManagementView", typeof(Telvevan.FSConnect.PPEManagement.View.PPEManagementView));
            context.Register(typeof(Telvevan.FSConnect.PPEManagement.View.PPEManagementView));
            context.Register(typeof(Telvevan.FSConnect.PPEManagement.ViewModel.PPEManagementViewModel));
        }
    }
}
