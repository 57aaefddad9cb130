// Stand-in for Microsoft.Owin.Hosting (Katana): WebApp.Start builds the application and serves it until the returned object is disposed.
using System;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            return Start(new StartOptions(url), startup);
        }

        public static IDisposable Start(StartOptions options, Action<IAppBuilder> startup)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            if (startup == null)
            {
                throw new ArgumentNullException(nameof(startup));
            }
            var server = new HttpListenerServer(options);
            try
            {
                server.Start(startup);
            }
            catch
            {
                server.Dispose();
                throw;
            }
            return server;
        }
    }
}
