/*
 * Declares resolving services by type, by type with named parameters, or by name through a
 * non-throwing try pattern.
 */
namespace Telvevan.Core
{
    public interface IServiceContainer
    {
        T Resolve<T>();

        bool TryResolveNamed<T>(string serviceName, out T obj) where T : class;

        T Resolve<T>(params NamedParameter[] namedParameters);
    }
}
