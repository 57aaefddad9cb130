/*
 * Wraps an Autofac ContainerBuilder so components can be registered through IServiceRegister
 * without callers referencing Autofac directly. Registrations accumulate in the builder given to
 * the constructor and take effect only once that builder is built into a container.
 */
using System;
using Autofac;
using Autofac.Builder;

namespace Telvevan.Core
{
    public class AutofacServiceRegister : IServiceRegister
    {
        #region Attributes

        private ContainerBuilder _builder;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AutofacServiceRegister"/> class.
        /// </summary>
        /// <param name="builder">Builder.</param>
        public AutofacServiceRegister(ContainerBuilder builder)
        {
            _builder = builder;
        }

        #endregion

        #region Enregistrements dans le conteneurs

        public void RegisterInstance<T>(T instance, params Type[] asTypes) where T : class
        {
            _builder.RegisterInstance(instance).As(asTypes);
        }

        public void RegisterSingleton(Type type, Type[] asTypes)
        {

            // An empty type list registers the class under its own type, which is Autofac's
            // default when As is not called; otherwise it is exposed only under the listed types,
            // with one shared instance per container.
            if (asTypes != null && asTypes.Length == 0)
            {
                _builder.RegisterType(type).SingleInstance();
                return;
            }
            _builder.RegisterType(type).As(asTypes).SingleInstance();
        }

        public void RegisterType(Type type, params Type[] asTypes)
        {
            // Same type-list rule as RegisterSingleton, but without SingleInstance Autofac creates
            // a fresh instance on every resolution.
            if (asTypes != null && asTypes.Length == 0)
            {
                _builder.RegisterType(type);
                return;
            }
            _builder.RegisterType(type).As(asTypes);
        }

        public void RegisterNamed(string name, Type type, Type namedType)
        {
            // The registration is keyed by both name and namedType, so TryResolveNamed<T> finds it
            // only when T is namedType and the names match.
            _builder.RegisterType(type).Named(name, namedType);
        }

        #endregion

    }
}
