/*
 * Starts the WPF application as a single instance, runs the bootstrapper to build the main window
 * and logger, and then hooks global exception handlers that write to that logger. A named mutex is
 * created before anything else. A second launch finds the mutex already created, shows a message
 * and shuts down without bootstrapping. On the first run of a network-deployed install, the
 * bundled icon path is also written into the matching per-user uninstall registry entry.
 */
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using System;
using System.Deployment.Application;
using System.IO;
using System.Threading;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop
{
    using System;
    using System.Windows;
    using Microsoft.Win32;
    using Telerik.Windows.Controls;
    using Core.Presentation;
    using System.Windows.Threading;
    using System.Net.NetworkInformation;
    using Telvevan.Core.Acl;
    using Telvevan.Core.Messaging;
    using Telvevan.FSConnect.Localization;


    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced while the application runs.
        /// </summary>
        private static Mutex _mutex = null;

        private log4net.ILog _log;
        // When actual application is started
        protected override void OnStartup(StartupEventArgs e)
        {

            bool createdNew;
            // Passing true for initiallyOwned with createdNew reports whether another process
            // already created a mutex with this name, in which case this process does not own it.
            _mutex = new System.Threading.Mutex(true, "FibroViewLiteDesktop", out createdNew);
            if (!createdNew)
            {
                //app is already running! Exiting the application 
                CustomMessageBox.Show("客户端程序已经启动", null, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Application.Current.Shutdown();
                // Returning here skips the bootstrapper, so the duplicate instance never builds a
                // window.
                return;
            }


            base.OnStartup(e);

            // Start bootstrapper
            var bootstrapper = new BootStrapper();
            MainWindow = (Window)bootstrapper.Run(e.Args);
            // _log is assigned only here, and the handlers and icon routine below depend on it, so
            // they must run after Run.
            _log = bootstrapper.Log;


            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;

            TrySetProgramIconOnce();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _log.Error(e.ExceptionObject);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _log.Error(e.Exception);
            // Setting Handled keeps the dispatcher exception from ending the application, so it is
            // only logged.
            e.Handled = true;
        }

        private void TrySetProgramIconOnce()
        {
            try
            {
                // IsNetworkDeployed is checked first because CurrentDeployment throws when the
                // application was not network deployed.
                if (ApplicationDeployment.IsNetworkDeployed
                    && ApplicationDeployment.CurrentDeployment.IsFirstRun)
                {
                    var path = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Resources",
                    "icon.ico"
                    );

                    if (File.Exists(path))
                    {
                        var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                        // Scans the current user's uninstall entries, opens each one writable, and
                        // stops at the first whose DisplayName matches. Any failure, such as a
                        // missing key, is caught and logged below.
                        foreach (var s in key.GetSubKeyNames())
                        {
                            var subkey = key.OpenSubKey(s, true);
                            if (subkey.GetValue("DisplayName")?.ToString() == "VelmeTec CONNECT 数据管理软件")
                            {
                                subkey.SetValue("DisplayIcon", path);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error occurs when try to set program icon on startup for first run.", ex);
            }
        }
    }
}
