// Stand-in for Microsoft.Owin (Katana): the Use/Use<T>/Run/Map/Build extensions on IAppBuilder (namespace Owin, as in Katana).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Owin
{
    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args)
        {
            return app.Use(typeof(T), args);
        }

        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            return app.Use(new Func<AppFunc, AppFunc>(next => env => handler(new OwinContext(env), () => next(env))));
        }

        public static void Run(this IAppBuilder app, Func<IOwinContext, Task> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            app.Use(new Func<AppFunc, AppFunc>(next => env => handler(new OwinContext(env))));
        }
    }

    public static class MapExtensions
    {
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            return app.Map(new PathString(pathMatch), configuration);
        }

        public static IAppBuilder Map(this IAppBuilder app, PathString pathMatch, Action<IAppBuilder> configuration)
        {
            if (pathMatch.HasValue && pathMatch.Value.EndsWith("/", StringComparison.Ordinal))
            {
                throw new ArgumentException("The path must not end with a '/'", nameof(pathMatch));
            }
            // A null app or configuration ends in a NullReferenceException below, while Katana
            // checks both first and throws ArgumentNullException.
            var branchBuilder = app.New();
            configuration(branchBuilder);
            var branch = (AppFunc)branchBuilder.Build(typeof(AppFunc));
            return app.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                var context = new OwinContext(env);
                if (context.Request.Path.StartsWithSegments(pathMatch, out var remaining))
                {
                    var pathBase = context.Request.PathBase;
                    var path = context.Request.Path;
                    context.Request.PathBase = pathBase + pathMatch;
                    context.Request.Path = remaining;
                    try
                    {
                        await branch(env);
                    }
                    finally
                    {
                        context.Request.PathBase = pathBase;
                        context.Request.Path = path;
                    }
                }
                else
                {
                    await next(env);
                }
            }));
        }
    }

    public static class AppBuilderExtensions
    {
        public static TApp Build<TApp>(this IAppBuilder builder)
        {
            return (TApp)builder.Build(typeof(TApp));
        }
    }
}
