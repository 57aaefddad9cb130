/*
 * Keeps the registry of loaded modules, module assemblies and API registrations, and drives each
 * module's life cycle. Modules come in through Load(IModule), or from an assembly in the
 * workspace's module folder whose concrete IModule types are created; LoadInstalled does this for
 * every entry in module.json. Registering a module runs its OnRegister with a
 * ModuleRegistrationContext that calls back here. Startup and Shutdown then walk the loaded
 * modules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Telvevan.Core.Presentation;
using Newtonsoft.Json;

namespace Telvevan.Core.Modularity
{
    public class ModuleManager : IModuleManager
    {
        /// <summary>
        /// Assemblies keyed by file name such as "Orders.dll"; Load(string) adds entries under a
        /// lock, and the resolve handler adds entries as well.
        /// </summary>
        private readonly IDictionary<string, Assembly> _loadAssemblyDic = new Dictionary<string, Assembly>();
        private readonly IDictionary<string, ApiRegistration> _apiDic = new Dictionary<string, ApiRegistration>();
        private readonly IDictionary<string, IModule> _repo = new Dictionary<string, IModule>();
        private ILogger _logger;
        private IServiceRegister _register;
        private IWorkspace _workspace;
        private Task _loadTask;

        public StartupEnvironment StartupEnvironment { get; private set; }

        public IEnumerable<IModule> Modules { get { return _repo.Values; } }

        public ModuleManager(IServiceRegister register, StartupEnvironment environment, ILogger logger, IWorkspace workspace)
        {
            this.StartupEnvironment = environment;
            _register = register ?? throw new ArgumentNullException("register");
            _logger = logger ?? throw new ArgumentNullException("logger");
            _workspace = workspace ?? throw new ArgumentNullException("workspace");
            
            // Hooks a domain-wide handler so that dependencies of module assemblies can be found
            // in the module folder.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        public IServiceRegister GetServiceRegister()
        {
            return _register;
        }

        public void Load(IModule module)
        {
            try
            {
                // Only the first module with a given ID is kept; RegisterModule logs its own
                // errors, so a module whose OnRegister throws is still stored.
                if (!_repo.ContainsKey(module.ID))
                {
                    RegisterModule(module);
                    _repo.Add(module.ID, module);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Error occurred loading module: [{module.ID}.{module.Version}]", e);
            }
        }

        private void RegisterModule(IModule module)
        {
            try
            {
                var context = new ModuleRegistrationContext(module, this);
                module.OnRegister(context);
            }
            catch (Exception e)
            {
                _logger.Error($"Error occurred registering module: [{module.ID}.{module.Version}]", e);
            }
        }

        public void RegisterView(IModule module,string name, Type type)
        {
            try
            {
                module = module ?? throw new ArgumentNullException("module");
                name = name ?? throw new ArgumentNullException("name");
                type = type ?? throw new ArgumentNullException("type");

                // The view is registered as an IView named by module ID plus view name with no
                // separator, e.g. "Orders" and "Grid" give "OrdersGrid"; errors are logged, not
                // thrown.
                _register.RegisterNamed(module.ID + name, type, typeof(IView));
            }
            catch (Exception e)
            {

                this._logger.Error($"Error occurred registering module view: [{ module?.ID}.{module?.Version}][{name}][{type?.FullName}]", e);
            }
            
        }
        public void Startup(IServiceContainer container)
        {
            try
            {
                var tasks = new List<Task>();
                // Calls OnStartup for each loaded module with the shared container and this
                // manager's environment; an exception thrown by a call is logged and rethrown,
                // skipping the rest.
                foreach (var module in Modules)
                {
                    tasks.Add(module.OnStartup(container, this.StartupEnvironment));
                    _logger.Info($"Module[{module.ID}.{module.Version}] is starting up.");
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error occurred durinf startup", e);
                throw;
            }
        }

        public async Task Shutdown()
        {
            var id = string.Empty;
            try
            {
                // Shuts modules down one at a time, awaiting each before the next; id lets the log
                // name the module that failed.
                foreach (var module in Modules)
                {
                    id = module.ID;
                    await module.OnShutdown(this.StartupEnvironment);
                    _logger.Info($"Module[{module.ID}.{module.Version}] is shutting down.");
                }
                return;
            }
            catch (Exception e)
            {
                _logger.Error("Error shutting down module:" + id, e);
                throw;
            }
        }

        public void Load(string assembly,bool checkModule = false)
        {
            if (string.IsNullOrEmpty(assembly))
            {
                throw new ArgumentNullException(nameof(assembly));

            }
            try
            {
                // The key is the file name alone, so "sub/Orders.dll" and "Orders.dll" count as
                // one assembly.
                var assname = Path.GetFileName(assembly);
                if (_loadAssemblyDic.ContainsKey(assname))
                    return;

                // Compares the file name without its extension against the simple names of the
                // assemblies already in the domain.
                var loadedAss = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Path.GetFileNameWithoutExtension(assname));
                // The check repeats inside the lock because another thread may have added the same
                // name after the first check.
                lock (_loadAssemblyDic)
                {
                    if (_loadAssemblyDic.ContainsKey(assname))
                        return;

                    // An assembly whose simple name is already in the domain is reused; otherwise
                    // the path is combined with the module folder and loaded from there.
                    if (loadedAss == null)
                        loadedAss = Assembly.LoadFile(Path.GetFullPath(Path.Combine(_workspace.GetFolder("module").FullName, assembly)));
                    _loadAssemblyDic.Add(assname, loadedAss);
                }
                // With checkModule set, each concrete type implementing IModule, other than
                // IModule itself, is created through its parameterless constructor and passed to
                // Load(IModule).
                if (!checkModule)
                {
                    return;
                }

                var moduletype = typeof(IModule);
                foreach (var t in loadedAss.DefinedTypes)
                {
                    if (moduletype.IsAssignableFrom(t) && moduletype != t && !t.IsAbstract)
                    {
                        var module = Activator.CreateInstance(t) as IModule;
                        if (module != null)
                        {
                            this.Load(module);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                // Load and constructor failures are logged and rethrown as ModuleLoadException
                // naming the path; errors inside OnRegister never reach here, because
                // Load(IModule) logs them.
                throw new ModuleLoadException("Error occured during the load of " + assembly, e);
            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Requests whose name contains ".resources" are declined at once, without a folder
            // search.
            if (args.Name.Contains(".resources"))
                return null;
            var loadedAss = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
            if (loadedAss != null)
                return loadedAss;
            //it has was loded once
            if (_loadAssemblyDic.ContainsKey(args.Name))
                return _loadAssemblyDic[args.Name];
            string name = args.Name.Split(',')[0] + ".dll".ToLower();
           
            var file = _workspace.GetFolder("module").GetFiles(name,SearchOption.AllDirectories).FirstOrDefault();
            if (file == null)
            {
               
                return null;
            }
            // A failed load is logged and null is returned, so the runtime reports the assembly as
            // not found.
            try
            {
                var ass = Assembly.LoadFile(file.FullName);
                _loadAssemblyDic.Add(name, ass);
                return ass;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return null;
            }
        }
        public void RegisterApi(ApiRegistration serviceRegistration)
        {
            serviceRegistration = serviceRegistration ?? throw new ArgumentNullException("serviceRegistration");
            // Ids are unique: registering one that is already present throws
            // ServiceAlreadyRegisteredException and keeps the first registration.
            if (!_apiDic.ContainsKey(serviceRegistration.Id))
            {
                _apiDic.Add(serviceRegistration.Id, serviceRegistration);
            }
            else
            {
                throw new ServiceAlreadyRegisteredException(serviceRegistration);
            }
        }

        public void RegisterApi(string apiid, Assembly assembly)
        {
            RegisterApi(new ApiRegistration { Id = apiid, Assembly = assembly });
        }

        public void AddApiRoute(string apiid, string routename, string routetemplate, object defaults)
        {
            Route route = new Route { Name = routename, RouteTemplate = routetemplate, Defaults = defaults };
            ApiRegistration reg;
            // A route for an unregistered id is discarded without error, so RegisterApi must come
            // first for that id.
            if(_apiDic.TryGetValue(apiid, out reg))
            {
                reg.AddRoute(route);
            }
        }

        public IEnumerable<ApiRegistration> GetApiRegistration()
        {
            return this._apiDic.Values;
        }

        public async Task LoadInstalled()
        {
            // The first call starts the load and keeps its task; later calls await that same task,
            // so a failure is rethrown to each caller.
            if (_loadTask == null)
            {
                _loadTask = LoadInstalledInternal();
            }
            await _loadTask;
        }

        private async Task LoadInstalledInternal()
        {
           
            foreach (var module in await GetInstalled())
            {
                Load(module.Location ,true);
            }
        }

        async Task<IEnumerable<ModuleInfo>> GetInstalled()
        {
            // A missing module folder, or no module.json at its top level, means nothing is
            // installed.
            var file = _workspace.GetFolder("module")?.GetFiles("module.json").FirstOrDefault();
            if (file == null)
            {
                return Enumerable.Empty<ModuleInfo>();
            }
            return JsonConvert.DeserializeObject<IEnumerable<ModuleInfo>>(File.ReadAllText(file.FullName));

        }
        
    }
}
