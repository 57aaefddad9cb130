// Stand-in for Microsoft.Owin.StaticFiles (Katana): the static file, directory browser and default files middleware.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin.FileSystems;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.StaticFiles
{
    internal static class Helpers
    {
        public static bool IsGetOrHead(string method)
        {
            return string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) || string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
        }

        public static IFileSystem OrDefault(IFileSystem fileSystem)
        {
            return fileSystem ?? new PhysicalFileSystem(".");
        }
    }

    public class StaticFileMiddleware
    {
        private readonly AppFunc _next;
        private readonly StaticFileOptions _options;
        private readonly IFileSystem _fileSystem;

        public StaticFileMiddleware(AppFunc next, StaticFileOptions options)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _fileSystem = Helpers.OrDefault(options.FileSystem);
        }

        public async Task Invoke(IDictionary<string, object> environment)
        {
            var context = new OwinContext(environment);
            if (!Helpers.IsGetOrHead(context.Request.Method)
                || !context.Request.Path.StartsWithSegments(_options.RequestPath, out var subpath)
                || !_fileSystem.TryGetFileInfo(subpath.Value, out var file)
                || file.IsDirectory)
            {
                await _next(environment);
                return;
            }
            if (!(_options.ContentTypeProvider?.TryGetContentType(subpath.Value, out var contentType) ?? false))
            {
                if (!_options.ServeUnknownFileTypes)
                {
                    await _next(environment);
                    return;
                }
                contentType = _options.DefaultContentType;
            }

            var lastModified = new DateTimeOffset(file.LastModified.ToUniversalTime());
            lastModified = lastModified.AddTicks(-(lastModified.Ticks % TimeSpan.TicksPerSecond));
            var etag = "\"" + (lastModified.UtcTicks ^ file.Length).ToString("x", CultureInfo.InvariantCulture) + "\"";
            var response = context.Response;
            response.ContentType = contentType;
            response.Headers["Last-Modified"] = lastModified.ToString("r", CultureInfo.InvariantCulture);
            response.ETag = etag;

            var ifNoneMatch = context.Request.Headers.GetCommaSeparatedValues("If-None-Match");
            var ifModifiedSince = context.Request.Headers["If-Modified-Since"];
            var notModified = ifNoneMatch != null
                ? ifNoneMatch.Any(t => t == "*" || t == etag)
                : ifModifiedSince != null
                  && DateTimeOffset.TryParse(ifModifiedSince, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var since)
                  && lastModified <= since;
            if (notModified)
            {
                response.StatusCode = 304;
                return;
            }

            // This stub always sends the whole file, while Katana also answers Range requests with
            // partial content and checks If-Match and If-Unmodified-Since.
            response.ContentLength = file.Length;
            if (string.Equals(context.Request.Method, "HEAD", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            using (var stream = file.CreateReadStream())
            {
                await stream.CopyToAsync(response.Body, 64 * 1024, context.Request.CallCancelled);
            }
        }
    }

    public class DirectoryBrowserMiddleware
    {
        private readonly AppFunc _next;
        private readonly DirectoryBrowserOptions _options;
        private readonly IFileSystem _fileSystem;

        public DirectoryBrowserMiddleware(AppFunc next, DirectoryBrowserOptions options)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            if (options.Formatter == null)
            {
                throw new ArgumentException("The directory formatter is missing.", nameof(options));
            }
            _fileSystem = Helpers.OrDefault(options.FileSystem);
        }

        public Task Invoke(IDictionary<string, object> environment)
        {
            var context = new OwinContext(environment);
            var path = context.Request.Path;
            if (!Helpers.IsGetOrHead(context.Request.Method)
                || !path.StartsWithSegments(_options.RequestPath, out var subpath)
                || !_fileSystem.TryGetDirectoryContents(subpath.Value, out var contents))
            {
                return _next(environment);
            }
            if (!(path.Value ?? string.Empty).EndsWith("/", StringComparison.Ordinal))
            {
                context.Response.StatusCode = 301;
                context.Response.Headers["Location"] = (context.Request.PathBase + path).ToUriComponent() + "/" + context.Request.QueryString.ToUriComponent();
                return Task.FromResult(0);
            }
            return _options.Formatter.GenerateContentAsync(context, contents);
        }
    }

    public class DefaultFilesMiddleware
    {
        private readonly AppFunc _next;
        private readonly DefaultFilesOptions _options;
        private readonly IFileSystem _fileSystem;

        public DefaultFilesMiddleware(AppFunc next, DefaultFilesOptions options)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _fileSystem = Helpers.OrDefault(options.FileSystem);
        }

        public Task Invoke(IDictionary<string, object> environment)
        {
            var context = new OwinContext(environment);
            var path = context.Request.Path;
            if (Helpers.IsGetOrHead(context.Request.Method)
                && path.StartsWithSegments(_options.RequestPath, out var subpath)
                && (path.Value ?? string.Empty).EndsWith("/", StringComparison.Ordinal)
                && _fileSystem.TryGetDirectoryContents(subpath.Value, out var contents))
            {
                var names = new HashSet<string>(contents.Where(c => !c.IsDirectory).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
                var defaultFile = _options.DefaultFileNames?.FirstOrDefault(names.Contains);
                if (defaultFile != null)
                {
                    context.Request.Path = new PathString(path.Value + defaultFile);
                }
            }
            return _next(environment);
        }
    }
}
