// Stand-in for Microsoft.AspNet.SignalR.Core: the dependency resolver that supplies hubs, the configuration, the connection
// manager and the JSON serializer, and GlobalHost, which holds the default one.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR.Configuration;
using Microsoft.AspNet.SignalR.Infrastructure;
using Newtonsoft.Json;

namespace Microsoft.AspNet.SignalR
{
    public interface IDependencyResolver : IDisposable
    {
        object GetService(Type serviceType);
        IEnumerable<object> GetServices(Type serviceType);
        void Register(Type serviceType, Func<object> activator);
        void Register(Type serviceType, IEnumerable<Func<object>> activators);
    }

    public class DefaultDependencyResolver : IDependencyResolver
    {
        private static readonly Lazy<DefaultConfigurationManager> SharedConfiguration = new Lazy<DefaultConfigurationManager>(() => new DefaultConfigurationManager());
        private readonly Dictionary<Type, IList<Func<object>>> _resolvers = new Dictionary<Type, IList<Func<object>>>();

        /// <summary>
        /// Registers only the configuration, the connection manager and the JSON serializer.
        /// SignalR's resolver also registers its message bus, hub manager, transports and the other
        /// services its pipeline needs.
        /// </summary>
        public DefaultDependencyResolver()
        {
            // One configuration for the process, like the one HubServer: timeouts set through GlobalHost.Configuration
            // also hold for a HubConfiguration whose resolver derives from this class.
            Register(typeof(IConfigurationManager), () => SharedConfiguration.Value);
            // Every resolver here gets the same process-wide connection manager. SignalR's
            // resolver instead creates its own connection manager, bound to that resolver.
            Register(typeof(IConnectionManager), () => ConnectionManager.Instance);
            var serializer = new Lazy<JsonSerializer>(() => JsonSerializer.Create(new JsonSerializerSettings { MaxDepth = 20 }));
            Register(typeof(JsonSerializer), () => serializer.Value);
        }

        public virtual object GetService(Type serviceType)
        {
            lock (_resolvers)
            {
                return _resolvers.TryGetValue(serviceType, out var activators) && activators.Count > 0 ? activators[activators.Count - 1]() : null;
            }
        }

        public virtual IEnumerable<object> GetServices(Type serviceType)
        {
            lock (_resolvers)
            {
                return _resolvers.TryGetValue(serviceType, out var activators) ? activators.Select(a => a()).ToList() : null;
            }
        }

        public virtual void Register(Type serviceType, Func<object> activator)
        {
            lock (_resolvers)
            {
                _resolvers[serviceType] = new List<Func<object>> { activator };
            }
        }

        public virtual void Register(Type serviceType, IEnumerable<Func<object>> activators)
        {
            lock (_resolvers)
            {
                _resolvers[serviceType] = activators.ToList();
            }
        }

        /// <summary>
        /// This stub disposes nothing. SignalR's resolver disposes the disposable services it
        /// created.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public static class DependencyResolverExtensions
    {
        public static T Resolve<T>(this IDependencyResolver resolver)
        {
            return (T)resolver.GetService(typeof(T));
        }

        public static object Resolve(this IDependencyResolver resolver, Type type)
        {
            return resolver.GetService(type);
        }

        public static IEnumerable<T> ResolveAll<T>(this IDependencyResolver resolver)
        {
            return resolver.GetServices(typeof(T))?.Cast<T>() ?? Enumerable.Empty<T>();
        }
    }

    public static class GlobalHost
    {
        private static readonly Lazy<IDependencyResolver> DefaultResolver = new Lazy<IDependencyResolver>(() => new DefaultDependencyResolver());
        private static IDependencyResolver _resolver;

        public static IDependencyResolver DependencyResolver
        {
            get => _resolver ?? DefaultResolver.Value;
            set => _resolver = value;
        }

        public static IConfigurationManager Configuration => DependencyResolver.Resolve<IConfigurationManager>();

        public static IConnectionManager ConnectionManager => DependencyResolver.Resolve<IConnectionManager>() ?? Infrastructure.ConnectionManager.Instance;
    }
}
