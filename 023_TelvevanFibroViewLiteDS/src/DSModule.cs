/*
 * Plugs the FibroView DataSolution service into the host's module system, on the server side only.
 * During registration it declares one API, "FibroViewApi", with a block of versioned restvelmetec
 * routes plus worklist and device routes. It also registers the worklist service, the database
 * context and the data-context provider as singletons. At startup it resolves that data-context
 * provider and the logger to build the shared DeviceService.Instance, which the sign-in check
 * filter reads. Registration must come before startup, because startup resolves a type that only
 * registration binds.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.DS.Repository;
using System;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.DS
{
    public class DSModule : IModule
    {
        public string ID => "DSModule";

        public int Version => 1;

        public string Description => "Connect VelmeTec via FibroView DataSolution interface";

        /// <summary>
        /// Declared for both client and server, yet OnRegister and OnStartup act only when the
        /// server-side check passes, so a client-side load registers and builds nothing.
        /// </summary>
        public ModuleType Type => ModuleType.ClientAndServer;


        public void OnRegister(IModuleRegistrationContext context)
        {
            if (context.ServerSide())
            {
                RegisterServerSide(context);
            }
        }

        /// <summary>
        /// Nothing here is awaited; the method does its work synchronously and returns a completed
        /// task.
        /// </summary>
        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            if (environment.ServerSide())
            {
                var _dbProvider = container.Resolve<IDataContextProvider>();
                // The service goes into a static field rather than the container.
                // SigninCheckAttribute copies this field in its constructor, so a filter instance
                // created before this line runs keeps a null service.
                Services.DeviceService.Instance = new Services.DeviceService(container.Resolve<ILogger>(), _dbProvider);
            }
        }


        private static void RegisterServerSide(IModuleRegistrationContext context)
        {

            // Each route's Defaults object supplies one route value, with its property name and
            // text passed through as written. Several versioned paths share a value: V1, V2 and V3
            // data all carry ExamData=PatientData. Sign-in differs per version (SignIn, SignInV2,
            // SignInV3), signout exists only for V1 and V2, and only the V3 chunk upload maps to
            // UploadFibxChunckV3.
            context.RegisterApi(new ApiRegistration()
            {
                Id = "FibroViewApi",
                Assembly = System.Reflection.Assembly.GetExecutingAssembly(),
                Routes = new Route[]{

                    new Route{Name="restvelmetec.version",RouteTemplate="restvelmetec/versions",Defaults=(object)new  { Version="Versions" } },
                    new Route{Name="restvelmetec.ping",RouteTemplate="ds/ping",Defaults=(object)new  { Ping="Ping" } },

                    new Route{Name="restvelmetec.data",RouteTemplate="restvelmetec/V1/data",Defaults=(object)new  { ExamData="PatientData" } },
                    new Route{Name="restvelmetec.data.v2",RouteTemplate="restvelmetec/V2/data",Defaults=(object)new  { ExamData="PatientData" } },
                    new Route{Name="restvelmetec.data.v3",RouteTemplate="restvelmetec/V3/data",Defaults=(object)new  { ExamData="PatientData" } },

                    new Route{Name="restvelmetec.polling",RouteTemplate="restvelmetec/V1/polling",Defaults=(object)new  { Polling="Polling" } },
                    new Route{Name="restvelmetec.polling.v2",RouteTemplate="restvelmetec/V2/polling",Defaults=(object)new  { Polling="Polling" } },
                    new Route{Name="restvelmetec.polling.v3",RouteTemplate="restvelmetec/V3/polling",Defaults=(object)new  { Polling="Polling" } },

                    new Route{Name="restvelmetec.signin",RouteTemplate="restvelmetec/V1/signin",Defaults=(object)new  { Sign="SignIn" } },
                    new Route{Name="restvelmetec.signin.v2",RouteTemplate="restvelmetec/V2/signin",Defaults=(object)new  { Sign="SignInV2" } },
                    new Route{Name="restvelmetec.signin.v3",RouteTemplate="restvelmetec/V3/signin",Defaults=(object)new  { Sign="SignInV3" } },
                    new Route{Name="restvelmetec.signout",RouteTemplate="restvelmetec/V1/signout",Defaults=(object)new  { Sign="SignOut" }},
                    new Route{Name="restvelmetec.signout.v2",RouteTemplate="restvelmetec/V2/signout",Defaults=(object)new  { Sign="SignOut" } },


                    new Route{Name="restvelmetec.uploadfibx",RouteTemplate="restvelmetec/V1/uploadfibx",Defaults=(object)new  { UploadFibx="UploadFibx" } },
                    new Route{Name="restvelmetec.uploadfibx.v2",RouteTemplate="restvelmetec/V2/uploadfibx",Defaults=(object)new  { UploadFibx="UploadFibx" } },


                    new Route{Name="restvelmetec.uploadfibxchunck",RouteTemplate="restvelmetec/V1/uploadfibxchunck",Defaults=(object)new  { UploadFibx="UploadFibxChunck" } },
                    new Route{Name="restvelmetec.uploadfibxchunck.v2",RouteTemplate="restvelmetec/V2/uploadfibxchunck",Defaults=(object)new  { UploadFibx="UploadFibxChunck" } },
                    new Route{Name="restvelmetec.uploadfibxchunck.v3",RouteTemplate="restvelmetec/V3/uploadfibxchunck",Defaults=(object)new  { UploadFibx="UploadFibxChunckV3" } },

                    new Route{Name="restvelmetec.worklistsday",RouteTemplate="restvelmetec/V1/worklistsday",Defaults=(object)new  { WorkList="WorklistDay" } },
                    new Route{Name="restvelmetec.worklistsday.v2",RouteTemplate="restvelmetec/V2/worklistsday",Defaults=(object)new  { WorkList="WorklistDay" } },
                    new Route{Name="restvelmetec.worklistsday.v3",RouteTemplate="restvelmetec/V3/worklistsday",Defaults=(object)new  { WorkList="WorklistDay" } },

                    new Route{Name="restvelmetec.worklists",RouteTemplate="restvelmetec/V1/worklists",Defaults=(object)new  { WorkList="WorkLists" } },
                    new Route{Name="restvelmetec.worklists.v2",RouteTemplate="restvelmetec/V2/worklists",Defaults=(object)new  { WorkList="WorkLists" } },
                    new Route{Name="restvelmetec.worklists.v3",RouteTemplate="restvelmetec/V3/worklists",Defaults=(object)new  { WorkList="WorkLists" } },

                    new Route{Name="api.worklist.query",RouteTemplate="api/worklist/query",Defaults=(object)new  { WorkList="Query" } },
                    new Route{Name="api.worklist.queryhis",RouteTemplate="api/worklist/queryhis",Defaults=(object)new  { WorkList="QueryHIS" } },
                    new Route{Name="api.worklist.queryhisnew",RouteTemplate="api/worklist/queryhisnew",Defaults=(object)new  { WorkList="QueryHISNew" } },

                    new Route{Name="api.worklist.add",RouteTemplate="api/worklist/add",Defaults=(object)new  { WorkList="Add" } },
                    new Route{Name="api.worklist.update",RouteTemplate="api/worklist/update",Defaults=(object)new  { WorkList="Update" } },
                    new Route{Name="api.worklist.getbyid",RouteTemplate="api/worklist/getbyid/{id}",Defaults=(object)new  { WorkList="GetById" } },
                    new Route{Name="api.worklist.getall",RouteTemplate="api/worklist/getall",Defaults=(object)new  { WorkList="GetAll" } },
                    new Route{Name="api.worklist.getexamcount",RouteTemplate="api/worklist/getexamcount/{worklistuid}",Defaults=(object)new  { WorkList="GetExamCount" } }



                }
            });

            // Adds further routes by passing the id "FibroViewApi", so they name the API
            // registered just above. Segments such as {id} and {uid} become route values next to
            // the default. The device routes use the DeviceService key and the rest use WorkList.
            context
                .AddApiRoute("FibroViewApi", "api.worklist.delete", "api/worklist/delete/{id}", new { WorkList = "Delete" })
                .AddApiRoute("FibroViewApi", "api.worklist.getrange", "api/worklist/getrange", new { WorkList = "GetRange" })
                .AddApiRoute("FibroViewApi", "api.worklist.getWorkListPage", "api/worklist/getWorkListPage", new { WorkList = "GetWorkListPage" })
                .AddApiRoute("FibroViewApi", "api.worklist.getrangetimebegin", "api/worklist/getrangetimebegin", new { WorkList = "GetRangeTimeBegin" })
                .AddApiRoute("FibroViewApi", "api.worklist.addorupdate", "api/worklist/addorupdate", new { WorkList = "AddOrUpdate" })
                .AddApiRoute("FibroViewApi", "api.device.update", "api/device/update", new { DeviceService="Update" })
                .AddApiRoute("FibroViewApi", "api.device.getall", "api/device/getall", new { DeviceService = "Get" })
                .AddApiRoute("FibroViewApi", "api.device.getactivated", "api/device/getactivated", new { DeviceService = "GetActivated" })
                .AddApiRoute("FibroViewApi", "api.device.getbyid", "api/device/getbyid/{uid}", new { DeviceService = "GetById" })
                .AddApiRoute("FibroViewApi", "api.device.getbyserialNumberid", "api/device/getbyserialNumberid/{uid}", new { DeviceService = "GetBySerialNumberId" })
                .AddApiRoute("FibroViewApi", "api.worklist.appointment", "api/worklist/appointment/{id}", new { WorkList = "Appointment" })
                .AddApiRoute("FibroViewApi", "api.worklist.patientarrived", "api/worklist/patientarrived/{id}", new { WorkList = "PaitentArrived" })
                .AddApiRoute("FibroViewApi", "api.worklist.cancel", "api/worklist/cancel/{id}", new { WorkList = "Cancel" })
                .AddApiRoute("FibroViewApi", "api.worklist.recheckverify", "api/worklist/recheckverify/{id}", new { WorkList = "RecheckVerify" })
                ;

            // Passes both the concrete WorkListService type and the business-layer
            // IWorklistService interface to the singleton registration.
            context.RegisterSingleton<Services.WorkListService>(typeof(Services.WorkListService), typeof(Telvevan.Business.Interface.UserCase.Interface.IWorklistService));
            context.RegisterSingleton<DbContext, IDbContext>();
            // OnStartup resolves IDataContextProvider, so this binding has to be in place before
            // startup runs.
            context.RegisterSingleton<DataContextProvider, IDataContextProvider>();

        }

        /// <summary>
        /// Nothing is torn down; the static DeviceService.Instance set at startup stays in place.
        /// </summary>
        public async Task OnShutdown(StartupEnvironment environment)
        {
        }
    }
}
