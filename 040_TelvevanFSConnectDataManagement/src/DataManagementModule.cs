/*
 * Registers the data management module with the host's module system. OnRegister checks which side
 * it runs on. On the server it registers the database context and an API whose routes send URL
 * templates to actions of the DataManagement, DataStatistics and ReportStatistics controllers. On
 * the client it registers the screens through partial methods. The service registration comes
 * after all these checks, so it runs in every environment, and OnStartup and OnShutdown do no work
 * beyond yielding once.
 */
using System.Reflection;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Logging;
using Telvevan.Core.Modularity;
using Telvevan.FSConnect.DataManagement.Interfaces;
using Telvevan.FSConnect.DataManagement.Controller;
using Telvevan.FSConnect.Localization;
namespace Telvevan.FSConnect.DataManagement
{
    public partial class DataManagementModule : IModule
    {
        /// <summary>
        /// Identifier the host knows this module by; it is a constant string, so it is the same on
        /// every call.
        /// </summary>
        public string ID
        {
            get { return "DataManagementModule"; }
        }

        /// <summary>
        /// Module version, fixed at 1.
        /// </summary>
        public int Version
        {
            get { return 1; }
        }

        /// <summary>
        /// Human-readable description; its 'Open' matches the ModuleType that Type returns.
        /// </summary>
        public string Description
        {
            get { return "DataManagement Open"; }
        }

        /// <summary>
        /// Reports the module as ModuleType.Open, the same value on every call.
        /// </summary>
        public ModuleType Type
        {
            get { return ModuleType.Open; }
        }

        /// <summary>
        /// Called by the host when the module is registered. The side checks are separate ifs, not
        /// else-ifs, so in an environment that reports both server and client, the server
        /// registrations and the views are both registered.
        /// </summary>
        public void OnRegister(IModuleRegistrationContext context)
        {
            if (context.ServerSide())
            {
                RegisterServerSide(context);
            }
            if (context.ClientSide())
            {
                RegisterViews(context);
            }

            // A second client test, made directly on the StartupEnvironment flags rather than
            // through ClientSide(). It does not depend on the check above, so when both hold,
            // RegisterViews and RegisterClientSideViews both run, in that order.
            if (context.StartupEnvironment.HasFlag(StartupEnvironment.ClientSide))
            {
                RegisterClientSideViews(context);
            }

            // Outside every check, so IDataManagementService resolves to DataManagementService on
            // server and client alike.
            context.Register(typeof(DataManagementService), typeof(IDataManagementService));
        }

        /// <summary>
        /// The WPF screens (DataManagementModule.Views.cs), kept out of OnRegister so that the
        /// server, which cannot load WPF, never compiles a method naming them.
        /// </summary>
        partial void RegisterViews(IModuleRegistrationContext context);

        /// <summary>
        /// Partial method for client-side views. As with RegisterViews, if no declaration of the
        /// class supplies a body, the C# language drops the call and OnRegister goes on unchanged.
        /// </summary>
        partial void RegisterClientSideViews(IModuleRegistrationContext context);

