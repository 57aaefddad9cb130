// Stand-in for Topshelf: the host configurator that HostFactory.Run hands to its callback. Settings that only concern a
// Windows service install (account, start mode, recovery, install callbacks) are kept but have no effect in the console.
using System;

namespace Topshelf.HostConfigurators
{
    public interface HostConfigurator
    {
        void SetDisplayName(string name);
        void SetServiceName(string name);
        void SetDescription(string description);
        void OnException(Action<Exception> callback);
    }

    internal sealed class ConsoleHostConfigurator : HostConfigurator
    {
        public ServiceSettings Settings { get; } = new ServiceSettings();
        public Action<Exception> ExceptionCallback { get; private set; }
        public ServiceBuilder Service { get; set; }
        public string Account { get; set; } = "LocalSystem";
        public bool StartAutomatically { get; set; }
        public ServiceRecoveryConfigurator Recovery { get; } = new ServiceRecoveryConfigurator();
        public Action<InstallHostSettings> BeforeInstall { get; set; }
        public Action<InstallHostSettings> AfterInstall { get; set; }

        public void SetDisplayName(string name) => Settings.DisplayName = name;

        public void SetServiceName(string name) => Settings.ServiceName = name;

        public void SetDescription(string description) => Settings.Description = description;

        public void OnException(Action<Exception> callback) => ExceptionCallback = callback;
    }

    /// <summary>
    /// The service's factory and start/stop actions, with the service type erased.
    /// </summary>
    internal abstract class ServiceBuilder
    {
        public abstract void Construct(HostSettings settings);
        public abstract void Start();
        public abstract void Stop();
    }
}

namespace Topshelf
{
    public class ServiceRecoveryConfigurator
    {
        public int RestartCount { get; private set; }
        public bool CrashOnly { get; private set; }
        public int ResetPeriodDays { get; private set; }

        public ServiceRecoveryConfigurator RestartService(int delayInMinutes)
        {
            RestartCount++;
            return this;
        }

        public ServiceRecoveryConfigurator OnCrashOnly()
        {
            CrashOnly = true;
            return this;
        }

        public ServiceRecoveryConfigurator SetResetPeriod(int days)
        {
            ResetPeriodDays = days;
            return this;
        }
    }
}
