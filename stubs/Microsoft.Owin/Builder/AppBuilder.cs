// Stand-in for Microsoft.Owin (Katana): AppBuilder, which chains the added middleware into one OWIN application function.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Builder
{
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Tuple<object, object[]>> _middleware = new List<Tuple<object, object[]>>();

        public AppBuilder()
            : this(new Dictionary<string, object>(StringComparer.Ordinal))
        {
        }

        private AppBuilder(IDictionary<string, object> properties)
        {
            Properties = properties;
        }

        public IDictionary<string, object> Properties { get; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            _middleware.Add(Tuple.Create(middleware ?? throw new ArgumentNullException(nameof(middleware)), args ?? new object[0]));
            return this;
        }

        /// <summary>
        /// A branch: shares the properties, has its own middleware list (used by Map).
        /// </summary>
        public IAppBuilder New()
        {
            return new AppBuilder(Properties);
        }

        public object Build(Type returnType)
        {
            // Any return type other than the application function, object or Delegate throws here.
            // Katana's builder can also convert the built pipeline through signature conversions
            // registered with it.
            if (returnType != typeof(AppFunc) && returnType != typeof(object) && returnType != typeof(Delegate))
            {
                throw new NotSupportedException("Only the OWIN application function can be built: " + returnType);
            }
            // Katana's constructor puts builder.DefaultApp and builder.AddSignatureConversion into
            // the properties, but this stub adds neither. Unless a caller sets builder.DefaultApp,
            // the chain ends in NotFound.
            AppFunc app = Properties.TryGetValue("builder.DefaultApp", out var defaultApp) && defaultApp is AppFunc given
                ? given
                : NotFound;
            for (var i = _middleware.Count - 1; i >= 0; i--)
            {
                app = Chain(_middleware[i].Item1, _middleware[i].Item2, app);
            }
            return app;
        }

        private static Task NotFound(IDictionary<string, object> environment)
        {
            environment["owin.ResponseStatusCode"] = 404;
            return Task.FromResult(0);
        }

        private static AppFunc Chain(object middleware, object[] args, AppFunc next)
        {
            if (middleware is Func<AppFunc, AppFunc> factory)
            {
                return factory(next);
            }
            if (middleware is Delegate other)
            {
                var first = other.Method.GetParameters().FirstOrDefault()?.ParameterType;
                var nextArg = first == typeof(OwinMiddleware) ? (object)new AppFuncTransition(next) : next;
                return ToAppFunc(other.DynamicInvoke(new[] { nextArg }.Concat(args).ToArray()));
            }
            if (middleware is Type type)
            {
                foreach (var ctor in type.GetConstructors())
                {
                    var parameters = ctor.GetParameters();
                    if (parameters.Length != args.Length + 1 || !Fits(parameters.Skip(1), args))
                    {
                        continue;
                    }
                    if (parameters[0].ParameterType == typeof(OwinMiddleware))
                    {
                        return ToAppFunc(ctor.Invoke(new object[] { new AppFuncTransition(next) }.Concat(args).ToArray()));
                    }
                    if (parameters[0].ParameterType == typeof(AppFunc))
                    {
                        return ToAppFunc(ctor.Invoke(new object[] { next }.Concat(args).ToArray()));
                    }
                }
                throw new MissingMethodException("No constructor of " + type.FullName + " takes the next middleware and " + args.Length + " argument(s).");
            }
            // An object that is neither a delegate nor a type throws here. Katana's builder also
            // accepts middleware instances that expose an Initialize method.
            throw new NotSupportedException("Middleware of type " + middleware.GetType().FullName + " is not supported.");
        }

        private static bool Fits(IEnumerable<ParameterInfo> parameters, object[] args)
        {
            return parameters.Select((p, i) => args[i] == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok);
        }

        private static AppFunc ToAppFunc(object built)
        {
            switch (built)
            {
                case AppFunc app:
                    return app;
                case OwinMiddleware owinMiddleware:
                    return env => owinMiddleware.Invoke(new OwinContext(env));
                case null:
                    throw new InvalidOperationException("The middleware factory returned null.");
            }
            var invoke = built.GetType().GetMethod("Invoke", new[] { typeof(IDictionary<string, object>) });
            if (invoke == null || invoke.ReturnType != typeof(Task))
            {
                throw new NotSupportedException(built.GetType().FullName + " has no Task Invoke(IDictionary<string, object>) method.");
            }
            return (AppFunc)Delegate.CreateDelegate(typeof(AppFunc), built, invoke);
        }

        /// <summary>
        /// Hands an OwinMiddleware's Next call on to the following application function.
        /// </summary>
        private sealed class AppFuncTransition : OwinMiddleware
        {
            private readonly AppFunc _next;

            public AppFuncTransition(AppFunc next)
                : base(null)
            {
                _next = next;
            }

            public override Task Invoke(IOwinContext context)
            {
                return _next(context.Environment);
            }
        }
    }
}
