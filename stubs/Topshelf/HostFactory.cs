// Stand-in for Topshelf: HostFactory.Run configures the service, then runs it in the console until Ctrl+C or SIGTERM
// (SIGINT/SIGTERM through Mono.Posix when running under Mono) and returns the exit code. The Windows service commands
// (install, uninstall, start, stop) are not available.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Topshelf.HostConfigurators;

namespace Topshelf
{
    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configureCallback)
        {
            if (configureCallback == null)
            {
                throw new ArgumentNullException(nameof(configureCallback));
            }
            var configurator = new ConsoleHostConfigurator();
            try
            {
                configureCallback(configurator);
                if (configurator.Service == null)
                {
                    throw new InvalidOperationException("No service was configured (x.Service<T>(...)).");
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Topshelf: the service configuration failed: " + e);
                return TopshelfExitCode.AbnormalExit;
            }

            // The first argument not starting with "-" is the command, lower-cased, and "run" when
            // there is none, so "-x INSTALL" gives "install". Options such as -servicename, which
            // Topshelf applies to the settings, are skipped in this stub.
            var command = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal))?.ToLowerInvariant() ?? "run";
            switch (command)
            {
                case "run":
                    return RunInConsole(configurator);
                case "help":
                    Console.WriteLine("Usage: " + AppDomain.CurrentDomain.FriendlyName + " [run]   (runs the service in the console until Ctrl+C or SIGTERM)");
                    return TopshelfExitCode.Ok;
                // These commands return NotRunningOnWindows even on Windows, where Topshelf would
                // install, uninstall, start or stop the Windows service.
                case "install":
                case "uninstall":
                case "start":
                case "stop":
                    Console.Error.WriteLine("Topshelf: '" + command + "' is not available here; run the program without a command to run the service in the console.");
                    return TopshelfExitCode.NotRunningOnWindows;
                default:
                    Console.Error.WriteLine("Topshelf: unknown command '" + command + "'.");
                    return TopshelfExitCode.AbnormalExit;
            }
        }

        private static TopshelfExitCode RunInConsole(ConsoleHostConfigurator configurator)
        {
            var settings = configurator.Settings;
            var name = settings.DisplayName ?? settings.ServiceName ?? AppDomain.CurrentDomain.FriendlyName;
            var stopRequested = new ManualResetEvent(false);
            UnhandledExceptionEventHandler unhandled = (s, e) =>
            {
                configurator.ExceptionCallback?.Invoke(e.ExceptionObject as Exception);
                stopRequested.Set();
            };
            ConsoleCancelEventHandler cancel = (s, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };
            AppDomain.CurrentDomain.UnhandledException += unhandled;
            var signals = WatchUnixSignals(stopRequested);
            if (signals == null)
            {
                Console.CancelKeyPress += cancel;
            }
            try
            {
                Console.WriteLine("Configuration result: service " + (settings.ServiceName ?? name) + " (" + name + ").");
                try
                {
                    configurator.Service.Construct(settings);
                    configurator.Service.Start();
                }
                catch (Exception e)
                {
                    configurator.ExceptionCallback?.Invoke(e);
                    Console.Error.WriteLine("Topshelf: the service failed to start: " + e);
                    return TopshelfExitCode.StartServiceFailed;
                }
                Console.WriteLine("The " + name + " service is now running, press Control+C to exit.");

                stopRequested.WaitOne();

                Console.WriteLine("Control+C or SIGTERM received, stopping the " + name + " service.");
                try
                {
                    configurator.Service.Stop();
                }
                catch (Exception e)
                {
                    configurator.ExceptionCallback?.Invoke(e);
                    Console.Error.WriteLine("Topshelf: the service failed to stop: " + e);
                    return TopshelfExitCode.StopServiceFailed;
                }
                Console.WriteLine("The " + name + " service has stopped.");
                return TopshelfExitCode.Ok;
            }
            finally
            {
                AppDomain.CurrentDomain.UnhandledException -= unhandled;
                Console.CancelKeyPress -= cancel;
                signals?.Dispose();
            }
        }

        /// <summary>
        /// Under Mono: a thread that waits for SIGINT or SIGTERM (Mono.Unix.UnixSignal, loaded by name so that the build
        /// needs no Mono assembly) and then sets stopRequested; disposing it ends the thread. Elsewhere: null, and Ctrl+C
        /// comes through Console.CancelKeyPress.
        /// </summary>
        private static IDisposable WatchUnixSignals(ManualResetEvent stopRequested)
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return null;
            }
            try
            {
                var posix = Assembly.Load("Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                var signalType = posix.GetType("Mono.Unix.UnixSignal", true);
                var signumType = posix.GetType("Mono.Unix.Native.Signum", true);
                var waitAny = signalType.GetMethod("WaitAny", new[] { signalType.MakeArrayType(), typeof(int) });
                var signals = Array.CreateInstance(signalType, 2);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGINT")), 0);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGTERM")), 1);
                var watcher = new SignalWatcher();
                var thread = new Thread(() =>
                {
                    try
                    {
                        while (!watcher.Disposed)
                        {
                            var index = (int)waitAny.Invoke(null, new object[] { signals, 500 });
                            if (index >= 0 && index < signals.Length)
                            {
                                stopRequested.Set();
                                return;
                            }
                        }
                    }
                    finally
                    {
                        foreach (IDisposable signal in signals)
                        {
                            signal.Dispose();
                        }
                    }
                }) { IsBackground = true, Name = "Topshelf signals" };
                thread.Start();
                return watcher;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Topshelf: SIGTERM cannot be caught (" + e.Message + "); only Ctrl+C stops the service.");
                return null;
            }
        }

        /// <summary>
        /// Tells the signal thread to end (it disposes the signals itself, after its last wait).
        /// </summary>
        private sealed class SignalWatcher : IDisposable
        {
            public volatile bool Disposed;

            public void Dispose()
            {
                Disposed = true;
            }
        }
    }
}
