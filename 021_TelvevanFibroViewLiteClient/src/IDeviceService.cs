/*
 * Declares asynchronous device reads (all, activated, by id or by serial number) and an update
 * that returns a bool.
 */
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IDeviceService
    {
        Task<IEnumerable<Device>> GetAll();
        Task<IEnumerable<Device>> GetActivated();

        Task<bool> Update(Device device);

        Task<Device> GetById(string id);
        Task<Device> GetBySerialNumber(string id);
    }
}
