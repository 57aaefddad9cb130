/*
 * Tells ASP.NET Web API which assemblies to scan for controllers: each assembly from the module
 * manager's API registrations, plus the assembly containing this resolver, rebuilt on every call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http.Dispatcher;

namespace Telvevan.FibroViewLite
{
    public class AssembliesModuleResolver: IAssembliesResolver
    {
        Core.Modularity.IModuleManager _moduleManager;
        public AssembliesModuleResolver(Core.Modularity.IModuleManager moduleManager)
        {
            _moduleManager = moduleManager;
        }

        public ICollection<Assembly> GetAssemblies()
        {
            var assemblies = _moduleManager.GetApiRegistration().Select(api => api.Assembly).ToList();
            // Appended after the registered modules, so the host's own controllers are found too.
            assemblies.Add(Assembly.GetExecutingAssembly());
            return assemblies;
        }
    }
}
