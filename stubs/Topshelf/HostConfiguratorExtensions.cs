// Stand-in for Topshelf: the configurator extensions the server calls (Service<T>, RunAsLocalSystem, StartAutomatically,
// EnableServiceRecovery, BeforeInstall, AfterInstall).
using System;
using Topshelf.HostConfigurators;
using Topshelf.ServiceConfigurators;

namespace Topshelf
{
    public static class HostConfiguratorExtensions
    {
        public static HostConfigurator Service<T>(this HostConfigurator configurator, Action<ServiceConfigurator<T>> callback) where T : class
        {
            var service = new ServiceConfigurator<T>();
            callback(service);
            Host(configurator).Service = service.Build();
            return configurator;
        }

        public static HostConfigurator RunAsLocalSystem(this HostConfigurator configurator)
        {
            Host(configurator).Account = "LocalSystem";
            return configurator;
        }

        public static HostConfigurator StartAutomatically(this HostConfigurator configurator)
        {
            Host(configurator).StartAutomatically = true;
            return configurator;
        }

        public static HostConfigurator EnableServiceRecovery(this HostConfigurator configurator, Action<ServiceRecoveryConfigurator> configure)
        {
            configure(Host(configurator).Recovery);
            return configurator;
        }

        public static HostConfigurator BeforeInstall(this HostConfigurator configurator, Action<InstallHostSettings> callback)
        {
            Host(configurator).BeforeInstall = callback;
            return configurator;
        }

        public static HostConfigurator AfterInstall(this HostConfigurator configurator, Action<InstallHostSettings> callback)
        {
            Host(configurator).AfterInstall = callback;
            return configurator;
        }

        /// <summary>
        /// This stub accepts only its own ConsoleHostConfigurator and throws ArgumentException for
        /// any other HostConfigurator, whereas Topshelf's extensions work through the
        /// HostConfigurator interface.
        /// </summary>
        private static ConsoleHostConfigurator Host(HostConfigurator configurator)
        {
            return configurator as ConsoleHostConfigurator ?? throw new ArgumentException("Not a Topshelf host configurator.", nameof(configurator));
        }
    }
}