        /// <summary>
        /// Server-only setup: it registers the database context first, then the API, using nothing
        /// but the context passed in.
        /// </summary>
        private static void RegisterServerSide(IModuleRegistrationContext context)
        {
            // DataManagementController and DataStatisticsController take the database context in
            // their constructors.
            context.Register(typeof(DataManagementDBContext), typeof(IDataManagementDBContext));

            // A single API registration carries all thirteen routes; Assembly is the assembly that
            // contains this module's code.
            context.RegisterApi(new ApiRegistration
            {
                Id = "DataMagrApi",

                Assembly = Assembly.GetExecutingAssembly(),

                Routes = new[]
                {                     
                    new Route
                    {
                        // Each route pairs a template with defaults naming the controller and
                        // action it dispatches to, and braces mark segments taken from the URL.
                        // For example, queryByTime/A/B/C reaches DataManagement's QueryByTime with
                        // startdatetime A, enddatetime B and userID C. Templates without braces,
                        // such as querylastmonth, match only that literal path. Only queryByTime,
                        // queryByKanbanInfo and getNewData take URL parameters.
                        Name = "DataManagementviewqueryByTime",
                        RouteTemplate = "queryByTime/{startdatetime}/{enddatetime}/{userID}",
                        Defaults = new
                        {
                            controller = "DataManagement",
                            action = "QueryByTime"
                        }
                    },
                    new Route
                    {
                        Name = "QueryByKanbanInfo",
                        RouteTemplate = "queryByKanbanInfo/{startdatetime}/{enddatetime}/{userID}",
                        Defaults = new
                        {
                            controller = "DataManagement",
                            action = "QueryByKanbanInfo"
                        }
                    },
                    new Route
                    {
                        Name = "DataManagementviewquerylastmonth",
                        RouteTemplate = "querylastmonth",
                        Defaults = new
                        {
                            controller = "DataStatistics",
                            action = "QueryLastMonth"
                        }
                    },
                    new Route
                    {
                        Name = "DataManagementviewquerythismonth",
                        RouteTemplate = "querythismonth",
                        Defaults = new
                        {
                            controller = "DataStatistics",
                            action = "QueryThisMonth"
                        }
                    },
                    new Route
                    {
                        Name = "DataManagementviewquerythisyear",
                        RouteTemplate = "querythisyear",
                        Defaults = new
                        {
                            controller = "DataStatistics",
                            action = "QueryThisYear"
                        }
                    },
                    new Route
                    {
                        Name = "DataManagementviewgetindicationpercentage",
                        RouteTemplate = "getindicationpercentage",
                        Defaults = new
                        {
                            controller = "DataStatistics",
                            action = "GetIndicationPercentage"
                        }
                    },
                    new Route
                    {
                        Name = "DataManagementview_getCAPStatisticsValue",
                        RouteTemplate = "getCAPstatisticsvalue",
                        Defaults = new
                        {
                            controller = "DataStatistics",
                            action = "GetCAPStatisticsValue"
                        }
                    },
                    new Route
                    {
                        Name = "DataManagementview_getEStatisticsValue",
                        RouteTemplate = "getEStatisticsValue",
                        Defaults = new
                        {
                            controller = "DataStatistics",
                            action = "GetEStatisticsValue"
                        }
                    },
                     new Route
                    {
                        Name = "DataManagementview_getDeptPercentage",
                        RouteTemplate = "getDeptPercentage",
                        Defaults = new
                        {
                            controller = "DataStatistics",
                            action = "GetDeptPercentage"
                        }
                    },
new Route
{
 Name = "DataManagementview_getNewData",
 RouteTemplate = "getNewData/{ESUID}",
 Defaults = new
 {
 controller = "DataStatistics",
 action = "GetNewData"
 }
},
                    new Route
                    {
                        Name = "ReportStatistics_QueryReportStatistics",
                        RouteTemplate = "queryreportstatistics",
                        Defaults = new
                        {
                            controller = "ReportStatistics",
                            action = "QueryReportStatistics"
                        }
                    },
                    new Route
                    {
                        Name = "ReportStatistics_QueryPassReportStatistics",
                        RouteTemplate = "querypassreportstatistics",
                        Defaults = new
                        {
                            controller = "ReportStatistics",
                            action = "QueryPassReportStatistics"
                        }
                    },
                    new Route
                    {
                        Name = "DataManagementview_QueryDataStatistics",
                        RouteTemplate = "querydatastatistics",
                        Defaults = new
                        {
                            controller = "DataStatistics",
                            action = "QueryDataStatistics"
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Nothing is released at shutdown; awaiting Task.Yield makes the async method return an
        /// incomplete task and finish in a later continuation.
        /// </summary>
        public async Task OnShutdown(StartupEnvironment environment)
        {
            await Task.Yield();
        }

        /// <summary>
        /// No startup work either; the container and environment arguments are not used.
        /// </summary>
        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            await Task.Yield();
        }

    }   
}
