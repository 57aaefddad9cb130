/*
 * Declares the PPE key operations the management controller relies on: single-key add, update,
 * remove and lookup, listing all keys, bulk synchronization and filtering by device.
 */
using Telvevan.Core.Data.PPEModel;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.PPEManagement.Services
{
    public interface IPPEManagementService
    {

        Task<bool> AddPPEAsync(RealtimePPEKeyPayload model);

        Task<int> RemovePPEAsync(RealtimePPEKeyPayload model);

        Task<int> UpdatePPEAsync(RealtimePPEKeyPayload model);

        Task<RealtimePPEKeyPayload> GetPPEByUidAsync(string uid);

        Task<IEnumerable<RealtimePPEKeyPayload>> GetAllPPEAsync();

        /// <summary>
        /// Unlike the other write operations, this returns a list of strings instead of a count or
        /// a flag.
        /// </summary>
        Task<List<string>> SynchronousPPEAsync(SynchronizePpeModel synchronizePpeModel);

        Task<IEnumerable<RealtimePPEKeyPayload>> QueryByDevicesAsync(IEnumerable<string> devies);
        

    }
}
