/*
 * Declares async create, remove, update and lookup of RealtimePPEKeyPayload records, a
 * synchronization call that returns a list of strings, device-filtered queries, and a status
 * message built from a device and two counts.
 */
using Telvevan.Core.Data.PPEModel;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Client
{
    public interface IPPEManagementService
    {
        Task<bool> AddPPEAsync(RealtimePPEKeyPayload model);

        Task<int> RemovePPEAsync(RealtimePPEKeyPayload model);

        Task<int> UpdatePPEAsync(RealtimePPEKeyPayload model);

        Task<RealtimePPEKeyPayload> GetPPEByUidAsync(string uid);

        Task<IEnumerable<RealtimePPEKeyPayload>> GetAllPPEAsync();

        Task<List<string>> SynchronousPPEAsync(SynchronizePpeModel synchronizePpeModel);

        Task<IEnumerable<RealtimePPEKeyPayload>> QueryByDevicesAsync(IEnumerable<string> devies);

        //获取等于0时状态栏提示语
        Task<string> GetAlertString(string device, int remainingCount, int remainingNumberOdDay);

    }
}
