using Microsoft.Owin;
using Owin;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Extensions
{
    /// <summary>
    /// Extension methods to add Token middleware.
    /// </summary>
    public static class TokenMiddlewareAppBuilderExtensions
    {
        /// <summary>
        /// Adds a middleware to the specified <see cref="IAppBuilder"/> that rejects requests without a valid token.
        /// </summary>
        /// <param name="app">The <see cref="IAppBuilder"/>.</param>
        /// <param name="configuration">The configuration holding the accepted tokens.</param>
        public static void UseToken(this IAppBuilder app, IConfiguration configuration)
        {
            // Requests with neither an Authorization header nor a "token" query value get 401
            // before the configuration is read.
            app.Use(async (context, next) =>
            {
                var tokenInHeader = context.Request.Headers["Authorization"];
                var tokenInUrl = context.Request.Query["token"];
                if (string.IsNullOrEmpty(tokenInHeader) && string.IsNullOrEmpty(tokenInUrl))
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                // The whole header value is compared, so a prefixed value such as "Bearer x" will
                // not match a bare token.
                if (!configuration.ValidateToken(tokenInHeader, tokenInUrl))
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                await next();
            });
        }
        /// <summary>
        /// Adds a middleware to the specified <see cref="IAppBuilder"/> that appends the default token to requests on the given paths.
        /// </summary>
        /// <param name="app">The <see cref="IAppBuilder"/>.</param>
        /// <param name="paths">The path prefixes that receive the default token.</param>
        /// <param name="configuration">The configuration holding the default token.</param>
        public static void AddToken(this IAppBuilder app, string[] paths, IConfiguration configuration)
        {
            // Must be registered before UseToken, so requests on these paths already carry the
            // default token when they are checked.
            app.Use(async (context, next) =>
            {
                foreach (var path in paths)
                {
                    var pathString = new PathString(path);
                    // Matches whole segments: "/api" matches "/api/x" but not "/apix". Only the
                    // first matching prefix adds the header.
                    if (context.Request.Path.StartsWithSegments(pathString))
                    {
                        var defaultToken = configuration?.GetStringValue("DefaultAPIToken");
                        context.Request.Headers.Append("Authorization", defaultToken);
                        break;
                    }
                }
                await next();
            });
        }

        /// <summary>
        /// The default token is accepted from either the header or the query string.
        /// </summary>
        private static bool ValidateToken(this IConfiguration configuration, string tokenByHeader, string tokenByUrl)
        {
            var tokenInSetting = configuration.GetStringValue("DefaultAPIToken");
            if (tokenByHeader == tokenInSetting || tokenByUrl == tokenInSetting)
                return true;
            // Neu ton tai token, nhung khong trung voi default token
            var token = configuration?.GetStringValue("APIToken");
            // The second token is only considered when it is configured and non-empty.
            if (!string.IsNullOrEmpty(token))
            {
                return string.Equals(tokenByHeader, token) || string.Equals(tokenByUrl, token);
            }
            return false;
        }
    }
}
