/*
 * Runs WebApp as a Windows service through Topshelf. Main creates one WebApp with a logger
 * wrapping this class's log4net logger, and Topshelf starts it on the configured URL and stops it
 * when the service stops. Main then converts Topshelf's exit code into the process exit code.
 * Exceptions from the host run are logged, not rethrown.
 */
using Telvevan.Core.Logging;
using Microsoft.Owin.Hosting;
using System;
using System.Configuration;
using System.Threading.Tasks;
using Topshelf;

namespace Telvevan.FibroViewLite.WindowsService
{
    class Program
    {
        static log4net.ILog log = log4net.LogManager.GetLogger("VelmeTecConnectService");
        static void Main(string[] args)
        {
            try
            {
                log.Info("Service starting...");
                var exitCode = HostFactory.Run(x =>
                {
                    // The fallback URL's "+" host binds every host name on port 5000. The
                    // null-conditional keeps a missing AppSettings from throwing.
                    var url = ConfigurationManager.AppSettings?["Server.ServiceUrl"] ?? "http://+:5000/";
                    var app = new WebApp();
                    app.Logger = new ESLogger(Program.log);

                    x.Service<WebApp>(s =>
                    {
                        // Topshelf receives the single instance created above instead of
                        // constructing its own.
                        s.ConstructUsing(host => app);
                        s.WhenStarted(webApp => webApp.Start(url));
                        s.WhenStopped(webApp => webApp.Stop());
                    });

                    x.RunAsLocalSystem();
                    x.StartAutomatically();

                    x.SetDescription("VelmeTecConnect Api Service Host");
                    x.SetDisplayName("VelmeTecConnectService");
                    x.SetServiceName("VelmeTecConnectService");
                    x.OnException(e => { log.Error(e); });
                    x.EnableServiceRecovery(r =>
                    {
                        // Each call is one recovery action: restart after one minute, for each of
                        // the first three failures.
                        r.RestartService(1);
                        r.RestartService(1);
                        r.RestartService(1);

                        // Recovery applies only to abnormal exits, and the failure count resets
                        // after one day.
                        r.OnCrashOnly();
                        r.SetResetPeriod(1);
                    });
                    x.BeforeInstall(s =>
                    {
                        log.Info("Start install service");
                    });
                    x.AfterInstall(S =>
                    {
                        log.Info("Finish install service");
                    });
                });
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
                // Topshelf returns an enum; converting through its type code yields the underlying
                // int that Environment.ExitCode needs.
                Environment.ExitCode = (int)Convert.ChangeType(exitCode, exitCode.GetTypeCode());
                log.Info("Service exiting with code:" + exitCode.ToString());
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Logs the exception of a faulted task whose exception was never read or awaited.
            log.Error(e.Exception);
        }
    }
}
