/*
 * Finds a module record by id, optionally at a given version.
 */
using System.Threading.Tasks;

namespace Telvevan.Core.Modularity
{
    public interface IModuleResolver
    {
        Task<ModuleInfo> Resolve(string id, int? version = default);
    }
}
