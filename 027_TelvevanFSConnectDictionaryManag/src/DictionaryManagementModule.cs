/*
 * Describes the dictionary management module to the host and registers its parts. In OnRegister,
 * the client-side proxies for the two service interfaces are always registered as singletons.
 * Views are added only when the context reports the client side. On the server side, the data
 * context and the dictionary service are registered, and then named API routes send URLs to the
 * service's actions. Startup and shutdown do no work.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FSConnect.DictionaryManagement
{
    /// <summary>
    /// This Module includes API and UI features to
    /// - Manage Dictionary table
    /// </summary>

    public partial class DictionaryManagementModule : IModule
    {
        #region public members
        /// <summary>
        /// This ID is the name the API is registered under, and it is passed again with every
        /// route.
        /// </summary>
        public string ID => "DictionaryManagementModule";

        public int Version => 1;

        public string Description => "This Module contains Api and UI to edit dictionary resouces";

        /// <summary>
        /// Both lets the module be loaded by the client and by the server; OnRegister chooses what
        /// to register by checking the context.
        /// </summary>
        public ModuleType Type => ModuleType.Both;

        public void OnRegister(IModuleRegistrationContext context)
        {
            // These proxies are registered before the side checks, so client and server alike can
            // resolve the two service interfaces.
            context.RegisterSingleton(typeof(DictionaryItemServiceProxy), typeof(IDictionaryItemService));
            context.RegisterSingleton(typeof(DictionaryServiceProxy), typeof(IDictionaryService));

            // Register client views
            if (context.ClientSide())
            {
                // Only on the client side. With no implementing part compiled, the language
                // removes this call.
                RegisterViews(context);
            }

            if (context.ServerSide())
            {
                // Register services
                context.RegisterSingleton(typeof(DbContext), typeof(IDbContext));

                // It is registered by its concrete type, the same type that each route names as
                // its controller, "DictionaryService".
                context.RegisterSingleton(typeof(DictionaryService));

                // Each route gives a route name, a URL template and the action it calls. Template
                // segments in braces, such as {id}, {indicationKey} and {DictionaryID}, are taken
                // from the request path. The other routes take their input from the request.
                context.RegisterApi(ID, Assembly.GetExecutingAssembly())
                .AddApiRoute(ID, "dictionary", "api/dictionary/query", new { controller = "DictionaryService", action = "Query" })
                .AddApiRoute(ID, "dictionarygetbyid", "api/dictionary/get/{id}", new { controller = "DictionaryService", action = "GetById" })
                .AddApiRoute(ID, "dictionaryadd", "api/dictionary/add", new { controller = "DictionaryService", action = "Add" })
                .AddApiRoute(ID, "dictionaryupdate", "api/dictionary/update", new { controller = "DictionaryService", action = "Update" })
                .AddApiRoute(ID, "dictionarydetele", "api/dictionary/delete/{id}", new { controller = "DictionaryService", action = "Delete" })
                .AddApiRoute(ID, "dictionaryall", "api/dictionary/all", new { controller = "DictionaryService", action = "GetAll" })
                .AddApiRoute(ID, "dictitemadd", "api/dictitem/add", new { controller = "DictionaryService", action = "AddItem" })
                .AddApiRoute(ID, "dictitemupdate", "api/dictitem/update", new { controller = "DictionaryService", action = "UpdateItem" })
                .AddApiRoute(ID, "dictitemdetele", "api/dictitem/delete/{id}", new { controller = "DictionaryService", action = "DeleteItem" })
                .AddApiRoute(ID, "dictitemquery", "api/dictitem/query", new { controller = "DictionaryService", action = "ItemQuery" })
                .AddApiRoute(ID, "dictitemgetbyid", "api/dictitem/get/{id}", new { controller = "DictionaryService", action = "ItemGetById" })
                .AddApiRoute(ID, "dictitemall", "api/dictitem/all", new { controller = "DictionaryService", action = "ItemGetAll" })
                .AddApiRoute(ID, "dictcodetoindicationname", "api/dictionary/codeToIndicationNameConvert/{indicationKey}", new { controller = "DictionaryService", action = "CodeToIndicationNameConvert" })
                .AddApiRoute(ID, "dictcodetoindicationnames", "api/dictionary/codeToIndicationNamesConvert", new { controller = "DictionaryService", action = "CodeToIndicationNamesConvert" })
                .AddApiRoute(ID, "dictitemgetkeybydisplayvalue", "GetKeyByDisplayValue", new { controller = "DictionaryService", action = "GetKeyByDisplayValue" })
                .AddApiRoute(ID, "dictlastitemquery", "api/dictitem/queryLastItemByDictionaryID/{DictionaryID}", new { controller = "DictionaryService", action = "QueryLastItemByDictionaryID" });
            }
        }

        public async Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            // No startup work is done. Yielding just makes the returned task complete
            // asynchronously.
            await Task.Yield();
        }
        
        public async Task OnShutdown(StartupEnvironment environment)
        {
            // Likewise no shutdown work is done.
            await Task.Yield();
        }
        #endregion

        /// <summary>
        /// The WPF views (DictionaryManagementModule.Views.cs): kept out of OnRegister so that the
        /// server, which cannot load WPF, never compiles a method naming them.
        /// </summary>
        partial void RegisterViews(IModuleRegistrationContext context);
    }
}
