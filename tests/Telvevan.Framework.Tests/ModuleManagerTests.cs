/*
 * Exercises ModuleManager with TestModule, which registers TestModuleInfoService as
 * IModuleInfoService and records its own ModuleInfo at startup. On the server side that service is
 * a singleton and the module also adds an API and its routes; on the client side the service is a
 * plain registration. The first test copies this test assembly into the workspace's module folder
 * next to a module.json naming it, so LoadInstalled finds the module on disk. Loading writes
 * registrations into the Autofac builder, so the container can only be built afterwards, and
 * Startup needs that built container. The second test loads the module twice directly, as a WPF
 * client.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Telvevan.Core;
using Telvevan.Core.Logging;
using Telvevan.Core.Modularity;
using Xunit;

namespace Telvevan.Framework.Tests
{
    /// <summary>
    /// The one module of this assembly, loaded from a copy of it listed in module.json.
    /// </summary>
    public class TestModule : IModule
    {
        public string ID => "Framework.TestModule";
        public int Version => 1;
        public string Description => "test module";
        public ModuleType Type => ModuleType.ServerSide;

        public void OnRegister(IModuleRegistrationContext context)
        {
            // The two side checks are separate ifs, so each side registers only its own block.
            if (context.ServerSide())
            {
                // The last route names an API that is never registered, and the first test expects
                // only TestApi with its single test/ping route to come out.
                context.RegisterSingleton<TestModuleInfoService>(typeof(IModuleInfoService))
                    .RegisterApi("TestApi", GetType().Assembly)
                    .AddApiRoute("TestApi", "test_ping", "test/ping", new { controller = "Test", action = "Ping" })
                    .AddApiRoute("NoSuchApi", "lost", "lost", null);
            }
            if (context.ClientSide())
            {
                context.Register<TestModuleInfoService>(typeof(IModuleInfoService));
            }
        }

        public Task OnStartup(IServiceContainer container, StartupEnvironment environment)
        {
            // This resolves the service only after the container is built. Because the server
            // registration is a singleton, the info added here is the one GetAll returns at 236.
            return container.Resolve<IModuleInfoService>().Add(new ModuleInfo { Id = ID, Version = Version });
        }

        public Task OnShutdown(StartupEnvironment environment) => Task.CompletedTask;
    }

    public class TestModuleInfoService : IModuleInfoService
    {
        /// <summary>
        /// The list belongs to one instance, so entries survive between resolves only under a
        /// singleton registration.
        /// </summary>
        private readonly List<ModuleInfo> _infos = new List<ModuleInfo>();
        /// <summary>
        /// Returns a copy, so callers enumerating it do not see later Add or Delete calls.
        /// </summary>
        public Task<IEnumerable<ModuleInfo>> GetAll() => Task.FromResult<IEnumerable<ModuleInfo>>(_infos.ToList());
        public Task<ModuleInfo> GetById(string id) => Task.FromResult(_infos.FirstOrDefault(i => i.Id == id));
        public Task<ModuleInfo> Add(ModuleInfo moduleInfo) { _infos.Add(moduleInfo); return Task.FromResult(moduleInfo); }
        public Task<ModuleInfo> Update(ModuleInfo moduleInfo) => Task.FromResult(moduleInfo);
        public Task<ModuleInfo> Delete(ModuleInfo moduleInfo) { _infos.Remove(moduleInfo); return Task.FromResult(moduleInfo); }
        public Task<IEnumerable<ModuleInfo>> GetInstalled() => GetAll();
    }

    public class ModuleManagerTests
    {
        [Fact]
        public async Task InstalledModuleLoadsRegistersItsServicesAndApiAndStarts()
        {
            using (var workspace = new TestWorkspace())
            {
                var moduleFolder = workspace.GetFolder("module");
                var assembly = typeof(TestModule).Assembly.Location;
                // module.json gives Location as a bare file name, so the assembly must sit in the
                // module folder itself.
                File.Copy(assembly, Path.Combine(moduleFolder.FullName, Path.GetFileName(assembly)));
                File.WriteAllText(Path.Combine(moduleFolder.FullName, "module.json"),
                    "[{\"Id\":\"Framework.TestModule\",\"Version\":1,\"Type\":1,\"Location\":\"" + Path.GetFileName(assembly) + "\"}]");

                var builder = new ContainerBuilder();
                var manager = new ModuleManager(new AutofacServiceRegister(builder), StartupEnvironment.ServerSide, new ESLogger("tests"), workspace);
                await manager.LoadInstalled();
                var container = builder.Build();
                manager.Startup(new AutofacServiceContainer(container));

                Assert.Equal(new[] { "Framework.TestModule" }, manager.Modules.Select(m => m.ID));
                Assert.IsType<TestModule>(manager.Modules.Single());
                var infos = container.Resolve<IModuleInfoService>();
                // Two resolves giving the same instance confirm the singleton registration on the
                // server side; 256 expects the opposite on the client.
                Assert.Same(infos, container.Resolve<IModuleInfoService>());
                Assert.Equal("Framework.TestModule", (await infos.GetAll()).Single().Id);
                var api = manager.GetApiRegistration().Single();
                Assert.Equal("TestApi", api.Id);
                Assert.Equal("test/ping", api.Routes.Single().RouteTemplate);
            }
        }

        [Fact]
        public void ModuleLoadsOnceAndRegistersOnlyForItsSide()
        {
            using (var workspace = new TestWorkspace())
            {
                var builder = new ContainerBuilder();
                var manager = new ModuleManager(new AutofacServiceRegister(builder), StartupEnvironment.WPFClient, new ESLogger("tests"), workspace);
                manager.Load(new TestModule());
                // The second Load of the same module ID is expected to be ignored, leaving one
                // module.
                manager.Load(new TestModule());
                var container = builder.Build();

                Assert.Single(manager.Modules);
                // The client branch registers no API, so no API registration is expected.
                Assert.Empty(manager.GetApiRegistration());
                Assert.NotSame(container.Resolve<IModuleInfoService>(), container.Resolve<IModuleInfoService>());
            }
        }
    }
}
