/*
 * Holds the empty parameterless constructor for one part of the partial ModuleInfoService class.
 */
using Telvevan.Core.Modularity;
namespace Telvevan.Core.ModuleManament.Service
{
    public partial class ModuleInfoService : IModuleInfoService
    {
        public ModuleInfoService()
        {
        }
    }
}
