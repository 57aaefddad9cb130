// Stand-in for Topshelf: ServiceConfigurator<T>, how the hosted service is built, started and stopped.
using System;
using Topshelf.HostConfigurators;

namespace Topshelf.ServiceConfigurators
{
    /// <summary>
    /// A class taking Action&lt;T&gt; callbacks in this stub; in Topshelf
    /// ServiceConfigurator&lt;T&gt; is an interface, and the Action&lt;T&gt; forms of WhenStarted
    /// and WhenStopped are extension methods on it.
    /// </summary>
    public class ServiceConfigurator<T> where T : class
    {
        internal Func<HostSettings, T> Factory { get; private set; }
        internal Action<T> Started { get; private set; }
        internal Action<T> Stopped { get; private set; }

        public ServiceConfigurator<T> ConstructUsing(Func<HostSettings, T> factory)
        {
            Factory = factory ?? throw new ArgumentNullException(nameof(factory));
            return this;
        }

        public ServiceConfigurator<T> ConstructUsing(Func<T> factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
            return ConstructUsing(settings => factory());
        }

        public ServiceConfigurator<T> WhenStarted(Action<T> start)
        {
            Started = start ?? throw new ArgumentNullException(nameof(start));
            return this;
        }

        public ServiceConfigurator<T> WhenStopped(Action<T> stop)
        {
            Stopped = stop ?? throw new ArgumentNullException(nameof(stop));
            return this;
        }

        internal ServiceBuilder Build()
        {
            return new Builder(this);
        }

        private sealed class Builder : ServiceBuilder
        {
            private readonly ServiceConfigurator<T> _configurator;
            private T _service;

            public Builder(ServiceConfigurator<T> configurator)
            {
                _configurator = configurator;
            }

            public override void Construct(HostSettings settings)
            {
                _service = _configurator.Factory != null
                    ? _configurator.Factory(settings)
                    : Activator.CreateInstance<T>();
            }

            public override void Start()
            {
                if (_configurator.Started == null)
                {
                    throw new InvalidOperationException("The service has no WhenStarted action.");
                }
                _configurator.Started(_service);
            }

            public override void Stop()
            {
                _configurator.Stopped?.Invoke(_service);
            }
        }
    }
}
