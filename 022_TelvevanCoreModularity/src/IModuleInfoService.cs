/*
 * Asynchronous store contract for module records: fetch all, one by id or the installed ones, and
 * add, update or delete, each returning a record.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core.Modularity
{
    public interface IModuleInfoService
    {
        Task<IEnumerable<ModuleInfo>> GetAll();
        Task<ModuleInfo> GetById(string id);
        Task<ModuleInfo> Add(ModuleInfo moduleInfo);
        Task<ModuleInfo> Update(ModuleInfo moduleInfo);
        Task<ModuleInfo> Delete(ModuleInfo moduleInfo);
        Task<IEnumerable<ModuleInfo>> GetInstalled();
    }
}
