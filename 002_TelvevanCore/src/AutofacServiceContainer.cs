/*
 * Adapts an Autofac lifetime scope to the IServiceContainer interface by forwarding every
 * resolution to the scope passed at construction. Caller-side named parameters are converted to
 * Autofac's own NamedParameter type before forwarding. Named lookups report absence or failure as
 * a false result rather than an exception.
 */
using System.Linq;
using Autofac;

namespace Telvevan.Core
{
    public class AutofacServiceContainer : IServiceContainer
    {
        #region Attributes

        /// <summary>
        /// Définit la portée du service en cours de résolution.
        /// </summary>
        private ILifetimeScope _scope;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialise une nouvelle instance de la classe
        /// </summary>
        /// <param name="scope">Représente le scope de l'API Autofac.</param>
        public AutofacServiceContainer(ILifetimeScope scope)
        {
            _scope = scope;
        }

        #endregion

        #region About services

        public T Resolve<T>()
        {
            return _scope.Resolve<T>();
        }

        public T Resolve<T>(params NamedParameter[] namedParameter)
        {
            // Each caller parameter is copied into an Autofac.NamedParameter with the same name
            // and value so the scope can match it to constructor parameters; a null array is
            // forwarded as null.
            return _scope.Resolve<T>(namedParameter != null ? namedParameter.
                                        Select(n => new Autofac.NamedParameter(n.Name, n.Value)).
                                          ToArray() : null);
        }

        public bool TryResolveNamed<T>(string serviceName, out T obj) where T : class
        {
            obj = default(T);
            try
            {
                // ResolveOptionalNamed yields null when nothing is registered under this name and
                // type; any exception raised while building the object is swallowed, returning
                // false with obj left at default.
                obj = _scope.ResolveOptionalNamed<T>(serviceName);
                return obj != null;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
