/*
 * Registers the PPE management module with the host and describes it through constant identity
 * values. During registration it looks at the context's side and startup flags: server side gets a
 * web API whose routes map URL templates to actions on two controllers, PPEManagement and PPEExam,
 * while client side and the test service get their views through partial methods. Three type pairs
 * are then registered in every environment. Startup and shutdown do no work of their own.
 */
using Telvevan.Core;
using Telvevan.Core.Modularity;

using System;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.PPEManagement
{
    public partial class PPEManagementModule : IModule
    {
        /// <summary>
        /// Each identity getter returns the same literal on every call.
        /// </summary>
        public string ID { get { return "PPEManagementModule"; } }

        public int Version { get { return 1; } }

        public string Description { get { return "PPEManagementModule Open"; } }

        public ModuleType Type { get { return ModuleType.Service; } }

        public void OnRegister(IModuleRegistrationContext context)
        {
            // These are three independent checks, not else-if branches, so a context that reports
            // both server side and client side registers both the API and the views.
            if (context.ServerSide())
            {
                RegisterServerSide(context);
            }
            if (context.ClientSide())
            {
                RegisterViews(context);
            }
            // StartupEnvironment is tested as a set of flags, so the test service views are added
            // whenever TestService is among the flags, whatever else is set.
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.TestService))
            {
                RegisterTestServiceViews(context);
            }

            // These registrations sit outside the side checks, so they run in every environment.
            // Each call passes a class first and an interface second.
            context.Register(typeof(Telvevan.FibroViewLite.Client.PPEManagementServiceProxy), typeof(Telvevan.FibroViewLite.Client.IPPEManagementService));

            context.Register(typeof(Telvevan.FSConnect.PPEManagement.DBContext.PPEManagementDBContext), typeof(Telvevan.FSConnect.PPEManagement.DBContext.IPPEManagementDBContext));

            context.Register(typeof(Telvevan.FibroViewLite.Client.PPEExamServiceProxy), typeof(Telvevan.FibroViewLite.Client.IPPEExamService));

        }

        /// <summary>
        /// The WPF screens (PPEManagementModule.Views.cs), kept out of OnRegister so that the
        /// server, which cannot load WPF, never compiles a method naming them.
        /// </summary>
        partial void RegisterViews(IModuleRegistrationContext context);

        /// <summary>
        /// Like RegisterViews, this is a partial method: if no part of the class gives it a body,
        /// the compiler drops the call in OnRegister and nothing happens.
        /// </summary>
        partial void RegisterTestServiceViews(IModuleRegistrationContext context);

        private static void RegisterServerSide(IModuleRegistrationContext context)
        {
            // module2 is only another name for the same context object.
            IModuleRegistrationContext module2 = context;
            ApiRegistration apiRegistration;
            apiRegistration = new ApiRegistration();
            apiRegistration.Id = "PPEApi";
            // Points the API at the assembly holding this module's code.
            apiRegistration.Assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Each route pairs a name and a URL template with default controller and action
            // values. Templates with braces take path segments as values, so ppe_getbyuid/42
            // supplies uid 42 to GetByUid, and GetAlertString takes three segments: device,
            // remainingCount, remainingNumberOdDay. Templates under the syncppe/ prefix go to both
            // controllers, with ReportExam going to PPEExam.
            apiRegistration.Routes = new Route[]
            {
                    new Route {Name = "ppe_add", RouteTemplate = "ppe_add", Defaults = new {controller = "PPEManagement",  action="Add"  }},
                    new Route {Name = "ppe_update", RouteTemplate = "ppe_update", Defaults = new {controller = "PPEManagement",  action="Update"  }},
                    new Route {Name = "ppe_getbyuid", RouteTemplate = "ppe_getbyuid/{uid}", Defaults = new {controller = "PPEManagement",  action="GetByUid"  }},
                    new Route {Name = "ppe_getall", RouteTemplate = "ppe_getall", Defaults = new {controller = "PPEManagement",  action="GetAll"  }},
                    new Route {Name = "syncppe", RouteTemplate = "syncppe", Defaults = new {controller = "PPEManagement",  action="SynchronousPPE" } },
                    new Route {Name = "ppe_remove", RouteTemplate = "ppe_remove", Defaults = new {controller = "PPEManagement",  action="Remove"  }},
                    new Route {Name = "ppe_serverUtcTime", RouteTemplate = "syncppe/ServerUtcTime", Defaults = new {controller = "PPEManagement",  action="GetServerUtcTime"  }},
                    new Route {Name = "ppe_importedPpeRecord", RouteTemplate = "syncppe/ImportedPpeRecord", Defaults = new {controller = "PPEManagement",  action="SynchronizeImportedPpeRecord"  }},
                    new Route {Name = "ppe_alertstring", RouteTemplate = "GetAlertString/{device}/{remainingCount}/{remainingNumberOdDay}", Defaults = new {controller = "PPEManagement",  action="GetAlertString"  }},
                    new Route {Name = "ppe_querybydevices", RouteTemplate = "ppe_querybydevices", Defaults = new {controller = "PPEManagement",  action="QueryByDevicesAsync"  }},

                    new Route {Name = "ppeexam_add", RouteTemplate = "ppeexam_add", Defaults = new {controller = "PPEExam",  action="Add"  }},
                    new Route {Name = "ppeexam_update", RouteTemplate = "ppeexam_update", Defaults = new {controller = "PPEExam",  action="Update"  }},
                    new Route {Name = "ppeexam_getbyuid", RouteTemplate = "ppeexam_getbyuid/{uid}", Defaults = new {controller = "PPEExam",  action="GetByExamUid"  }},
                    new Route {Name = "ppeexam_getall", RouteTemplate = "ppeexam_getall", Defaults = new {controller = "PPEExam",  action="GetAll"  }},
                    new Route {Name = "ppeexam_remove", RouteTemplate = "ppeexam_remove", Defaults = new {controller = "PPEExam",  action="Remove"  }},
                    new Route { Name = "ppeexam_reportexam", RouteTemplate = "syncppe/ReportExam", Defaults = new { controller = "PPEExam", action = "ReportExam" } },
                    new Route { Name = "ppeexam_getexamsbyexamuid", RouteTemplate = "ppeexam_getexamsbyexamuid/{ppekey}", Defaults = new { controller = "PPEExam", action = "GetExamsByKey" } },
                    new Route { Name = "ppeexam_getbykey", RouteTemplate = "ppeexam_getbykey/{uid}", Defaults = new { controller = "PPEExam", action = "GetByPPEKey" } },
            };
            // The registration is handed over only after its Id, assembly and full route list are
            // set.
            module2.RegisterApi(apiRegistration);
        }


        /// <summary>
        /// Task.Yield only lets the caller continue before the task completes; shutdown has no
        /// other work.
        /// </summary>
        public async Task OnShutdown(StartupEnvironment environment)
        {
            await Task.Yield();
        }

        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            // Startup likewise does nothing but yield.
            await Task.Yield();
        }
    }
}
