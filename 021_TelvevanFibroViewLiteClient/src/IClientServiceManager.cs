/*
 * Adds an asynchronous client-version query to the service manager contract.
 */
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IClientServiceManager : IServiceManager
    {
        Task<ServiceManager.ClientVersion> GetClientVersionAsync();
    }
}
