/*
 * Wires the clinical research feature into the host according to the startup environment.
 * OnRegister gives every process the HTTP proxy for IClinicalResearchService. It adds the WPF
 * views on the client, and on the server it adds the Dapper repositories and the routes of the two
 * API controllers. OnStartup then resolves services from the finished container: the client adds
 * two export renderers to IExportService, and the server adds the subject-resolving plugin to
 * IPluginManager.
 */
using Telvevan.Core;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Plugin;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public partial class ClinicalResearchModule : Core.Modularity.IModule
    {
        public string ID { get; } = "ClinicalResearchModule";

        public int Version { get; } = 1;

        public string Description { get; }

        public ModuleType Type { get { return ModuleType.Specialized; } }

        public void OnRegister(IModuleRegistrationContext context)
        {
            // Both sides get the HTTP proxy for IClinicalResearchService (the server's
            // AutoResolveSubjectByCode plugin calls the server's own API through it), and the
            // server side gets the Dapper repositories behind the API.
            context.Register(typeof(ClinicalResearchServiceProxy), typeof(IClinicalResearchService));
            // Each flag is tested in its own if with no else, because StartupEnvironment is read
            // as a flag set and one process may carry both Client and Server, in which case it
            // gets both groups of registrations.
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.Client))
            {
                //Views
                RegisterViews(context);
            }
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.Server))
            {
                // Called only when the Server flag is set; it adds the repositories and the routes
                // that the proxy registered above sends its requests to.
                RegisterServerSide(context);
            }
        }

        /// <summary>
        /// Runs after registration and relies on the host having already registered IExportService
        /// and IPluginManager, since both are resolved here rather than created.
        /// </summary>
        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            if (environment.HasFlag(StartupEnvironment.Client))
            {
                var exportService = container.Resolve<IExportService>();
                exportService.RegisterRenderer("FsComparsion", new FsComparsionReportRenderer(container), "VelmeTec Comparasion", "xlsx", "VelmeTecComparasion.xlsx");
                // The first argument is the renderer's key; "FsClinicalResearchPackage" equals the
                // id constant inside FsClinicalResearchPackageRenderer. This renderer gets "study"
                // as its extension and an empty string where the comparison renderer gets a file
                // name.
                exportService.RegisterRenderer("FsClinicalResearchPackage", new FsClinicalResearchPackageRenderer(container), "Clinical Research Package", "study", string.Empty);
            }
            //register plugins
            if(environment.HasFlag(StartupEnvironment.Server))
            {
                var pluginManager = container.Resolve<IPluginManager>();
                // The plugin keeps this container and is filed under the ClinicalStudyAssociated
                // event type. Its ID, AutoResolveSubjectByCode, is the same name that appears in
                // the configuration keys the plugin reads, such as
                // Plugin.AutoResolveSubjectByCode.Enabled.
                pluginManager.RegisterPlugin(new AutoResolveSubjectByCodePlugin(container),
                    new PluginMetaData()
                    {
                        Version = "1.0.0.0",
                        ID = "AutoResolveSubjectByCode",
                        Name = "Automaticly Resolve Clinical Study Related Information from Code",
                        Description = "",
                        EventType = PluginEventType.ClinicalStudyAssociated
                    });
            }
        }


        public async Task OnShutdown(StartupEnvironment environment)
        {
            // Nothing is held open by this module, so shutdown only awaits Task.Yield, which makes
            // the returned task finish asynchronously.
            await Task.Yield();
        }

        /// <summary>
        /// The WPF views (ClinicalResearchModule.Views.cs): kept out of OnRegister so that the
        /// server, which cannot load WPF, never compiles a method naming them.
        /// </summary>
        partial void RegisterViews(IModuleRegistrationContext context);

        /// <summary>
        /// Each Register call maps a concrete Dapper repository to its interface for one entity,
        /// ClinicalStudy or Subject. The API's controllers are looked up in the executing assembly,
        /// which is this module's own. The route templates must stay in step with the proxy's URLs.
        /// For example, AddExam posts to examtosubject/{subjectid}/{examuid} and GetSubjects calls
        /// subjectbystudy/{studyid}?details=…, so renaming a template here breaks those calls.
        /// </summary>
        private static void RegisterServerSide(IModuleRegistrationContext context)
        {
            //data access
            context.Register(typeof(MicroOrm.Dapper.Repositories.DapperRepository<Core.Data.ClinicalStudy>),typeof(MicroOrm.Dapper.Repositories.IDapperRepository<Core.Data.ClinicalStudy>));
            context.Register(typeof(MicroOrm.Dapper.Repositories.DapperRepository<Core.Data.Subject>), typeof(MicroOrm.Dapper.Repositories.IDapperRepository<Core.Data.Subject>));
            //API
            context.RegisterApi(new ApiRegistration()
            {
                Id = "ClinicalStudyApi",
                Assembly = System.Reflection.Assembly.GetExecutingAssembly(),
                Routes = new Route[]{
                        new Route { Name = "studybyid", RouteTemplate = "study/{id}", Defaults = new { controller = "ClinicalStudyApi", action = "GetById" }},
                        new Route { Name = "studybycode", RouteTemplate = "studybycode/{code}", Defaults = new { controller = "ClinicalStudyApi", action = "GetByCode" }},
                        new Route { Name = "studyquery", RouteTemplate = "studyquery", Defaults = new { controller = "ClinicalStudyApi", action = "Query" }},
                        new Route { Name = "allstudies", RouteTemplate = "allstudies", Defaults = new { controller = "ClinicalStudyApi", action = "GetAll" }},
                        new Route { Name = "updatestudy", RouteTemplate = "updatestudy", Defaults = new { controller = "ClinicalStudyApi", action = "Update" }},
                        new Route { Name = "deletestudy", RouteTemplate = "deletestudy/{id}", Defaults = new { controller = "ClinicalStudyApi", action = "Delete" }},
                        new Route { Name = "createstudy", RouteTemplate = "createstudy", Defaults = new { controller = "ClinicalStudyApi", action = "Create" }},
                        //CLINICALSTUDYSUBJECT
                        new Route { Name = "subjectbyid", RouteTemplate = "subject/{id}", Defaults = new { controller = "ClinicalStudySubjectApi", action = "GetById" }},
                        new Route { Name = "subjectbystudyid", RouteTemplate = "subjectbystudy/{studyId}", Defaults = new { controller = "ClinicalStudySubjectApi", action = "GetByStudyId" }},
                        new Route { Name = "subjectbycode", RouteTemplate = "subjectbycode/{code}", Defaults = new { controller = "ClinicalStudySubjectApi", action = "GetByCode" }},
                        new Route { Name = "subjectquery", RouteTemplate = "subjectquery", Defaults = new { controller = "ClinicalStudySubjectApi", action = "Query" }},
                        new Route { Name = "allsubjects", RouteTemplate = "allsubjects", Defaults = new { controller = "ClinicalStudySubjectApi", action = "GetAll" }},
                        new Route { Name = "updatesubject", RouteTemplate = "updatesubject", Defaults = new { controller = "ClinicalStudySubjectApi", action = "Update" }},
                        new Route { Name = "deletesubject", RouteTemplate = "deletesubject/{id}", Defaults = new { controller = "ClinicalStudySubjectApi", action = "Delete" }},
                        new Route { Name = "createsubject", RouteTemplate = "createsubject", Defaults = new { controller = "ClinicalStudySubjectApi", action = "Create" }},
                        new Route { Name = "examtosubject", RouteTemplate = "examtosubject/{subjectid}/{examuid}", Defaults = new { controller = "ClinicalStudySubjectApi", action = "AddExamToSubject" }},
                    }
            });
        }
    }
}
