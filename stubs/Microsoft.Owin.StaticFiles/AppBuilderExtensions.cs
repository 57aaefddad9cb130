// Stand-in for Microsoft.Owin.StaticFiles (Katana): UseStaticFiles, UseDirectoryBrowser, UseDefaultFiles and UseFileServer (namespace Owin, as in Katana).
using System;
using Microsoft.Owin;
using Microsoft.Owin.StaticFiles;

namespace Owin
{
    public static class StaticFileExtensions
    {
        public static IAppBuilder UseStaticFiles(this IAppBuilder builder)
        {
            return builder.UseStaticFiles(new StaticFileOptions());
        }

        public static IAppBuilder UseStaticFiles(this IAppBuilder builder, string requestPath)
        {
            return builder.UseStaticFiles(new StaticFileOptions { RequestPath = new PathString(requestPath) });
        }

        public static IAppBuilder UseStaticFiles(this IAppBuilder builder, StaticFileOptions options)
        {
            // A null builder ends in a NullReferenceException at Use here, as it does in the other
            // extensions of this file; Katana checks the builder first and throws
            // ArgumentNullException.
            return builder.Use(typeof(StaticFileMiddleware), options ?? throw new ArgumentNullException(nameof(options)));
        }
    }

    public static class DirectoryBrowserExtensions
    {
        public static IAppBuilder UseDirectoryBrowser(this IAppBuilder builder, string requestPath)
        {
            return builder.UseDirectoryBrowser(new DirectoryBrowserOptions { RequestPath = new PathString(requestPath) });
        }

        public static IAppBuilder UseDirectoryBrowser(this IAppBuilder builder, DirectoryBrowserOptions options)
        {
            return builder.Use(typeof(DirectoryBrowserMiddleware), options ?? throw new ArgumentNullException(nameof(options)));
        }
    }

    public static class DefaultFilesExtensions
    {
        public static IAppBuilder UseDefaultFiles(this IAppBuilder builder, DefaultFilesOptions options)
        {
            return builder.Use(typeof(DefaultFilesMiddleware), options ?? throw new ArgumentNullException(nameof(options)));
        }
    }

    public static class FileServerExtensions
    {
        public static IAppBuilder UseFileServer(this IAppBuilder builder, bool enableDirectoryBrowsing)
        {
            return builder.UseFileServer(new FileServerOptions { EnableDirectoryBrowsing = enableDirectoryBrowsing });
        }

        public static IAppBuilder UseFileServer(this IAppBuilder builder, string requestPath)
        {
            return builder.UseFileServer(new FileServerOptions { RequestPath = new PathString(requestPath) });
        }

        public static IAppBuilder UseFileServer(this IAppBuilder builder, FileServerOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            if (options.EnableDefaultFiles)
            {
                builder.UseDefaultFiles(options.DefaultFilesOptions);
            }
            if (options.EnableDirectoryBrowsing)
            {
                builder.UseDirectoryBrowser(options.DirectoryBrowserOptions);
            }
            return builder.UseStaticFiles(options.StaticFileOptions);
        }
    }
}
