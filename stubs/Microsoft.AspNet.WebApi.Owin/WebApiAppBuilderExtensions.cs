// Stand-in for System.Web.Http.Owin (package Microsoft.AspNet.WebApi.Owin): app.UseWebApi (namespace Owin, as in the package).
using System;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Owin;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }
            return builder.UseWebApi(new HttpServer(configuration));
        }

        /// <summary>
        /// A null builder ends in a NullReferenceException at builder.Properties, while the Web API
        /// package throws ArgumentNullException for it.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpServer httpServer)
        {
            if (httpServer == null)
            {
                throw new ArgumentNullException(nameof(httpServer));
            }
            if (builder.Properties.TryGetValue("host.OnAppDisposing", out var token) && token is CancellationToken onAppDisposing)
            {
                onAppDisposing.Register(httpServer.Dispose);
            }
            return builder.Use(typeof(HttpMessageHandlerAdapter), httpServer);
        }
    }
}
