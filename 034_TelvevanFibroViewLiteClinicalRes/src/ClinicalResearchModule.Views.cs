/*
 * Names the clinical research screens for the module context and then registers their view models
 * as types. Each view is known by a string key and each view model can be resolved.
 */
using Telvevan.Core.Modularity;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public partial class ClinicalResearchModule
    {
        partial void RegisterViews(IModuleRegistrationContext context)
        {
            context.RegisterView("ClinicalResearchView", typeof(ClinicalResearchView));
            context.RegisterView("NewClinicalResearchView", typeof(NewClinicalResearchView));
            context.RegisterView("ExportOptionsView", typeof(ExportOptionsView));
            context.RegisterView("EditSubjectView", typeof(EditSubjectView));
            // The desktop's main window shows the EDC browser under this module's "EDCView".
            context.RegisterView("EDCView", typeof(View.EDCView));

            // The view models use plain Register, not RegisterSingleton. EDCView gets a name but
            // no view model here.
            context.Register(typeof(ClinicalResearchViewModel));
            context.Register(typeof(NewClinicalResearchViewModel));
            context.Register(typeof(ExportOptionsViewModel));
            context.Register(typeof(EditSubjectViewModel));
        }
    }
}
