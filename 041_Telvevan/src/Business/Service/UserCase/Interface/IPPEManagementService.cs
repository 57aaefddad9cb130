/*
 * Declares management of realtime PPE keys. It adds from an untyped object, removes a payload, and
 * updates through the IRealtimePPEKey interface. It also looks keys up by uid or devices, lists
 * them, synchronizes from a SynchronizePpeModel, and builds an alert string.
 */
using Telvevan.Business.Service.Interface;
using MicroOrm.Dapper.Repositories;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Business.Service.UserCase.Interface
{
    public interface IPPEManagementService 
    {
        Task<bool> AddPPEAsync(object model);
        Task<int> RemovePPEAsync(RealtimePPEKeyPayload model);
        Task<int> UpdatePPEAsync(IRealtimePPEKey model);
        Task<RealtimePPEKeyPayload> GetPPEByUidAsync(string uid);
        Task<IEnumerable<RealtimePPEKeyPayload>> GetAllPPEAsync();
        Task<List<string>> SynchronousPPEAsync(SynchronizePpeModel synchronizePpeModel);
        Task<IEnumerable<RealtimePPEKeyPayload>> QueryByDevicesAsync(IEnumerable<string> devies);

        /// <summary>
        /// Takes a device name and two remaining-count integers and returns the alert text.
        /// </summary>
        Task<string> GetAlertString(string device, int remainingCount, int remainingNumberOdDay);
    }
}
